/*
 * The island button and window on the lobby screen, the
 * toast, and the keybind hub's rebinding, with the rules they rest on.
 */
using System.IO;
using Xunit;

namespace BigIslands.Tests
{
    /// <summary>
    /// Drives the lobby through Script and reads back screen dumps and the config file. The host
    /// sets the island in the window that the island button or its key opens, and the choices are
    /// saved to the config. A member sees the same window greyed and can't change it. Typing the
    /// seed keeps the key from opening it, a toast expires after its time, and the keybind hub
    /// rebinds the window key.
    /// </summary>
    public class LobbyScreenTests
    {
        [Fact]
        public void TheHostPicksTheIslandInTheWindow()
        {
            var folder = Script.NewFolder();
            var log = Script.Run(folder, "lobby", "wait 1", "screen", "key F10", "click LARGE", "screen");
            Assert.Contains("button \"ISLAND: NORMAL  (F10)\"", log);
            Assert.Contains("label \"Large, 4.3 km wide, 2.2x the area\"", log);
            Assert.Contains("label \"Everyone in the lobby needs Big Islands for this island.\"", log);
            Assert.Contains("label \"Nobody else is in the lobby.\"", log);
            // LARGE saves size 361.
            Assert.Contains("Size = 361", File.ReadAllText(Script.Config(folder)));

            // Custom size 300 is saved as 301, odd like 241, 361 and 601; Caves 137 comes back as
            // 125 and camps 62.5 as 50, while Shrines, not moved, stays at 100.
            log = Script.Run(folder, "lobby", "member Bob", "wait 1", "key F10", "slide Custom size 300", "switch Auto balance",
                             "slide Caves 137", "slide Woodman camps 62.5", "screen", "key Escape", "screen");
            var config = File.ReadAllText(Script.Config(folder));
            foreach (var line in new[] { "Size = 301", "AutoBalance = false", "Caves = 125", "Camps = 50", "Shrines = 100" })
                Assert.Contains(line, config);
            Assert.Contains("label \"No Big Islands: Bob\"", log);
            // Escape closes the window, and the button then names the island CUSTOM.
            Assert.EndsWith("> screen\nbutton \"ISLAND: CUSTOM  (F10)\"\n", log);

            // RESET then DONE writes the defaults back, with auto balance on again.
            Script.Run(folder, "lobby", "wait 1", "key F10", "click RESET", "click DONE");
            config = File.ReadAllText(Script.Config(folder));
            foreach (var line in new[] { "Size = 241", "AutoBalance = true", "Caves = 100", "Camps = 100" })
                Assert.Contains(line, config);
        }

        [Fact]
        public void MovingOneSliderLeavesTheOtherPercentagesAsConfigured()
        {
            // With auto balance off, changing the size leaves Shrines at its configured 110.
            var folder = Script.NewFolder("[Density]\nAutoBalance = false\nShrines = 110\n");
            Script.Run(folder, "lobby", "wait 1", "key F10", "slide Custom size 361", "click DONE");
            var config = File.ReadAllText(Script.Config(folder));
            Assert.Contains("Size = 361", config);
            Assert.Contains("Shrines = 110", config);
        }

        [Fact]
        public void AMemberSeesTheWindowGreyed()
        {
            var folder = Script.NewFolder();
            // As member Ann the buttons are greyed and clicks on them do nothing, so the config
            // keeps size 241.
            var log = Script.Run(folder, "join Ann", "wait 1", "key F10", "click LARGE", "click RESET", "screen", "click DONE", "screen");
            Assert.Contains("label \"The host picks the island.\"", log);
            Assert.Contains("button \"LARGE\" (greyed)", log);
            Assert.Contains("nothing on screen took: click LARGE", log);
            Assert.Contains("nothing on screen took: click RESET", log);
            Assert.EndsWith("button \"ISLAND: NORMAL  (F10)\"\n", log);
            Assert.Contains("Size = 241", File.ReadAllText(Script.Config(folder)));
        }

        [Fact]
        public void TheWindowKeyIsIgnoredWhileTypingTheSeed()
        {
            // F10 pressed after the seed is typed opens nothing, so the last dump holds only the
            // island button.
            var log = Script.Run(Script.NewFolder(), "lobby", "wait 1", "seed 123", "key F10", "screen");
            Assert.EndsWith("> screen\nbutton \"ISLAND: NORMAL  (F10)\"\n", log);
        }

        [Fact]
        public void TheToastLastsFifteenSeconds()
        {
            var host = Script.Start(Script.NewFolder());
            Script.Run(host, "lobby", "wait 1");
            IslandWindow.Toast("Dee has a different island.");
            // Still shown after 14 seconds and gone after 15.1, so the toast ends between the two.
            var log = Script.Run(host, "wait 14", "screen", "wait 1.1", "screen");
            Assert.Contains("label \"Dee has a different island.\"", log);
            Assert.EndsWith("> screen\nbutton \"ISLAND: NORMAL  (F10)\"\n", log);
        }

        [Fact]
        public void TheKeybindHubRebindsTheWindowKey()
        {
            var folder = Script.NewFolder();
            // With the hub open from F1, F10 doesn't open the island window; clicking the key's
            // button and then pressing Escape leaves F10 bound.
            var log = Script.Run(folder, "lobby", "wait 1", "key F1", "key F10", "screen", "click WindowKey: F10", "key Escape", "key F1");
            Assert.Contains("label \"Big Islands\"\nbutton \"WindowKey: F10\"", log);
            Assert.DoesNotContain("label \"The host picks the island.\"", log);
            Assert.DoesNotContain("button \"DONE\"", log);
            Assert.Contains("WindowKey = F10", File.ReadAllText(Script.Config(folder)));

            // Pressing F9 after clicking the key's button binds it and saves it to the config.
            Script.Run(folder, "lobby", "wait 1", "key F1", "click WindowKey: F10", "key F9");
            Assert.Contains("WindowKey = F9", File.ReadAllText(Script.Config(folder)));
        }
    }
}
