using System;

namespace MySwarm.Core
{
    /// <summary>
    /// Grille uniforme de points indexés, reconstruite à chaque passe. Query gives candidates only
    /// (callers re-test the exact distance), in a fixed order: cells row by row, and inside a cell
    /// by increasing index. Points outside the bounds go to the border cells.
    /// </summary>
    public sealed class SpatialGrid
    {
        private readonly float _minX;
        private readonly float _minY;
        private readonly float _inv;
        private readonly int _cols;
        private readonly int _rows;
        private readonly int[] _start;
        private readonly int[] _items;
        private readonly int[] _cellOf;

        public SpatialGrid(float minX, float minY, float maxX, float maxY, float cellSize, int capacity)
        {
            _minX = minX;
            _minY = minY;
            _inv = 1f / cellSize;
            _cols = Math.Max(1, (int)MathF.Ceiling((maxX - minX) * _inv));
            _rows = Math.Max(1, (int)MathF.Ceiling((maxY - minY) * _inv));
            _start = new int[_cols * _rows + 1];
            _items = new int[capacity];
            _cellOf = new int[capacity];
        }

        /// <summary>
        /// Range les points 0..count-1 (tri par comptage, stable).
        /// </summary>
        public void Build(float[] xs, float[] ys, int count)
        {
            Array.Clear(_start, 0, _start.Length);
            for (int i = 0; i < count; i++)
            {
                int cell = Row(ys[i]) * _cols + Col(xs[i]);
                _cellOf[i] = cell;
                _start[cell + 1]++;
            }
            for (int c = 0; c < _cols * _rows; c++) _start[c + 1] += _start[c];
            for (int i = 0; i < count; i++) _items[_start[_cellOf[i]]++] = i;
            // Chaque _start[c] est passé à la fin de sa case, c'est-à-dire au début de la suivante : on décale.
            for (int c = _cols * _rows; c > 0; c--) _start[c] = _start[c - 1];
            _start[0] = 0;
        }

        /// <summary>
        /// Writes into results the indices of the points in every cell the square of half-side
        /// radius around (x, y) touches; returns how many.
        /// </summary>
        public int Query(float x, float y, float radius, int[] results)
        {
            int c0 = Col(x - radius), c1 = Col(x + radius);
            int r0 = Row(y - radius), r1 = Row(y + radius);
            int n = 0;
            for (int r = r0; r <= r1; r++)
            {
                for (int c = c0; c <= c1; c++)
                {
                    int cell = r * _cols + c;
                    for (int k = _start[cell]; k < _start[cell + 1]; k++) results[n++] = _items[k];
                }
            }
            return n;
        }

        private int Col(float x) => Math.Clamp((int)MathF.Floor((x - _minX) * _inv), 0, _cols - 1);

        private int Row(float y) => Math.Clamp((int)MathF.Floor((y - _minY) * _inv), 0, _rows - 1);
    }
}
