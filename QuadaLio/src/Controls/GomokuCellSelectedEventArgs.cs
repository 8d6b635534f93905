/*
 * Carries the row and column of a selected board cell as read-only event data, set once through
 * the constructor.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using System;

namespace QuadaLio.Controls;

public sealed class GomokuCellSelectedEventArgs : EventArgs
{
    public GomokuCellSelectedEventArgs(int row, int column)
    {
        Row = row;
        Column = column;
    }

    public int Row { get; }
    public int Column { get; }
}
