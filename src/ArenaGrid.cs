using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace Voidforged
{
    /// <summary>
    /// The arena as square cells of 2 units centred on the origin, built from a character map:
    /// walls block movers and sight, and a breadth-first flow field toward the ship leads the swarm
    /// round them.
    /// </summary>
    public class ArenaGrid
    {
        public const float Cell = 2f;

        // '#' wall, '.' floor, 'P' the ship's spawn, 'X' the extraction pad; the first row is north (+z).
        static readonly string[] Map =
        {
            "#################################",
            "#...............................#",
            "#...............................#",
            "#........#####.....#####........#",
            "#...............................#",
            "#...............................#",
            "#.....###.......X.......###.....#",
            "#.....###...............###.....#",
            "#.....###...............###.....#",
            "#...............................#",
            "#...............................#",
            "#...............................#",
            "#...............................#",
            "#...............................#",
            "#..........#.........#..........#",
            "#..........#.........#..........#",
            "#..........#....P....#..........#",
            "#..........#.........#..........#",
            "#..........#.........#..........#",
            "#...............................#",
            "#...............................#",
            "#...............................#",
            "#............#######............#",
            "#...............................#",
            "#.....###...............###.....#",
            "#.....###...............###.....#",
            "#.....###...............###.....#",
            "#...............................#",
            "#...............................#",
            "#...............................#",
            "#...............................#",
            "#...............................#",
            "#################################",
        };

        public readonly string Name = "FOUNDRY";
        public readonly Vector3 PlayerSpawn, PadSpawn;
        public readonly int Width, Height;
        readonly bool[,] _wall;
        readonly int[,] _flow;

        public ArenaGrid()
        {
            Height = Map.Length; Width = Map[0].Length;
            _wall = new bool[Width, Height];
            _flow = new int[Width, Height];
            for (int j = 0; j < Height; j++)
                for (int i = 0; i < Width; i++)
                {
                    char c = Map[Height - 1 - j][i];
                    _wall[i, j] = c == '#';
                    _flow[i, j] = -1;
                    if (c == 'P') PlayerSpawn = Centre(i, j);
                    if (c == 'X') PadSpawn = Centre(i, j);
                }
        }

        public Vector3 Centre(int i, int j) { return new Vector3((i - (Width - 1) * 0.5f) * Cell, 0f, (j - (Height - 1) * 0.5f) * Cell); }
        int CellX(float x) { return Mathf.RoundToInt(x / Cell + (Width - 1) * 0.5f); }
        int CellZ(float z) { return Mathf.RoundToInt(z / Cell + (Height - 1) * 0.5f); }
        /// <summary>Outside the map counts as wall.</summary>
        public bool Wall(int i, int j) { return i < 0 || j < 0 || i >= Width || j >= Height || _wall[i, j]; }

        public bool WalkableAt(Vector3 pos) { return !Wall(CellX(pos.x), CellZ(pos.z)); }

        /// <summary>Moves along x, then along z, refusing an axis whose circle would overlap a wall,
        /// so a mover blocked on one axis slides along the wall on the other.</summary>
        public Vector3 Move(Vector3 pos, Vector3 step, float radius)
        {
            if (!Blocked(pos.x + step.x, pos.z, radius)) pos.x += step.x;
            if (!Blocked(pos.x, pos.z + step.z, radius)) pos.z += step.z;
            return pos;
        }

        bool Blocked(float x, float z, float r)
        {
            for (int i = CellX(x - r); i <= CellX(x + r); i++)
                for (int j = CellZ(z - r); j <= CellZ(z + r); j++)
                {
                    if (!Wall(i, j)) continue;
                    // Distance from the circle's centre to the nearest point of the wall square.
                    Vector3 c = Centre(i, j);
                    float dx = x - Mathf.Clamp(x, c.x - Cell * 0.5f, c.x + Cell * 0.5f);
                    float dz = z - Mathf.Clamp(z, c.z - Cell * 0.5f, c.z + Cell * 0.5f);
                    if (dx * dx + dz * dz < r * r) return true;
                }
            return false;
        }

        /// <summary>Breadth-first step counts over walkable cells from the target's cell; -1 where unreachable.</summary>
        public void RebuildFlow(Vector3 target)
        {
            for (int i = 0; i < Width; i++) for (int j = 0; j < Height; j++) _flow[i, j] = -1;
            int ti = CellX(target.x), tj = CellZ(target.z);
            if (Wall(ti, tj)) return;
            var open = new Queue<int>();
            _flow[ti, tj] = 0; open.Enqueue(ti * Height + tj);
            while (open.Count > 0)
            {
                int k = open.Dequeue(), ci = k / Height, cj = k % Height;
                for (int d = 0; d < 4; d++)
                {
                    int ni = ci + (d == 0 ? 1 : d == 1 ? -1 : 0), nj = cj + (d == 2 ? 1 : d == 3 ? -1 : 0);
                    if (Wall(ni, nj) || _flow[ni, nj] >= 0) continue;
                    _flow[ni, nj] = _flow[ci, cj] + 1;
                    open.Enqueue(ni * Height + nj);
                }
            }
        }

        public int PathCells(Vector3 pos)
        {
            int i = CellX(pos.x), j = CellZ(pos.z);
            return Wall(i, j) ? -1 : _flow[i, j];
        }

        /// <summary>The way down the flow field from pos: toward the centre of the neighbouring cell
        /// nearest the target (diagonals only past two open sides); zero on the target's cell or
        /// where the target is unreachable.</summary>
        public Vector3 FlowDir(Vector3 pos)
        {
            int i = CellX(pos.x), j = CellZ(pos.z);
            int here = PathCells(pos);
            if (here <= 0) return Vector3.zero;
            int bi = i, bj = j, best = here;
            for (int di = -1; di <= 1; di++)
                for (int dj = -1; dj <= 1; dj++)
                {
                    int ni = i + di, nj = j + dj;
                    if (Wall(ni, nj) || _flow[ni, nj] < 0 || _flow[ni, nj] >= best) continue;
                    if (di != 0 && dj != 0 && (Wall(i + di, j) || Wall(i, j + dj))) continue;
                    best = _flow[ni, nj]; bi = ni; bj = nj;
                }
            Vector3 d = Centre(bi, bj) - new Vector3(pos.x, 0f, pos.z);
            return d.sqrMagnitude > 0.0001f ? d.normalized : Vector3.zero;
        }

        public int WalkableCells()
        {
            int n = 0;
            for (int i = 0; i < Width; i++) for (int j = 0; j < Height; j++) if (!_wall[i, j]) n++;
            return n;
        }

        public int ReachableCells()
        {
            int n = 0;
            for (int i = 0; i < Width; i++) for (int j = 0; j < Height; j++) if (_flow[i, j] >= 0) n++;
            return n;
        }

        /// <summary>A random reachable cell between min and max units from centre; any reachable
        /// cell when none lies in that band.</summary>
        public Vector3 PickSpawn(Vector3 centre, float min, float max)
        {
            var band = new List<Vector3>();
            var any = new List<Vector3>();
            for (int i = 0; i < Width; i++)
                for (int j = 0; j < Height; j++)
                {
                    if (_flow[i, j] < 0) continue;
                    Vector3 c = Centre(i, j);
                    any.Add(c);
                    float d = Vector3.Distance(c, new Vector3(centre.x, 0f, centre.z));
                    if (d >= min && d <= max) band.Add(c);
                }
            var from = band.Count > 0 ? band : any;
            return from.Count > 0 ? from[Random.Range(0, from.Count)] : NearestWalkable(centre);
        }

        public Vector3 NearestWalkable(Vector3 pos)
        {
            Vector3 best = PlayerSpawn; float bestSq = float.MaxValue;
            for (int i = 0; i < Width; i++)
                for (int j = 0; j < Height; j++)
                {
                    if (_wall[i, j]) continue;
                    Vector3 c = Centre(i, j);
                    float sq = (c.x - pos.x) * (c.x - pos.x) + (c.z - pos.z) * (c.z - pos.z);
                    if (sq < bestSq) { bestSq = sq; best = c; }
                }
            return best;
        }

        /// <summary>No wall cell on the segment, sampled every quarter cell.</summary>
        public bool LineOfSight(Vector3 a, Vector3 b)
        {
            Vector3 d = b - a; d.y = 0f;
            int steps = Mathf.CeilToInt(d.magnitude / (Cell * 0.25f));
            for (int s = 0; s <= steps; s++)
            {
                Vector3 p = a + d * (steps == 0 ? 0f : (float)s / steps);
                if (!WalkableAt(p)) return false;
            }
            return true;
        }

        /// <summary>The name, the size and the grid a row per line, north first: '#' wall, '.'
        /// reachable floor, ':' unreachable floor, 'P' the spawn, 'X' the pad.</summary>
        public void WriteDump(string path, Vector3 spawn)
        {
            var sb = new StringBuilder();
            sb.Append("arena ").Append(Name).Append(' ').Append(Width).Append('x').Append(Height).Append(" cell=").Append(Cell).Append('\n');
            int si = CellX(spawn.x), sj = CellZ(spawn.z), pi = CellX(PadSpawn.x), pj = CellZ(PadSpawn.z);
            for (int j = Height - 1; j >= 0; j--)
            {
                for (int i = 0; i < Width; i++)
                    sb.Append(i == si && j == sj ? 'P' : i == pi && j == pj ? 'X' : _wall[i, j] ? '#' : _flow[i, j] >= 0 ? '.' : ':');
                sb.Append('\n');
            }
            File.WriteAllText(path, sb.ToString());
        }
    }
}
