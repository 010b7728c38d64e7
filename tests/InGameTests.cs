/*
 * The performance work once the world exists and the mobs' grounding, with the
 * rules they rest on: the ground's split, the fog's end and steep faces.
 */
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.AI;
using Xunit;

namespace BigIslands.Tests
{
    /// <summary>
    /// Runs the game through Script and checks what the island's performance setup leaves behind:
    /// the ground split into pieces that together keep every triangle corner, a structure drawn
    /// near the player and hidden from far off, and walking mobs set onto the ground near the
    /// player but not onto a steep face. GroundTiles.Split's tiling is checked on its own, and so
    /// is Performance's fog end for each fog mode.
    /// </summary>
    public class InGameTests
    {
        [Fact]
        public void FarStructuresHideBehindTheFogAndTheGroundIsSplit()
        {
            var host = Script.Start(Script.NewFolder("[Island]\nSize = 361\n"));
            var log = Script.Run(host, "lobby", "seed 12345", "start", "wait 1", "world");
            // A 361 side has 360 cells, so 36 pieces is 6 by 6 tiles of 60 cells, the tile width
            // the split test passes to GroundTiles.Split.
            Assert.Contains("performance: ground in 36 pieces", log);
            foreach (var line in new[] { "Pickup chunks: nChunks 576, minRenderDistance 240, drawDistance 300", "Rock pickup: shadows Off, instancing True",
                                         "Flower pickup: shadows Off, instancing False", "Resource chunks: nChunks 576, minRenderDistance 240, drawDistance 600",
                                         "Tree: shadows On, instancing True", "Bush: shadows On, instancing False" })
                Assert.Contains(line, log);

            var ground = World.Instance.worldMesh;
            Assert.False(ground.GetComponent<MeshRenderer>().enabled);
            var whole = ground.sharedMesh;
            var pieces = ground.GetComponentsInChildren<MeshFilter>().Where(f => f != ground).Select(f => f.sharedMesh).ToList();
            // Writes each triangle corner as its vertex, normal and uv; sorting these strings for
            // the whole mesh and for all pieces together shows the same corners survive, whatever
            // the order or indexing inside each piece.
            string Triangles(Mesh m) => string.Join(";", Enumerable.Range(0, m.triangles.Length).Select(i => m.vertices[m.triangles[i]] + "" + m.normals[m.triangles[i]] + m.uv[m.triangles[i]]));
            Assert.Equal(whole.triangles.Length, pieces.Sum(p => p.triangles.Length));
            var all = string.Join(";", pieces.Select(Triangles)).Split(';').OrderBy(t => t);
            Assert.Equal(Triangles(whole).Split(';').OrderBy(t => t), all);

            // Takes the first structure the world dump reports hidden and keeps its x and z
            // exactly as printed, so later dumps can be searched for the same text.
            var hidden = Regex.Match(log, @"\n\w+ \d+ at (-?[\d.]+), [-\d.]+, (-?[\d.]+): hidden");
            string x = hidden.Groups[1].Value, z = hidden.Groups[2].Value;
            // Stands on that x and z, then moves 1500 along x to the other side of zero, dumping
            // the world after each move.
            log = Script.Run(host, "move " + x + " " + z, "wait 1", "world", "move " + (x.StartsWith("-") ? "1500" : "-1500") + " 0", "wait 1", "world", "wait 60");
            var states = Regex.Matches(log, " at " + Regex.Escape(x) + @", [-\d.]+, " + Regex.Escape(z) + ": (\\w+)").Select(m => m.Groups[1].Value);
            // Only this run's two dumps are matched, since log was replaced: drawn when the player
            // is on it, hidden from 1500 away.
            Assert.Equal(new[] { "drawn", "hidden" }, states);
            Assert.Matches(@"fps: \d+ average, slowest frame \d+ ms, Large island", log);

            // A fresh folder with Optimize off: no performance lines, one ground piece, 256 chunks
            // and other distances.
            log = Script.Run(Script.NewFolder("[Performance]\nOptimize = false\n"), "lobby", "seed 3", "start", "wait 1", "world");
            Assert.DoesNotContain("performance:", log);
            Assert.Contains("ground pieces 1", log);
            Assert.Contains("Pickup chunks: nChunks 256, minRenderDistance 400, drawDistance 600", log);
        }

        [Fact]
        public void WalkingMobsNearThePlayerStandOnTheGround()
        {
            var host = Script.Start(Script.NewFolder());
            var log = Script.Run(host, "lobby", "seed 8", "start", "wait 1");
            // Finds the ground height under x 24, z 12 with the game's ground mask, so the first
            // mob spawns one unit above it.
            Physics.Raycast(new Vector3(24f, 900f, 12f), Vector3.down, out var hit, 2000f, GameManager.instance.whatIsGround, QueryTriggerInteraction.Ignore);
            string y = (hit.point.y + 1f).ToString(CultureInfo.InvariantCulture);
            log = Script.Run(host, "mob 24 " + y + " 12", "mob 24 " + y + " 220", "wait 2");
            var mobs = Object.FindObjectsOfType<Mob>();
            Assert.All(mobs, m => Assert.Equal(!(m is MobFlying || m is BobMob), m.GetComponent<MobGrounding>() != null));
            var near = mobs[mobs.Length - 2].GetComponent<NavMeshAgent>();
            var far = mobs[mobs.Length - 1].GetComponent<NavMeshAgent>();
            // The near walker ends with baseOffset -1 and its transform on the hit point, so it
            // stands on the ground; the far one stays at 0.
            Assert.Equal(-1f, near.baseOffset, 2);
            Assert.Equal(hit.point.y, near.transform.position.y, 2);
            Assert.Equal(0f, far.baseOffset);

            // With its agent off, the near mob keeps -1 after the player walks to z 220; once on
            // again and 5000 away, it goes back to 0.
            near.enabled = false;
            Script.Run(host, "move 24 220", "wait 2");
            Assert.Equal(-1f, near.baseOffset, 2);
            near.enabled = true;
            near.navPosition = new Vector3(5000f, 0f, 0f);
            Script.Run(host, "wait 2");
            Assert.Equal(0f, near.baseOffset);
        }

