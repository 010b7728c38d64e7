/*
 * Groups a square grid mesh's triangles into chunks and gives each chunk its own compact vertex
 * numbering. Split buckets each triangle by the lowest column and row among its corners. It then
 * rebuilds each bucket's index list so the indices point into a per-chunk array of original grid
 * point numbers.
 */
using System.Collections.Generic;

namespace BigIslands
{
    // Splits the ground's triangles into square chunks of `cells` grid squares,
    // each with its own remapped list of grid points.
    internal static class GroundTiles
    {
        internal sealed class Tile
        {
            public int[] Points;
            public int[] Triangles;
        }

        public static List<Tile> Split(int[] triangles, int side, int cells)
        {
            // Chunks per row, rounded up over the side - 1 grid squares: side 241 with cells 60
            // gives (240 + 59) / 60 = 4, so 16 buckets.
            int n = (side - 1 + cells - 1) / cells;
            var buckets = new List<int>[n * n];
            for (int i = 0; i < triangles.Length; i += 3)
            {
                int x = side, y = side;
                for (int k = 0; k < 3; k++)
                {
                    int p = triangles[i + k];
                    if (p % side < x) x = p % side; // grid squares touched:
                    if (p / side < y) y = p / side; // the left edge, not the middle
                }
                int b = (y / cells) * n + x / cells;
                (buckets[b] ?? (buckets[b] = new List<int>()))
                    .AddRange(new[] { triangles[i], triangles[i + 1], triangles[i + 2] });
            }
            var tiles = new List<Tile>();
            foreach (var src in buckets)
            {
                // Buckets that no triangle landed in are dropped, so fewer than n * n tiles can
                // come back, still in row-major order.
                if (src == null) continue;
                var index = new Dictionary<int, int>();
                var points = new List<int>();
                var tris = new int[src.Count];
                for (int i = 0; i < src.Count; i++)
                {
                    if (!index.TryGetValue(src[i], out int j)) { j = points.Count; index.Add(src[i], j); points.Add(src[i]); }
                    tris[i] = j;
                }
                tiles.Add(new Tile { Points = points.ToArray(), Triangles = tris });
            }
            return tiles;
        }
    }
}
