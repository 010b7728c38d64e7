/*
 * Lobby sync, the start guard, the start packet and the ground check, with
 * the owner-id check on the host's choice and the rules of comparing grounds.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Steamworks;
using Xunit;

namespace BigIslands.Tests
{
    public class LobbySyncTests
    {
        [Fact]
        public void TheHostPublishesItsChoiceAndListsPlayersWithoutThePlugin()
        {
            // The config sets the first choice to 361, and clicking HUGE republishes it as 481. Of
            // the three members, Bob carries no bi.v, Cid has bi.v=0 and Dee has bi.v=1.
            var log = Script.Run(Script.NewFolder("[Island]\nSize = 361\n"), "lobby", "wait 1", "data", "key F10", "click HUGE", "wait 0.5", "data",
                                 "member Bob", "member Cid bi.v=0", "member Dee bi.v=1", "wait 1", "screen");
            // The host's member line and the lobby value both carry its Steam id as text, so the
            // expected strings are built from it.
            string me = Friend.Named("Me").Id.Value.ToString();
            Assert.Contains("Me (" + me + ") bi.v = 1", log);
            // The lobby value is the owner's id, a bar, then the seven settings in Encode's order.
            Assert.Contains("lobby bi.world = " + me + "|361,1,100,100,100,100,100", log);
            Assert.Contains("lobby bi.world = " + me + "|481,1,100,100,100,100,100", log);
            // Bob with no bi.v and Cid with bi.v=0 both count as lacking the plugin, while Dee
            // with bi.v=1 does not.
            Assert.Contains("label \"No Big Islands: Bob, Cid\"", log);
        }

        [Fact]
        public void AMemberReadsOnlyTheOwnersChoice()
        {
            string ann = Friend.Named("Ann").Id.Value.ToString();
            // The first lobby value carries Ann's id and is applied. The last one carries owner id
            // 1, which is not Ann's, so the member's button falls back to NORMAL.
            var log = Script.Run(Script.NewFolder(), "join Ann", "lobbydata bi.world=" + ann + "|481,0,100,50,100,100,100", "wait 1",
                                 "screen", "key F10", "screen", "click DONE", "lobbydata bi.world=1|481,0,100,50,100,100,100", "wait 1", "screen");
            Assert.Contains("button \"ISLAND: HUGE  (F10)\"", log);
            // The member sees the host's 50 but greyed, because only the host's choice counts.
            Assert.Contains("slider \"Houses and ruins, with their chests\" = 50 (greyed)", log);
            Assert.EndsWith("button \"ISLAND: NORMAL  (F10)\"\n", log);
        }

        [Fact]
        public void TheStartWaitsForPlayersWithoutThePlugin()
        {
            // All three runs share one folder, so the config written in the second run is what the
            // third run reads.
            var folder = Script.NewFolder("[Island]\nSize = 361\n");
            // Bob lacks the plugin, so the start is held back. START ANYWAY then builds the
            // configured 361 world as Large.
            var log = Script.Run(folder, "lobby", "member Bob", "wait 1", "start", "screen", "click START ANYWAY", "wait 1");
            Assert.Contains("[Warning: Big Islands] start held back, no Big Islands on: Bob", log);
            Assert.Contains("button \"USE NORMAL ISLAND\"", log);
            Assert.Contains("world: Large", log);

            // USE NORMAL ISLAND makes no world in this run, but it switches the choice and writes
            // Size = 241 to the config.
            log = Script.Run(folder, "lobby", "member Bob", "wait 1", "start", "click USE NORMAL ISLAND", "wait 1", "screen");
            Assert.DoesNotContain("world: ", log);
            Assert.EndsWith("button \"ISLAND: NORMAL  (F10)\"\n", log);
            Assert.Contains("Size = 241", File.ReadAllText(Script.Config(folder)));

            // At the normal size the start is no longer held back for Bob.
            log = Script.Run(folder, "lobby", "member Bob", "wait 1", "start", "wait 1");
            Assert.Contains("world: Normal", log);
        }

        [Fact]
        public void TheSettingsRideOnTheStartPacket()
        {
            var log = Script.Run(Script.NewFolder("[Island]\nSize = 361\n"), "lobby", "member Dee bi.v=1", "seed 77", "start", "wait 1");
            Assert.Contains("world: Large, 4.3 km wide, 2.2x the area, gentle slopes True, seed 77", log);
            // Two packets go out, each with the same text: the seed, a fixed number, then the
            // seven settings.
            Assert.Equal(2, ServerSend.Sent.Count);
            Assert.All(ServerSend.Sent, p => Assert.Equal("77 1112101681 361 1 100 100 100 100 100", p.ToString()));

            // One host object is kept across the next runs so its state carries between them.
            var host = Script.Start(Script.NewFolder());
            log = Script.Run(host, "join Ann", "wait 1", "packet 1112101681 481 1 100 100 100 100 100", "wait 1");
            Assert.Contains("world: Huge, 5.8 km wide, 4.0x the area, gentle slopes True", log);
            // A size of 250 in the packet is refused with an error and a warning label, and the
            // world falls back to Normal.
            log = Script.Run(host, "packet 1112101681 250 1 100 100 100 100 100", "wait 1", "screen");
            Assert.Contains("[Error  : Big Islands] the host sent island settings this version doesn't understand", log);
            Assert.Contains("label \"The host has another Big Islands version. Your island may differ.\"", log);
            Assert.Contains("world: Normal", log);
            // A packet with no settings also gives Normal, but quietly, without an error.
            log = Script.Run(host, "packet", "wait 1");
            Assert.Contains("world: Normal", log);
            Assert.DoesNotContain("Error", log);
        }

        [Fact]
        public void MembersOnTheSameSeedCompareTheirGround()
        {
            var host = Script.Start(Script.NewFolder("[Island]\nSize = 361\n"));
            var log = Script.Run(host, "lobby", "seed 9", "start", "wait 1", "data");
            var mine = Regex.Match(log, @"Me \(\d+\) bi.ground = (\S+)").Groups[1].Value;
            // The prefix runs through the first bar, and the heights follow it as comma-separated
            // integers.
            var prefix = mine.Substring(0, mine.IndexOf('|') + 1);
            var heights = mine.Substring(prefix.Length).Split(',').Select(int.Parse).ToArray();
            // Moved(by) raises only the fourth height. A shift of 5 is reported as a 0.5 m gap and
            // passes, while 6 gives 0.6 m and fails, so the limit sits between those two.
            string Moved(int by) { return prefix + string.Join(",", heights.Select((h, i) => i == 3 ? h + by : h)); }

            // Fay sends only two heights. Gus's value replaces the first two characters of the
            // host's own, and he gets no result until he sends it unchanged.
            log = Script.Run(host, "member Dee bi.v=1 bi.ground=" + Moved(5), "member Eve bi.v=1 bi.ground=" + Moved(6),
                             "member Fay bi.v=1 bi.ground=" + prefix + "1,2", "member Gus bi.v=1 bi.ground=1/" + mine.Substring(2),
                             "wait 2");
            // Dee is reported exactly once across the two-second wait, not on every check.
            Assert.Single(Regex.Matches(log, "Dee has the same island \\(biggest gap 0.5 m\\)"));
            Assert.Contains("[Error  : Big Islands] Eve's ground differs from mine by up to 0.6 m", log);
            Assert.Contains("Fay's ground differs from mine", log);
            Assert.DoesNotContain("Gus has", log);
            log = Script.Run(host, "screen", "member Gus bi.ground=" + mine, "wait 1");
            Assert.Contains("label \"Fay has a different island. Use the same map mods and start again.\"", log);
            Assert.Contains("Gus has the same island (biggest gap 0.0 m)", log);

            // The next world is compared anew.
            log = Script.Run(host, "start", "wait 1", "data");
            // A new start makes a new ground, so Dee, already matched, is compared again against
            // the fresh value.
            mine = Regex.Match(log, @"Me \(\d+\) bi.ground = (\S+)").Groups[1].Value;
            log = Script.Run(host, "member Dee bi.ground=" + mine, "wait 1");
            Assert.Contains("Dee has the same island (biggest gap 0.0 m)", log);
        }
    }
}