        [Fact]
        public void ASteepFaceIsNotGround()
        {
            var host = Script.Start(Script.NewFolder());
            Script.Run(host, "lobby", "seed 8", "start", "wait 1");
            var wall = new GameObject("Wall") { layer = World.Instance.worldMesh.gameObject.layer };
            wall.transform.position = new Vector3(30f, 120f, 30f);
            // In world space the face runs from (25, 110, 25) and (35, 110, 25) up to (30, 130,
            // 26); its normal is near (0, -0.05, 1), about 87 degrees from level.
            var mesh = new Mesh { vertices = new[] { new Vector3(-5f, -10f, -5f), new Vector3(5f, -10f, -5f), new Vector3(0f, 10f, -4f) }, triangles = new[] { 0, 1, 2 } };
            wall.AddComponent<MeshCollider>().sharedMesh = mesh;
            // A ray straight down at x 30, z 25.5 meets the face at y 120, one below the mob, with
            // u 0.25 and v 0.5 in the stub's Hit.
            Script.Run(host, "move 30 30", "mob 30 121 25.5", "wait 2");
            Assert.Equal(0f, Object.FindObjectsOfType<Mob>().Last().GetComponent<NavMeshAgent>().baseOffset);
        }

        [Fact]
        public void TheGroundSplitsIntoTilesInRowOrder()
        {
            int side = 241;
            var triangles = new int[(side - 1) * (side - 1) * 6];
            for (int y = 0, t = 0; y < side - 1; y++)
                for (int x = 0; x < side - 1; x++)
                    foreach (int k in new[] { 0, side, side + 1, 0, side + 1, 1 }) triangles[t++] = y * side + x + k;
            var tiles = GroundTiles.Split(triangles, side, 60);
            // 240 cells a side in tiles of 60 make 4 by 4; tile 1 starts 60 points along the first
            // row and tile 4 starts the second row at 60 × 241, so tiles go in row order.
            Assert.Equal(16, tiles.Count);
            Assert.Equal(triangles.Length, tiles.Sum(t => t.Triangles.Length));
            Assert.Equal(0, tiles[0].Points[0]);
            Assert.Equal(60, tiles[1].Points[0]);
            Assert.Equal(60 * side, tiles[4].Points[0]);
            // Points maps a tile's local indices to the grid's, so mapping back must give the
            // original indices; the last check says no tile keeps a point its triangles don't use.
            var back = tiles.SelectMany(t => t.Triangles.Select(i => t.Points[i])).ToArray();
            Assert.Equal(triangles.OrderBy(i => i), back.OrderBy(i => i));
            Assert.All(tiles, t => Assert.Equal(t.Points.Length, t.Triangles.Distinct().Count()));
        }

        [Fact]
        public void AGroundThatIsNoSquareGridStaysWhole()
        {
            Script.Run(Script.NewFolder());
            var go = new GameObject("Odd ground");
            go.AddComponent<MeshFilter>().sharedMesh = new Mesh { vertices = new Vector3[70], triangles = new[] { 0, 1, 2 } };
            var renderer = go.AddComponent<MeshRenderer>();
            var performance = go.AddComponent<Performance>();
            var log = Script.Printed(() => typeof(Performance).GetMethod("Setup", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(performance, null));
            Assert.Contains("the ground isn't a square grid, left in one piece", log);
            Assert.True(renderer.enabled);
        }

        /// <summary>
        /// Both exponential ends share one exponent: 623.44 × 0.01 = 6.2344 and (249.69 × 0.01)² ≈
        /// 6.2345; with fog off the end is float.MaxValue.
        /// </summary>
        [Theory]
        [InlineData(true, FogMode.Linear, 450f)]
        [InlineData(true, FogMode.Exponential, 623.44f)]
        [InlineData(true, FogMode.ExponentialSquared, 249.69f)]
        [InlineData(false, FogMode.Linear, float.MaxValue)]
        public void TheFogEndsWhereItHidesEverything(bool fog, FogMode mode, float end)
        {
            RenderSettings.fog = fog;
            RenderSettings.fogMode = mode;
            RenderSettings.fogDensity = 0.01f;
            RenderSettings.fogEndDistance = 450f;
            var fogEnd = typeof(Performance).GetMethod("FogEnd", BindingFlags.NonPublic | BindingFlags.Static);
            Assert.Equal(end, (float)fogEnd.Invoke(null, null), 1);
        }
    }
}
