/*
 * Holds the round obstacles of a square area reaching half units out from the origin on each axis,
 * and answers three circle queries against them: push a circle out, test for overlap, and bend a
 * travel direction around the nearest obstacle ahead. The constructor buckets obstacle indexes
 * into a uniform grid, stored as one offsets array (_start) and one flat index array (_items).
 * Each query then scans only the list of the single cell that holds the query point. An obstacle
 * is listed in every cell within its radius plus Reach on each axis, so a cell's list covers
 * overlaps by circles no wider than Reach.
 */
using System;
using MySwarm.Core;

namespace MySwarm.Sim;

/// <summary>
/// Les obstacles ronds du décor, rangés dans une grille : chaque case liste ceux
/// qui sont à moins de <see cref="Reach"/> d'elle.
/// </summary>
public sealed class DecorField
{
    /// <summary>
    /// Side length of one grid square, in world units.
    /// </summary>
    private const float Cell = 4f;
    /// <summary>
    /// Margin added around each obstacle when bucketing. Overlaps falls back to scanning every
    /// obstacle for radii above it.
    /// </summary>
    public const float Reach = 6f;
    /// <summary>
    /// Extra clearance in Steer, so a path that would only graze an obstacle still counts as
    /// blocked.
    /// </summary>
    private const float Slack = 0.15f;

    public readonly Obstacle[] All;
    private readonly float _min;
    private readonly int _cols;
    private readonly int[] _start;
    private readonly int[] _items;

    public int Count => All.Length;

    public DecorField(Obstacle[] obstacles, float half)
    {
        All = obstacles;
        // The grid starts one Cell before -half and ends one Cell after half. With half 60, _min
        // is -64 and _cols is ceil(128 / 4) = 32, which gives 1024 cells.
        _min = -half - Cell;
        _cols = (int)MathF.Ceiling((2f * half + 2f * Cell) / Cell);
        int cells = _cols * _cols;
        // One extra slot, so _start[c] and _start[c + 1] bound cell c's run in _items, including
        // the last cell.
        _start = new int[cells + 1];

        // Premier passage : compter par case ; second : remplir.
        for (int pass = 0; pass < 2; pass++)
        {
            // In the second pass, filled counts the entries already written to each cell.
            int[] filled = pass == 1 ? new int[cells] : null;
            for (int index = 0; index < All.Length; index++)
            {
                Obstacle obstacle = All[index];
                // Registering over the square of radius + Reach lets a query point in any listed
                // cell lie up to Reach beyond the obstacle's edge on each axis. CellOf clamps, so
                // obstacles outside the grid land in the edge cells instead of writing out of
                // range.
                float extent = obstacle.Radius + Reach;
                int minCol = CellOf(obstacle.X - extent);
                int maxCol = CellOf(obstacle.X + extent);
                int minRow = CellOf(obstacle.Y - extent);
                int maxRow = CellOf(obstacle.Y + extent);
                for (int row = minRow; row <= maxRow; row++)
                {
                    for (int col = minCol; col <= maxCol; col++)
                    {
                        int cell = row * _cols + col;
                        // Counts go one slot ahead (cell + 1), so that the prefix sum below yields
                        // start offsets in place.
                        if (pass == 0)
                            _start[cell + 1]++;
                        else
                            _items[_start[cell] + filled[cell]++] = index;
                    }
                }
            }

            // The prefix sum turns counts into start offsets: counts 2, 0 and 3 become starts 0,
            // 2, 2 and a total of 5, which sizes _items.
            if (pass == 0)
            {
                for (int cell = 0; cell < cells; cell++)
                    _start[cell + 1] += _start[cell];
                _items = new int[_start[cells]];
            }
        }
    }

    /// <summary>
    /// Floors the offset from _min into cell units, then clamps, so any coordinate, however far
    /// out, maps to a valid column or row.
    /// </summary>
    private int CellOf(float v) => MathUtil.Clamp((int)MathF.Floor((v - _min) / Cell), 0, _cols - 1);

    private int CellAt(float x, float y) => CellOf(y) * _cols + CellOf(x);

