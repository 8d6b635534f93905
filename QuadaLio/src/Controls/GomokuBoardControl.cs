using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;

namespace QuadaLio.Controls;

/// <summary>
/// A 15 by 15 Gomoku board. Board is the row-major string of 225 cells ('0' empty, '1' black,
/// '2' white). While IsInteractive, the empty cell under the pointer shows a faint PreviewStone and
/// a click raises CellSelected with its row and column.
/// </summary>
public class GomokuBoardControl : Control
{
    public const int Size = 15;

    public static readonly StyledProperty<string> BoardProperty =
        AvaloniaProperty.Register<GomokuBoardControl, string>(nameof(Board), new string('0', Size * Size));

    public static readonly StyledProperty<int> LastMoveRowProperty =
        AvaloniaProperty.Register<GomokuBoardControl, int>(nameof(LastMoveRow), -1);

    public static readonly StyledProperty<int> LastMoveColumnProperty =
        AvaloniaProperty.Register<GomokuBoardControl, int>(nameof(LastMoveColumn), -1);

    public static readonly StyledProperty<int> PreviewStoneProperty =
        AvaloniaProperty.Register<GomokuBoardControl, int>(nameof(PreviewStone), 1);

    public static readonly StyledProperty<bool> IsInteractiveProperty =
        AvaloniaProperty.Register<GomokuBoardControl, bool>(nameof(IsInteractive));

    private static readonly IPen LinePen = new Pen(new SolidColorBrush(Color.FromArgb(0xCC, 0x4A, 0x21, 0x12)), 1);
    private static readonly IBrush BlackStone = new SolidColorBrush(Color.FromRgb(0x1C, 0x1C, 0x1C));
    private static readonly IBrush WhiteStone = new SolidColorBrush(Color.FromRgb(0xF7, 0xF3, 0xEA));
    private static readonly IPen StoneEdge = new Pen(new SolidColorBrush(Color.FromArgb(0x80, 0x00, 0x00, 0x00)), 1);
    private static readonly IBrush LastMoveMark = new SolidColorBrush(Color.FromRgb(0xE5, 0x3E, 0x2E));

    private int _hoverRow = -1;
    private int _hoverColumn = -1;

    static GomokuBoardControl()
    {
        AffectsRender<GomokuBoardControl>(BoardProperty, LastMoveRowProperty, LastMoveColumnProperty, PreviewStoneProperty, IsInteractiveProperty);
    }

    public GomokuBoardControl()
    {
        Cursor = new Cursor(StandardCursorType.Hand);
    }

    public event EventHandler<GomokuCellSelectedEventArgs>? CellSelected;

    public string Board
    {
        get => GetValue(BoardProperty);
        set => SetValue(BoardProperty, value);
    }

    public int LastMoveRow
    {
        get => GetValue(LastMoveRowProperty);
        set => SetValue(LastMoveRowProperty, value);
    }

    public int LastMoveColumn
    {
        get => GetValue(LastMoveColumnProperty);
        set => SetValue(LastMoveColumnProperty, value);
    }

    public int PreviewStone
    {
        get => GetValue(PreviewStoneProperty);
        set => SetValue(PreviewStoneProperty, value);
    }

    public bool IsInteractive
    {
        get => GetValue(IsInteractiveProperty);
        set => SetValue(IsInteractiveProperty, value);
    }

    private double Cell => Math.Min(Bounds.Width, Bounds.Height) / Size;

    public override void Render(DrawingContext context)
    {
        var cell = Cell;
        if (cell <= 0)
        {
            return;
        }

        context.FillRectangle(Brushes.Transparent, new Rect(Bounds.Size));
        var half = cell / 2;
        var end = cell * Size - half;
        for (var i = 0; i < Size; i++)
        {
            var offset = half + i * cell;
            context.DrawLine(LinePen, new Point(half, offset), new Point(end, offset));
            context.DrawLine(LinePen, new Point(offset, half), new Point(offset, end));
        }

        foreach (var (row, column) in new[] { (3, 3), (3, 11), (7, 7), (11, 3), (11, 11) })
        {
            context.DrawEllipse(LinePen.Brush, null, CenterOf(row, column), cell * 0.1, cell * 0.1);
        }

        var board = Board ?? string.Empty;
        for (var index = 0; index < Math.Min(board.Length, Size * Size); index++)
        {
            var stone = board[index];
            if (stone is '1' or '2')
            {
                context.DrawEllipse(stone == '1' ? BlackStone : WhiteStone, StoneEdge, CenterOf(index / Size, index % Size), cell * 0.43, cell * 0.43);
            }
        }

        if (LastMoveRow is >= 0 and < Size && LastMoveColumn is >= 0 and < Size)
        {
            context.DrawEllipse(LastMoveMark, null, CenterOf(LastMoveRow, LastMoveColumn), cell * 0.12, cell * 0.12);
        }

        if (IsInteractive && _hoverRow >= 0 && IsEmpty(board, _hoverRow, _hoverColumn))
        {
            using (context.PushOpacity(0.45))
            {
                context.DrawEllipse(PreviewStone == 2 ? WhiteStone : BlackStone, StoneEdge, CenterOf(_hoverRow, _hoverColumn), cell * 0.43, cell * 0.43);
            }
        }
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        var (row, column) = CellAt(e.GetPosition(this));
        if (row != _hoverRow || column != _hoverColumn)
        {
            _hoverRow = row;
            _hoverColumn = column;
            InvalidateVisual();
        }
    }

    protected override void OnPointerExited(PointerEventArgs e)
    {
        base.OnPointerExited(e);
        _hoverRow = _hoverColumn = -1;
        InvalidateVisual();
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        if (!IsInteractive || e.InitialPressMouseButton != MouseButton.Left)
        {
            return;
        }

        var (row, column) = CellAt(e.GetPosition(this));
        if (row < 0 || !IsEmpty(Board ?? string.Empty, row, column))
        {
            return;
        }

        e.Handled = true;
        CellSelected?.Invoke(this, new GomokuCellSelectedEventArgs(row, column));
    }

    private Point CenterOf(int row, int column) => new((column + 0.5) * Cell, (row + 0.5) * Cell);

    private (int Row, int Column) CellAt(Point point)
    {
        var cell = Cell;
        if (cell <= 0)
        {
            return (-1, -1);
        }

        var row = (int)Math.Floor(point.Y / cell);
        var column = (int)Math.Floor(point.X / cell);
        return row is >= 0 and < Size && column is >= 0 and < Size ? (row, column) : (-1, -1);
    }

    private static bool IsEmpty(string board, int row, int column)
    {
        var index = row * Size + column;
        return index >= 0 && index < board.Length && board[index] == '0';
    }
}
