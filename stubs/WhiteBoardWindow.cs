// Stand-in for the QNWhiteBoard library, which no package registry serves: a window holding one
// InkCanvas, with only the members that WhiteboardApp calls.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media;
using QNWhiteBoard.WhiteBoard.Rulers;

namespace QNWhiteBoard.WhiteBoard
{
    public enum EditingType { None, Pen, Eraser, Select }

    public enum BrushType { Pen, Highlighter }

    public enum StrokeType { Round, Square }

    public class WhiteBoardWindow : Window
    {
        private readonly InkCanvas inkCanvas = new InkCanvas();

        public WhiteBoardWindow()
        {
            Content = inkCanvas;
        }

        public StrokeCollection CurrentStrokes
        {
            get { return inkCanvas.Strokes; }
            set { inkCanvas.Strokes = value; }
        }

        public void setPenColor(Color color)
        {
            inkCanvas.DefaultDrawingAttributes.Color = color;
        }

        public void setPenWidth(double width)
        {
            inkCanvas.DefaultDrawingAttributes.Width = width;
            inkCanvas.DefaultDrawingAttributes.Height = width;
        }

        public void setBrushType(BrushType brushType)
        {
            inkCanvas.DefaultDrawingAttributes.IsHighlighter = brushType == BrushType.Highlighter;
        }

        public void setStrokeType(StrokeType strokeType)
        {
            inkCanvas.DefaultDrawingAttributes.StylusTip = strokeType == StrokeType.Square ? StylusTip.Rectangle : StylusTip.Ellipse;
        }

        public void setEditingType(EditingType editingType)
        {
            switch (editingType)
            {
                case EditingType.Pen:
                    inkCanvas.EditingMode = InkCanvasEditingMode.Ink;
                    break;
                case EditingType.Eraser:
                    inkCanvas.EditingMode = InkCanvasEditingMode.EraseByPoint;
                    break;
                case EditingType.Select:
                    inkCanvas.EditingMode = InkCanvasEditingMode.Select;
                    break;
                default:
                    inkCanvas.EditingMode = InkCanvasEditingMode.None;
                    break;
            }
        }

        public void setEraseWidth(double width)
        {
            inkCanvas.EraserShape = new EllipseStylusShape(width, width);
        }

        public void ClearAll()
        {
            inkCanvas.Strokes.Clear();
            inkCanvas.Children.Clear();
        }

        public void CreateRulers(RulerType rulerType)
        {
            inkCanvas.Children.Add(new Border
            {
                BorderBrush = Brushes.Gray,
                BorderThickness = new Thickness(1),
                Padding = new Thickness(8),
                Child = new TextBlock { Text = rulerType.ToString() }
            });
        }
    }
}

namespace QNWhiteBoard.WhiteBoard.Rulers
{
    public enum RulerType { Straight, Triangle, Protractor }
}
