/*
 * Loading with the config file, and the block while a conflicting plugin is installed.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using Xunit;

namespace BigIslands.Tests
{
    /// <summary>
    /// Loads the plugin twice from one folder to check the config it writes and how hand edits are
    /// read back, then loads it beside other plugins: an unrelated one changes nothing, while
    /// biggermap keeps it off from the lobby through to the world.
    /// </summary>
    public class LoadingTests
    {
        [Fact]
        public void LoadingWritesTheConfigAndReadsEditsBackClamped()
        {
            var folder = Script.NewFolder();
            var log = Script.Run(folder);
            Assert.Contains("[Info   : Big Islands] Big Islands v1.1.0 loaded. Press F10 in a lobby to pick the island.", log);
            var config = File.ReadAllText(Script.Config(folder));
            foreach (var line in new[] { "WindowKey = F10", "Size = 241", "AutoBalance = true", "Shrines = 100", "Buildings = 100",
                                         "Caves = 100", "Camps = 100", "Wildlife = 100", "Optimize = true", "## In the lobby: opens the island settings." })
                Assert.Contains(line, config);

            // Size 700 comes back as 601 and the unreadable Caves value as its default 100, while
            // the in-range Shrines 50 and the new key F9 are kept.
            File.WriteAllText(Script.Config(folder), config.Replace("Size = 241", "Size = 700").Replace("Shrines = 100", "Shrines = 50")
                                                           .Replace("WindowKey = F10", "WindowKey = F9").Replace("Caves = 100", "Caves = many"));
            log = Script.Run(folder);
            Assert.Contains("Press F9 in a lobby", log);
            Assert.Equal(601, Plugin.Size.Value);
            Assert.Equal(50, Plugin.Shrines.Value);
            Assert.Equal(100, Plugin.Caves.Value);
            // Every hook found its method, once, though the host started twice in this process.
            Assert.DoesNotContain("Error", log);
            // 11 patched methods carry 14 patches among them, so some methods have more than one.
            var patches = Harmony.GetAllPatchedMethods().Select(Harmony.GetPatchInfo).ToList();
            Assert.Equal(11, patches.Count);
            Assert.Equal(14, patches.Sum(p => p.Prefixes.Count + p.Postfixes.Count + p.Transpilers.Count + p.Finalizers.Count));
        }

        [Fact]
        public void AConflictingPluginKeepsThePluginOffEverywhere()
        {
            var folder = Script.NewFolder("[Island]\nSize = 361\n");
            Assert.DoesNotContain("changes the island", Script.Run(folder, "with SomethingElse", "lobby", "wait 1"));
            Assert.False(Plugin.Blocked);

            // With biggermap the error is logged, the data dump shows bi.v at 0, the island window
            // explains the block, nothing of the world or performance is printed, and the map
            // stays at 241 rather than the configured 361.
            var log = Script.Run(folder, "with biggermap", "lobby", "wait 1", "data", "key F10", "screen", "seed 5", "start", "wait 1", "world");
            Assert.Contains("[Error  : Big Islands] biggermap changes the island too. Big Islands stays off until you remove it.", log);
            Assert.True(Plugin.Blocked);
            Assert.Contains("bi.v = 0", log);
            Assert.Contains("biggermap is installed and changes the island too.", log);
            Assert.DoesNotContain("world: ", log);
            Assert.DoesNotContain("performance: ", log);
            Assert.Contains("map size 241", log);
        }
    }
}
