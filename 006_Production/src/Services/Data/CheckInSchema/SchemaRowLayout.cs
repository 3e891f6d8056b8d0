using System;
using System.Linq;

namespace Production.Services.Data.CheckInSchema;

/// <summary>Where one form field goes: its row, its left edge and width, then its top and height.</summary>
public sealed class SchemaCell
{
    public int Row { get; init; }
    public double X { get; init; }
    public double Width { get; init; }
    public double Y { get; init; }
    public double Height { get; init; }
}

/// <summary>
/// The check-in form's two-column flow: a full-width field takes its own row; half-width fields
/// sit two by two, the left one starting a row.
/// </summary>
public static class SchemaRowLayout
{
    public static SchemaCell[] Columns(bool[] fullWidth, double width, double columnGap)
    {
        var cells = new SchemaCell[fullWidth.Length];
        double half = Math.Max(0, (width - columnGap) / 2);
        int row = -1;
        bool leftHalfOpen = false;
        for (int i = 0; i < fullWidth.Length; i++)
        {
            if (fullWidth[i])
            {
                cells[i] = new SchemaCell { Row = ++row, X = 0, Width = width };
                leftHalfOpen = false;
            }
            else if (leftHalfOpen)
            {
                cells[i] = new SchemaCell { Row = row, X = half + columnGap, Width = half };
                leftHalfOpen = false;
            }
            else
            {
                cells[i] = new SchemaCell { Row = ++row, X = 0, Width = half };
                leftHalfOpen = true;
            }
        }
        return cells;
    }

    /// <summary>Stacks the rows: each is as tall as its tallest field, rows apart by <paramref name="rowGap"/>.</summary>
    public static SchemaCell[] Rows(SchemaCell[] columns, double[] heights, double rowGap, out double totalHeight)
    {
        int rowCount = columns.Length == 0 ? 0 : columns.Max(c => c.Row) + 1;
        var rowHeight = new double[rowCount];
        for (int i = 0; i < columns.Length; i++)
            rowHeight[columns[i].Row] = Math.Max(rowHeight[columns[i].Row], i < heights.Length ? heights[i] : 0);
        var top = new double[rowCount];
        double y = 0;
        for (int r = 0; r < rowCount; r++)
        {
            top[r] = y;
            y += rowHeight[r] + (r < rowCount - 1 ? rowGap : 0);
        }
        totalHeight = y;
        return columns.Select(c => new SchemaCell { Row = c.Row, X = c.X, Width = c.Width, Y = top[c.Row], Height = rowHeight[c.Row] }).ToArray();
    }
}