    /// <summary>Repousse un cercle hors des obstacles ; vrai s'il a bougé.</summary>
    public bool PushOut(ref float x, ref float y, float radius)
    {
        if (All.Length == 0)
            return false;

        // Candidates come from the cell of the starting position only. The cell is not looked up
        // again after a push.
        int cell = CellAt(x, y);
        int from = _start[cell];
        int to = _start[cell + 1];
        bool moved = false;

        // A push can move the circle into an obstacle already checked, so the same list is scanned
        // once more. At most two rounds run.
        for (int round = 0; round < 2; round++)
        {
            bool pushed = false;
            for (int i = from; i < to; i++)
            {
                Obstacle obstacle = All[_items[i]];
                float dx = x - obstacle.X;
                float dy = y - obstacle.Y;
                float min = obstacle.Radius + radius;
                float distSq = dx * dx + dy * dy;
                if (distSq >= min * min)
                    continue;

                // Centers closer than 1e-4 have no usable direction, so the circle is moved along
                // +X by exactly the contact distance.
                if (distSq < 1e-08f)
                {
                    x = obstacle.X + min;
                }
                else
                {
                    // Otherwise the circle is set on the line from the obstacle center at exactly
                    // radius plus obstacle radius, so the two touch.
                    float dist = MathF.Sqrt(distSq);
                    x = obstacle.X + dx / dist * min;
                    y = obstacle.Y + dy / dist * min;
                }
                pushed = true;
            }

            if (!pushed)
                break;
            moved = true;
        }
        return moved;
    }

    /// <summary>Vrai si le cercle touche un obstacle.</summary>
    public bool Overlaps(Vec2 p, float radius)
    {
        if (All.Length == 0)
            return false;

        // When radius is at most Reach, every obstacle the circle can touch is in this cell's
        // list.
        int cell = CellAt(p.X, p.Y);
        for (int i = _start[cell]; i < _start[cell + 1]; i++)
        {
            Obstacle obstacle = All[_items[i]];
            float dx = p.X - obstacle.X;
            float dy = p.Y - obstacle.Y;
            float min = obstacle.Radius + radius;
            if (dx * dx + dy * dy < min * min)
                return true;
        }

        // Plus large que la marge d'une case : il faut tout parcourir.
        if (radius > Reach)
        {
            for (int i = 0; i < All.Length; i++)
            {
                float dx = p.X - All[i].X;
                float dy = p.Y - All[i].Y;
                float min = All[i].Radius + radius;
                if (dx * dx + dy * dy < min * min)
                    return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Infléchit une direction pour contourner le premier obstacle rencontré à moins
    /// de <paramref name="look"/> ; <paramref name="side"/> tranche quand il est pile en face.
    /// </summary>
    public Vec2 Steer(float x, float y, float radius, Vec2 dir, float look, float side)
    {
        if (All.Length == 0)
            return dir;

        int cell = CellAt(x, y);
        float nearest = float.MaxValue;
        float offset = 0f;

        for (int i = _start[cell]; i < _start[cell + 1]; i++)
        {
            Obstacle obstacle = All[_items[i]];
            float dx = obstacle.X - x;
            float dy = obstacle.Y - y;
            // ahead and lateral are the obstacle center's distances along and across dir when dir
            // has unit length. Obstacles level with or behind the point are ignored.
            float ahead = dx * dir.X + dy * dir.Y;
            if (ahead <= 0f)
                continue;

            // 2D cross product of dir and the offset: positive when the obstacle lies to the left
            // (counter-clockwise) of dir.
            float lateral = dir.X * dy - dir.Y * dx;
            float clear = obstacle.Radius + radius + Slack;
            if (MathF.Abs(lateral) >= clear)
                continue;

            // Distance along dir at which the moving circle first touches the widened obstacle,
            // from a ray-circle intersection. It turns negative when the circle is already inside
            // the clearance, which still counts as nearest.
            float hit = ahead - MathF.Sqrt(clear * clear - lateral * lateral);
            if (hit > look || hit >= nearest)
                continue;

            nearest = hit;
            offset = lateral;
        }

        if (nearest == float.MaxValue)
            return dir;

        // Turns away from the obstacle's side. A positive lateral (obstacle on the left) gives -1,
        // so normal points right; a dead-centre hit takes the caller's side.
        float turn = offset > 0f ? -1f : offset < 0f ? 1f : side;
        // The weight grows as contact nears. With look 4, a hit at 1 gives 0.75, mostly sideways;
        // a hit at look gives 0, and a negative hit clamps to 1.
        float weight = MathUtil.Clamp01(1f - nearest / look);
        Vec2 normal = new Vec2(-dir.Y, dir.X) * turn;
        return (dir * (1f - weight) + normal * weight).NormalizedOr(dir);
    }

    /// <summary>
    /// Shared instance with no obstacles, so every query returns on its All.Length == 0 check.
    /// </summary>
    public static readonly DecorField Empty = new DecorField(new Obstacle[0], 60f);
}
