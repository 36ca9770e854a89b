/*
 * Runs a background loop that hosts one named pipe instance at a time, waits for a client, reads
 * newline-separated JSON messages and raises OnCommand with each message's command name and data.
 * When a client disconnects or a read fails, the writer and pipe are disposed and a new pipe
 * instance is created, so clients can reconnect as long as isRunning stays true. The current pipe
 * and writer are kept in fields so that SendResponse, called from another thread, can write a JSON
 * line back to whichever client is connected. Stop clears the flag and disposes both.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace WhiteboardApp
{
    public class IpcServer
    {
        /// <summary>
        /// Replaced by RunServer for each new connection, and read by ListenForCommands and
        /// SendResponse.
        /// </summary>
        private NamedPipeServerStream pipeServer;
        private bool isRunning;
        /// <summary>
        /// Null between connections, so SendResponse writes nothing while no client is attached.
        /// </summary>
        private StreamWriter writer;

        /// <summary>
        /// Raised on the pipe-reading thread rather than the UI thread, and Data may be null when a
        /// message omits it.
        /// </summary>
        public event Action<string, CommandData> OnCommand;

        public void Start()
        {
            Console.WriteLine("[IpcServer] Starting...");
            isRunning = true;
            // The server loop runs on a thread-pool thread, so Start returns at once.
            Task.Run(() => RunServer());
        }

        private async void RunServer()
        {
            Console.WriteLine("[IpcServer] RunServer started");
            while (isRunning)
            {
                try
                {
                    Console.WriteLine("[IpcServer] Creating pipe server...");
                    // A limit of one instance means only one client can be connected at a time;
                    // the Asynchronous option lets WaitForConnectionAsync wait without blocking a
                    // thread.
                    pipeServer = new NamedPipeServerStream("whiteboard_pipe", 
                        PipeDirection.InOut, 1, PipeTransmissionMode.Message, PipeOptions.Asynchronous);
                    
                    Console.WriteLine("[IpcServer] Waiting for connection...");
                    await pipeServer.WaitForConnectionAsync();
                    Console.WriteLine("[IpcServer] Client connected");

                    // leaveOpen is true, so disposing the writer leaves the pipe open until the
                    // finally block disposes it; AutoFlush sends each response as soon as
                    // WriteLine returns.
                    writer = new StreamWriter(pipeServer, Encoding.UTF8, 1024, true) { AutoFlush = true };

                    // Returns when the client disconnects, a read or parse fails, or isRunning is
                    // cleared; the outer loop then disposes and starts over.
                    await ListenForCommands();
                }
                catch (Exception ex)
                {
                    Console.WriteLine("[IpcServer] Error: " + ex.Message);
                    Console.WriteLine("[IpcServer] Stack: " + ex.StackTrace);
                }
                finally
                {
                    writer?.Dispose();
                    writer = null;
                    pipeServer?.Dispose();
                }
            }
        }

        private async Task ListenForCommands()
        {
            var reader = new StreamReader(pipeServer, Encoding.UTF8, true, 1024, true);

            try
            {
                while (pipeServer.IsConnected && isRunning)
                {
                    try
                    {
                        var line = await reader.ReadLineAsync();
                        if (string.IsNullOrEmpty(line)) continue;

                        Console.WriteLine("[IpcServer] Received: " + line);
                        // Each line must hold one whole JSON object, e.g.
                        // {"Command":"setPenWidth","Data":{"Width":4}}; invalid JSON throws and
                        // ends this connection.
                        var message = JsonConvert.DeserializeObject<IpcMessage>(line);
                        // Handlers run synchronously, so the next line is not read until the
                        // handler returns.
                        OnCommand?.Invoke(message.Command, message.Data);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("[IpcServer] Error reading command: " + ex.Message);
                        break;
                    }
                }
            }
            finally
            {
                // The reader was opened with leaveOpen true, so this does not close the pipe.
                reader.Dispose();
            }
        }

        public void SendResponse(object response)
        {
            try
            {
                if (writer != null && pipeServer != null && pipeServer.IsConnected)
                {
                    var json = JsonConvert.SerializeObject(response);
                    Console.WriteLine($"[IpcServer] Sending response: {json.Substring(0, Math.Min(100, json.Length))}...");
                    writer.WriteLine(json);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("[IpcServer] SendResponse error: " + ex.Message);
            }
        }

        public void Stop()
        {
            // Clearing the flag first keeps the loop from creating another pipe once the current
            // one is gone.
            isRunning = false;
            writer?.Dispose();
            pipeServer?.Dispose();
        }
    }

    public class IpcMessage
    {
        public string Command { get; set; }
        public CommandData Data { get; set; }
    }

    /// <summary>
    /// One flat shape shared by every command; each command reads only the fields it needs, and
    /// absent fields keep their defaults of 0, null or false.
    /// </summary>
    public class CommandData
    {
        public string Color { get; set; }
        public double Width { get; set; }
        public int Type { get; set; }
        public double X { get; set; }
        public double Y { get; set; }
        public double Height { get; set; }
        public string ParentHandle { get; set; }
        public bool Topmost { get; set; }
        public string Strokes { get; set; }
    }
}
