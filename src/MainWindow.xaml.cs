/*
 * Hosts a separate whiteboard window and drives it with commands that arrive over the pipe server.
 * The constructor creates the whiteboard hidden and sized to the desktop work area, then starts
 * the IPC server with HandleCommand as its handler. HandleCommand moves each command onto the UI
 * thread and maps its name either to a whiteboard call, to a change of bounds, visibility, owner
 * or extended style, or to a transfer of strokes or a screenshot whose result goes back to the
 * client as JSON through SendResponse. Strokes travel as Base64 of the ink serialized format and
 * screenshots as Base64 PNG. Closing this window stops the server and closes the whiteboard.
 */
using System;
using System.Windows;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Ink;
using System.Windows.Media.Imaging;
using Newtonsoft.Json;
using QNWhiteBoard.WhiteBoard;
using QNWhiteBoard.WhiteBoard.Rulers;

namespace WhiteboardApp
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Set in InitializeWhiteboard; if creating it failed it stays null, and every command that
        /// uses it throws into HandleCommand's outer catch.
        /// </summary>
        private WhiteBoardWindow whiteboard;
        private IpcServer ipcServer;
        
        /// <summary>
        /// Used with SetWindowLongPtr, this index sets a top-level window's owner rather than
        /// making it a child window.
        /// </summary>
        private const int GWLP_HWNDPARENT = -8;
        private const int GWL_EXSTYLE = -20;
        /// <summary>
        /// WS_EX_APPWINDOW forces a taskbar button, while WS_EX_TOOLWINDOW keeps the window off the
        /// taskbar and out of Alt+Tab.
        /// </summary>
        private const int WS_EX_APPWINDOW = 0x40000;
        private const int WS_EX_TOOLWINDOW = 0x80;

        [DllImport("user32.dll", SetLastError = true)]
        static extern IntPtr SetWindowLongPtr(IntPtr hWnd, int nIndex, IntPtr dwNewLong);

        [DllImport("user32.dll", SetLastError = true)]
        static extern int GetWindowLong(IntPtr hWnd, int nIndex);

        [DllImport("user32.dll", SetLastError = true)]
        static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

        public MainWindow()
        {
            try
            {
                Log("MainWindow constructor started");
                InitializeComponent();
                Log("InitializeComponent completed");
                
                // The whiteboard is created before IPC starts, so the earliest commands find it
                // already set.
                InitializeWhiteboard();
                InitializeIpc();
                
                Log("MainWindow constructor completed");
            }
            catch (Exception ex)
            {
                try
                {
                    // Overwrites whiteboard_error.txt in the user's profile folder; if writing
                    // fails the error is dropped and construction still finishes.
                    File.WriteAllText(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "whiteboard_error.txt"), 
                        $"Constructor error: {ex}");
                }
                catch {}
            }
        }

        private void Log(string message)
        {
            // Output goes only to the console, timestamped to the millisecond.
            Console.WriteLine($"[{DateTime.Now:HH:mm:ss.fff}] {message}");
        }

        private void InitializeWhiteboard()
        {
            try
            {
                Log("Creating WhiteBoardWindow...");
                // The window is not shown here; it first appears through setEditingType with a
                // value other than None, setParentWindow, or showWindow.
                whiteboard = new WhiteBoardWindow();
                
                // Configure whiteboard window for overlay behavior
                whiteboard.WindowState = WindowState.Normal;
                whiteboard.WindowStyle = WindowStyle.None;
                whiteboard.ResizeMode = ResizeMode.NoResize;
                
                // Set window to cover the work area
                whiteboard.Left = SystemParameters.WorkArea.Left;
                whiteboard.Top = SystemParameters.WorkArea.Top;
                whiteboard.Width = SystemParameters.WorkArea.Width;
                whiteboard.Height = SystemParameters.WorkArea.Height;
                
                // Stays false until a setTopmost command changes it; clearAll sets it back to
                // false.
                whiteboard.Topmost = false;
                whiteboard.ShowInTaskbar = false;
                
                whiteboard.Closed += (s, e) => Log("WhiteBoardWindow closed");
                whiteboard.IsVisibleChanged += (s, e) => Log($"WhiteBoardWindow visibility changed: {whiteboard.IsVisible}");
                
                // NOTE: Don't call Show() here - wait until parent window is set up
                Log("WhiteBoardWindow created (hidden), waiting for parent window setup");
            }
            catch (Exception ex)
            {
                Log("InitializeWhiteboard error: " + ex.Message + "\n" + ex.StackTrace);
            }
        }

        private void InitializeIpc()
        {
            try
            {
                Log("Initializing IPC...");
                ipcServer = new IpcServer();
                ipcServer.OnCommand += HandleCommand;
                // Commands start arriving on a thread-pool thread as soon as a client connects.
                ipcServer.Start();
                Log("IPC initialized");
            }
            catch (Exception ex)
            {
                Log("IPC init error: " + ex.Message + "\n" + ex.StackTrace);
            }
        }

        private void HandleCommand(string command, CommandData data)
        {
            // Invoke blocks the pipe thread until the command finishes, so commands are applied
            // one at a time in arrival order and a response is sent before the next line is read.
            // An unknown command name matches no case and is ignored, with no response sent.
            Dispatcher.Invoke(() =>
            {
                try
                {
                    Log($"Handling command: {command}, whiteboard null: {whiteboard == null}, whiteboard visible: {whiteboard?.IsVisible}");
                    
                    switch (command)
                    {
                        case "setPenColor":
                            // Accepts color names or hex strings such as "#FFFF0000"; a null or
                            // unrecognised string throws into the outer catch, so the pen keeps
                            // its color.
                            Color color = (Color)ColorConverter.ConvertFromString(data.Color);
                            Log($"Setting pen color to {data.Color}");
                            whiteboard.setPenColor(color);
                            Log("Pen color set successfully");
                            break;
                        case "setPenWidth":
                            Log($"Setting pen width to {data.Width}");
                            whiteboard.setPenWidth(data.Width);
                            Log("Pen width set successfully");
                            break;
                        case "setEditingType":
                            // The integer is cast without a range check, so any value reaches the
                            // whiteboard; None does not hide the window, it only skips showing it.
                            EditingType editType = (EditingType)data.Type;
                            Log($"Setting editing type to {editType} (value: {data.Type})");
                            // Ensure window is visible when setting editing type
                            if (editType != EditingType.None && !whiteboard.IsVisible)
                            {
                                whiteboard.Show();
                                Log("Whiteboard window shown");
                            }
                            whiteboard.setEditingType(editType);
                            Log("Editing type set successfully");
                            break;
                        case "setBrushType":
                            BrushType brushType = (BrushType)data.Type;
                            Log($"Setting brush type to {brushType} (value: {data.Type})");
                            whiteboard.setBrushType(brushType);
                            Log("Brush type set successfully");
                            break;
                        case "setStrokeType":
                            StrokeType strokeType = (StrokeType)data.Type;
                            Log($"Setting stroke type to {strokeType} (value: {data.Type})");
                            whiteboard.setStrokeType(strokeType);
                            Log("Stroke type set successfully");
                            break;
                        case "clearAll":
                            Log("Executing clearAll command...");
                            try
                            {
                                // First set editing type to None to stop any active editing
                                whiteboard.setEditingType(EditingType.None);
                                Log("Set editing type to None");
                                whiteboard.ClearAll();
                                Log("ClearAll executed");
                                whiteboard.Topmost = false;
                                Log("Cleared all successfully");
                            }
                            catch (Exception ex)
                            {
                                Log($"ClearAll error: {ex.Message}");
                            }
                            break;
                        // Type is read here as a ruler kind; the same field means something
                        // different for other commands.
                        case "createRuler":
                            whiteboard.CreateRulers((RulerType)data.Type);
                            Log($"Created ruler type {data.Type}");
                            break;
                        case "setWindowBounds":
                            try
                            {
                                Log($"Setting whiteboard window bounds: X={data.X}, Y={data.Y}, Width={data.Width}, Height={data.Height}");
                                
                                // Get current work area (excluding taskbar)
                                Rect workArea = SystemParameters.WorkArea;
                                
                                // Update window position and size (clamped to work area)
                                if (data.X >= 0) whiteboard.Left = data.X;
                                if (data.Y >= 0) whiteboard.Top = data.Y;
                                if (data.Width > 0) whiteboard.Width = Math.Min(data.Width, workArea.Width);
                                if (data.Height > 0) whiteboard.Height = Math.Min(data.Height, workArea.Height);
                                
                                Log("Whiteboard window bounds updated successfully");
                            }
                            catch (Exception ex)
                            {
                                Log($"SetWindowBounds error: {ex.Message}");
                            }
                            break;
                        case "hideWindow":
                            try
                            {
                                Log("Hiding whiteboard window");
                                whiteboard.Hide();
                                Log("Whiteboard window hidden");
                            }
                            catch (Exception ex)
                            {
                                Log($"HideWindow error: {ex.Message}");
                            }
                            break;
                        case "showWindow":
                            try
                            {
                                Log("Showing whiteboard window");
                                whiteboard.Show();
                                Log("Whiteboard window shown");
                            }
                            catch (Exception ex)
                            {
                                Log($"ShowWindow error: {ex.Message}");
                            }
                            break;
                        // Despite the name, neither window closes and the pipe server keeps
                        // running; the whiteboard is cleared and hidden, so a later showWindow
                        // brings it back empty.
                        case "close":
                            Log("Closing application");
                            try
                            {
                                // First set editing type to None to stop any active editing
                                whiteboard.setEditingType(EditingType.None);
                                // Clear all drawings before closing
                                whiteboard.ClearAll();
                                Log("Cleared before closing");
                                whiteboard.Hide();
                                Log("Whiteboard window hidden");
                            }
                            catch (Exception ex)
                            {
                                Log($"Close error: {ex.Message}");
                            }
                            break;
                        case "setEraserWidth":
                            try
                            {
                                Log($"Setting eraser width to {data.Width}");
                                whiteboard.setEraseWidth(data.Width);
                                Log("Eraser width set successfully");
                            }
                            catch (Exception ex)
                            {
                                Log($"SetEraserWidth error: {ex.Message}");
                            }
                            break;
                        case "setParentWindow":
                            try
                            {
                                if (!string.IsNullOrEmpty(data.ParentHandle))
                                {
                                    // ParentHandle must be a decimal integer string, e.g. "1312"
                                    // gives a handle value of 1312; any other text makes
                                    // long.Parse throw into the catch below. An empty or null
                                    // value does nothing.
                                    IntPtr parentHWnd = new IntPtr(long.Parse(data.ParentHandle));
                                    
                                    // Ensure whiteboard window is created so we have a valid handle
                                    IntPtr hWnd = new WindowInteropHelper(whiteboard).EnsureHandle();
                                    
                                    // Ensure WS_EX_TOOLWINDOW is set so it doesn't get focus/taskbar icon
                                    int exStyle = GetWindowLong(hWnd, GWL_EXSTYLE);
                                    // Clearing the taskbar bit and setting the tool-window bit
                                    // keeps the whiteboard off the taskbar once it is shown.
                                    exStyle &= ~WS_EX_APPWINDOW;
                                    exStyle |= WS_EX_TOOLWINDOW;
                                    SetWindowLong(hWnd, GWL_EXSTYLE, exStyle);

                                    Log($"Setting parent window: {data.ParentHandle}");
                                    // As an owned window the whiteboard stays above its owner in
                                    // z-order and is hidden when the owner is minimised.
                                    SetWindowLongPtr(hWnd, GWLP_HWNDPARENT, parentHWnd);
                                    Log("Parent window set successfully");
                                    
                                    // Show whiteboard window after setting parent window
                                    if (!whiteboard.IsVisible)
                                    {
                                        whiteboard.Show();
                                        Log("Whiteboard window shown after parent setup");
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                Log($"SetParentWindow error: {ex.Message}");
                            }
                            break;
                        case "setTopmost":
                            try
                            {
                                whiteboard.Topmost = data.Topmost;
                                // Setting Normal restores the whiteboard if it was minimised.
                                whiteboard.WindowState = WindowState.Normal;
                                Log($"Topmost set to: {data.Topmost}");
                            }
                            catch (Exception ex)
                            {
                                Log($"SetTopmost error: {ex.Message}");
                            }
                            break;
                        case "getStrokes":
                            try
                            {
                                Log("Getting strokes data...");
                                string strokesData = GetStrokesData();
                                Log($"Got strokes data, length: {strokesData?.Length ?? 0}");
                                // With no strokes the data field is an empty string rather than an
                                // error; if no client is connected, the response is dropped.
                                ipcServer?.SendResponse(new { success = true, data = strokesData });
                            }
                            catch (Exception ex)
                            {
                                Log($"GetStrokes error: {ex.Message}");
                                ipcServer?.SendResponse(new { success = false, error = ex.Message });
                            }
                            break;
                        case "setStrokes":
                            try
                            {
                                Log($"Setting strokes data, length: {data.Strokes?.Length ?? 0}");
                                // SetStrokesData logs and rethrows on bad Base64 or ink data and
                                // leaves the current strokes unchanged.
                                SetStrokesData(data.Strokes);
                                Log("Strokes data set successfully");
                                ipcServer?.SendResponse(new { success = true });
                            }
                            catch (Exception ex)
                            {
                                Log($"SetStrokes error: {ex.Message}");
                                ipcServer?.SendResponse(new { success = false, error = ex.Message });
                            }
                            break;
                        case "captureWhiteboard":
                            try
                            {
                                Log("Capturing whiteboard screenshot...");
                                // Any failure, including a zero-size window, is reported back as
                                // success false with the exception message.
                                string base64Image = CaptureWhiteboardToBase64();
                                Log($"Screenshot captured, length: {base64Image?.Length ?? 0}");
                                ipcServer?.SendResponse(new { success = true, image = base64Image });
                            }
                            catch (Exception ex)
                            {
                                Log($"CaptureWhiteboard error: {ex.Message}");
                                ipcServer?.SendResponse(new { success = false, error = ex.Message });
                            }
                            break;
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"Error handling command: {ex.Message}");
                }
            });
        }

        /// <summary>
        /// Returns "" for both a null and an empty collection, so the client cannot tell these
        /// cases apart. Otherwise Save writes the strokes in ink serialized format into memory, and
        /// the bytes are Base64 encoded. Errors are logged and rethrown so HandleCommand can send a
        /// failure response.
        /// </summary>
        private string GetStrokesData()
        {
            try
            {
                Log("GetStrokesData: Starting...");
                StrokeCollection strokes = whiteboard.CurrentStrokes;
                
                if (strokes == null)
                {
                    Log("GetStrokesData: CurrentStrokes is null");
                    return "";
                }
                
                Log($"GetStrokesData: Strokes count = {strokes.Count}");
                
                if (strokes.Count == 0)
                {
                    Log("GetStrokesData: No strokes to save");
                    return "";
                }
                
                using (var memoryStream = new MemoryStream())
                {
                    strokes.Save(memoryStream);
                    string result = Convert.ToBase64String(memoryStream.ToArray());
                    Log($"GetStrokesData: Serialized {strokes.Count} strokes to {result.Length} chars");
                    return result;
                }
            }
            catch (Exception ex)
            {
                Log("GetStrokesData error: " + ex.Message + "\n" + ex.StackTrace);
                throw;
            }
        }

        /// <summary>
        /// Accepts the Base64 text that GetStrokesData produces. Null or empty input clears the
        /// current collection in place instead of assigning a new one; any other input is fully
        /// decoded first and then assigned as a new collection.
        /// </summary>
        private void SetStrokesData(string strokesData)
        {
            try
            {
                Log($"SetStrokesData: Starting, data length = {strokesData?.Length ?? 0}");
                
                if (string.IsNullOrEmpty(strokesData))
                {
                    Log("SetStrokesData: Empty strokes data, clearing canvas");
                    whiteboard.CurrentStrokes.Clear();
                    return;
                }
                
                // FromBase64String throws on text that is not valid Base64, and the
                // StrokeCollection constructor throws on bytes that are not ink data; both happen
                // before any assignment.
                using (var memoryStream = new MemoryStream(Convert.FromBase64String(strokesData)))
                {
                    var newStrokes = new StrokeCollection(memoryStream);
                    Log($"SetStrokesData: Deserialized {newStrokes.Count} strokes");
                    whiteboard.CurrentStrokes = newStrokes;
                    Log("SetStrokesData: Strokes replaced successfully");
                }
            }
            catch (Exception ex)
            {
                Log("SetStrokesData error: " + ex.Message + "\n" + ex.StackTrace);
                throw;
            }
        }

        /// <summary>
        /// Uses the window's Width and Height in device-independent units, truncated to integers,
        /// and renders at 96 DPI, so each unit becomes one bitmap pixel; a 1920.6 by 1040 window
        /// gives a 1920 by 1040 image. A width or height of zero makes the bitmap constructor
        /// throw, and the error is rethrown.
        /// </summary>
        private string CaptureWhiteboardToBase64()
        {
            try
            {
                Log("CaptureWhiteboardToBase64: Starting...");
                
                // Get the window size
                int width = (int)whiteboard.Width;
                int height = (int)whiteboard.Height;
                Log($"CaptureWhiteboardToBase64: Window size = {width}x{height}");
                
                // Render the window content to a bitmap
                var renderTargetBitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
                // Draws the whiteboard's visual tree; the premultiplied BGRA format keeps
                // transparent areas transparent in the PNG.
                renderTargetBitmap.Render(whiteboard);
                
                // Convert to PNG format
                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(renderTargetBitmap));
                
                using (var memoryStream = new MemoryStream())
                {
                    encoder.Save(memoryStream);
                    string base64 = Convert.ToBase64String(memoryStream.ToArray());
                    Log($"CaptureWhiteboardToBase64: Encoded to Base64, length = {base64.Length}");
                    return base64;
                }
            }
            catch (Exception ex)
            {
                Log("CaptureWhiteboardToBase64 error: " + ex.Message + "\n" + ex.StackTrace);
                throw;
            }
        }

        protected override void OnClosed(EventArgs e)
        {
            // Stops the server before closing the whiteboard; the whiteboard is a separate
            // top-level window and would not close together with this one.
            ipcServer?.Stop();
            whiteboard?.Close();
            base.OnClosed(e);
        }
    }
}
