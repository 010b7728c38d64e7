/*
 * Runs a script through the example's own host, as `dotnet run --project example` does, and
 * returns all it printed. The plugin's static state lasts for the whole process, as in the game,
 * so each run first puts it back to how a fresh process finds it.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BigIslands.Example;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BigIslands.Tests
{
    internal static class Script
    {
        /// <summary>A new game folder, with a config file holding these settings when given.</summary>
        public static string NewFolder(string settings = null)
        {
            var folder = Directory.CreateTempSubdirectory("bigislands").FullName;
            if (settings == null) return folder;
            Directory.CreateDirectory(Path.GetDirectoryName(Config(folder)));
            File.WriteAllText(Config(folder), settings);
            return folder;
        }

        public static string Config(string folder) { return Path.Combine(folder, "BepInEx", "config", "com.bigislands.muck.cfg"); }

        /// <summary>A host on a fresh process's state, to run several scripts on in turn.</summary>
        public static Host Start(string folder)
        {
            Fresh();
            return new Host(folder);
        }

        public static string Run(string folder, params string[] lines) { return Run(Start(folder), lines); }

        public static string Run(Host host, params string[] lines)
        {
            return Printed(() => host.Run(new StringReader(string.Join("\n", lines))));
        }

        /// <summary>All that the action printed.</summary>
        public static string Printed(Action action)
        {
            var old = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try { action(); }
            finally { Console.SetOut(old); }
            return output.ToString();
        }

        /// <summary>Static fields as a new process has them.</summary>
        private static void Fresh()
        {
            foreach (var type in typeof(Plugin).Assembly.GetTypes())
                foreach (var f in type.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    if (f.IsLiteral || type.ContainsGenericParameters) continue;
                    if (!f.IsInitOnly) f.SetValue(null, f.FieldType.IsValueType ? Activator.CreateInstance(f.FieldType) : null);
                    else f.FieldType.GetMethod("Clear", Type.EmptyTypes)?.Invoke(f.GetValue(null), null);
                }
            typeof(WorldState).GetProperty("Current").SetValue(null, WorldSettings.Vanilla);
            MapGenerator.mapChunkSize = 241;
            var save = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == "MuckSaveGame");
            save?.GetTypes().First(t => t.Name == "LoadManager").GetField("selectedSavePath").SetValue(null, null);
        }
    }
}
