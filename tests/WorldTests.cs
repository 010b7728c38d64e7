/*
 * The world of the chosen size and the saved worlds, with the rules of scaling the
 * spawners and widening the sea.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace BigIslands.Tests
{
    public class WorldTests
    {
        private static float Number(string log, string pattern)
        {
            // Parses the regex's first group with the invariant culture, so a dot decimal reads
            // the same on any locale.
            return float.Parse(Regex.Match(log, pattern).Groups[1].Value, CultureInfo.InvariantCulture);
        }

        [Fact]
        public void ALargeWorldIsBuiltToTheChosenSize()
        {
            var log = Script.Run(Script.NewFolder("[Island]\nSize = 361\n"), "lobby", "seed 12345", "start", "wait 1", "world");
            Assert.Contains("world: Large, 4.3 km wide, 2.2x the area, gentle slopes True, seed 12345", log);
            Assert.DoesNotContain("Error", log);
            Assert.DoesNotContain("already on", log);
            // 361 × 361 = 130321 ground vertices, and the map picture's rows run from 0 to 360.
            foreach (var line in new[] { "map size 361", "ground vertices 130321", "map picture last row 360",
                                         "ShrineGenerator: nShrines 45, placed 45", "StructureGenerator: nShrines 67, placed 67",
                                         "CaveSpawner: minCaves 7, maxCaves 13", "CampSpawner: minCaves 4, maxCaves 9",
                                         "MobZoneGenerator: nZones 27, placed 27", "PickupZoneGenerator: nZones 90, placed 90",
                                         "nChunks 576", "sea widened x2.63", "sea scale 8664, 1, 8664" })
                Assert.Contains(line, log);
            // With the plugin's size, no step between neighbours may exceed 40.
            Assert.InRange(Number(log, @"steepest step ([\d.]+)"), 0f, 40f);

            var vanilla = Script.Run(Script.NewFolder(), "lobby", "seed 12345", "start", "wait 1", "world");
            // The same seed at the vanilla size gives steps over 40, so the limit belongs to the
            // enlarged world only.
            Assert.True(Number(vanilla, @"steepest step ([\d.]+)") > 40f);
            Assert.Contains("performance: ground in 16 pieces", vanilla);
            var blocked = Script.Run(Script.NewFolder(), "with BetterBiggerMaps", "lobby", "seed 12345", "start", "wait 1", "world");
            // Made drops everything up to the world command, the span from Pickup chunks to the
            // sea lines, and everything from ground pieces on. With BetterBiggerMaps loaded, what
            // remains must match the vanilla build.
            string Made(string text) { return Regex.Replace(text, @"(?s).*> world\n|Pickup chunks.*?\nsea|ground pieces.*", "").Trim(); }
            Assert.Equal(Made(blocked), Made(vanilla));
        }

        [Fact]
        public void PercentagesScaleEachSpawner()
        {
            // Size 181 with auto-balance off, so Caves, Camps and Shrines are taken as the given
            // percentages.
            var log = Script.Run(Script.NewFolder("[Island]\nSize = 181\n[Density]\nAutoBalance = false\nCaves = 0\nCamps = 25\nShrines = 300\n"),
                                 "lobby", "seed 4", "start", "wait 1", "world");
            // At 0% the cave spawner's minimum and maximum both drop to zero, and nothing is
            // placed.
            Assert.Contains("CaveSpawner: minCaves 0, maxCaves 0, placed 0", log);
            Assert.Contains("CampSpawner: minCaves 1, maxCaves 1, placed 1", log);
            Assert.Contains("ShrineGenerator: nShrines 34, placed 34", log);
            Assert.Contains("PickupZoneGenerator: nZones 23", log);

            // A spawner whose maximum is under its minimum, and a sea already wide enough.
            var camps = Object.FindObjectOfType<CampSpawner>();
            camps.minCaves = 20;
            camps.maxCaves = 2;
            var sea = World.Instance.water;
            sea.localScale = new Vector3(5000f, 1f, 5000f);
            // PrepareGenerators is called directly on the generator already built, to check these
            // two edge cases after the world exists.
            WorldState.PrepareGenerators(Object.FindObjectOfType<MapGenerator>());
            Assert.Equal(3, camps.maxCaves);
            // A sea scale of 5000 is left as it is rather than narrowed.
            Assert.Equal(5000f, sea.localScale.x);
        }

        [Fact]
        public void ASavedWorldComesBackForItsSeed()
        {
            var folder = Script.NewFolder("[Island]\nSize = 361\n");
            var worlds = Path.Combine(Path.GetDirectoryName(Script.Config(folder)), "BigIslands.worlds.txt");
            // Seeds 1 to 299 fill the file, followed by a key that is not a number, an empty key,
            // and two lines for seed 777.
            File.WriteAllLines(worlds, Enumerable.Range(1, 299).Select(s => s + "=241,1,100,100,100,100,100")
                .Concat(new[] { "x7=181,1,100,100,100,100,100", "=181,1,100,100,100,100,100", "777=481,0,100,100,100,100,50", "777=181,1,100,100,100,100,100" }));
            var log = Script.Run(folder, "with MuckSaveGame", "save /saves/777.save", "lobby", "wait 1", "key F10", "screen",
                                 "click SMALL", "click DONE", "seed 5000", "start", "wait 1");
            // Save 777 has a recorded world, so the size picker is locked and SMALL is greyed out.
            Assert.Contains("label \"The selected save was played on this island, so it can't be changed.\"", log);
            Assert.Contains("button \"SMALL\" (greyed)", log);
            // Of the two lines for 777, the earlier one's settings are used, and they carry over
            // to the new seed 5000.
            Assert.Contains("world: Huge, 5.8 km wide, 4.0x the area, gentle slopes False, seed 5000", log);
            var lines = File.ReadAllLines(worlds);
            // The file ends at 300 lines. Seed 1's line is gone, and the world just played is
            // appended last.
            Assert.Equal(300, lines.Length);
            Assert.Equal("2=241,1,100,100,100,100,100", lines[0]);
            Assert.Equal("5000=481,0,100,100,100,100,50", lines[299]);

            // Save 100000 has no entry and "twelve" is not a number, so both fall back to the
            // configured Large.
            log = Script.Run(folder, "with MuckSaveGame", "save /saves/100000.save", "lobby", "seed 6", "start", "wait 1");
            Assert.Contains("world: Large", log);
            log = Script.Run(folder, "with MuckSaveGame", "save /saves/twelve.save", "lobby", "seed 6", "start", "wait 1");
            Assert.Contains("world: Large", log);
        }
    }
}
