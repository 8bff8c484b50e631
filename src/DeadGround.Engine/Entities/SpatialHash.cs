using DeadGround.Core;

namespace DeadGround.Entities;

/// <summary>
/// A uniform grid over the arena, rebuilt each tick by a counting sort of slots into cells: a query
/// reads only the cells a circle touches. Bodies off the floor count in the edge cells.
/// </summary>
public sealed class SpatialHash
{
    private readonly float _cellSize;
    private readonly int[] _items; // slots, grouped by cell, in slot order within a cell
    private readonly int[] _cellOf;
    private int[] _cellStart = Array.Empty<int>(); // cell c holds _items[_cellStart[c] .. _cellStart[c + 1]]
    private int _columns;
    private int _rows;

    public SpatialHash(Vec2 size, float cellSize, int capacity)
    {
        _cellSize = cellSize;
        _items = new int[capacity];
        _cellOf = new int[capacity];
        Reset(size);
    }

    /// <summary>Fits the grid to a new arena, and empties it.</summary>
    public void Reset(Vec2 size)
    {
        _columns = Math.Max(1, (int)MathF.Ceiling(size.X / _cellSize));
        _rows = Math.Max(1, (int)MathF.Ceiling(size.Y / _cellSize));
        var cells = _columns * _rows;
        if (_cellStart.Length < cells + 1)
        {
            _cellStart = new int[cells + 1]; // only when the new arena needs more cells than any before
        }
        Array.Clear(_cellStart, 0, cells + 1);
    }

    [HotPath]
    public void Rebuild(Vec2[] positions, int count)
    {
        var cells = _columns * _rows;
        Array.Clear(_cellStart, 0, cells + 1);
        for (var k = 0; k < count; k++)
        {
            var cell = (Row(positions[k].Y) * _columns) + Column(positions[k].X);
            _cellOf[k] = cell;
            _cellStart[cell]++;
        }

        // Each cell's end, then placing the slots backwards leaves each cell's start, in slot order.
        var end = 0;
        for (var cell = 0; cell < cells; cell++)
        {
            end += _cellStart[cell];
            _cellStart[cell] = end;
        }
        _cellStart[cells] = count;
        for (var k = count - 1; k >= 0; k--)
        {
            _items[--_cellStart[_cellOf[k]]] = k;
        }
    }

    /// <summary>
    /// The slots within <paramref name="radius"/> of <paramref name="centre"/>, by the positions
    /// passed, cell by cell in row order, at most <c>into.Length</c> of them.
    /// </summary>
    [HotPath]
    public int Query(Vec2[] positions, Vec2 centre, float radius, int[] into)
    {
        var found = 0;
        var reach = radius * radius;
        var lastColumn = Column(centre.X + radius);
        var lastRow = Row(centre.Y + radius);
        for (var row = Row(centre.Y - radius); row <= lastRow; row++)
        {
            for (var column = Column(centre.X - radius); column <= lastColumn; column++)
            {
                var cell = (row * _columns) + column;
                for (var k = _cellStart[cell]; k < _cellStart[cell + 1]; k++)
                {
                    var slot = _items[k];
                    if (positions[slot].DistanceSquaredTo(centre) > reach)
                    {
                        continue;
                    }
                    into[found++] = slot;
                    if (found == into.Length)
                    {
                        return found;
                    }
                }
            }
        }
        return found;
    }

    private int Column(float x) => (int)Math.Clamp(x / _cellSize, 0f, _columns - 1);

    private int Row(float y) => (int)Math.Clamp(y / _cellSize, 0f, _rows - 1);
}
