/*
 * The start: loads the plugin as the loader would, with its config under <game folder>/BepInEx/config,
 * then plays the game's part. Reads one command a line from a script file or standard input, runs
 * the frames they ask for and prints the plugin's log as it goes. The behaviour lives in the
 * stand-ins; each command here only hands its input on to them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using Steamworks;
using Steamworks.Data;
using UnityEngine;
using UnityEngine.EventSystems;

namespace BigIslands.Example
{
    /// <summary>
    /// Exits with code 2 and a usage line when no game folder is given. Otherwise it runs the host
    /// over the script file or standard input and returns 0.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.WriteLine("usage: example <game folder> [script]");
                return 2;
            }
            // The second argument, if present, names the script; without it commands come from the
            // console. Either reader is disposed once Run returns.
            using (var input = args.Length > 1 ? File.OpenText(args[1]) : Console.In)
                new Host(args[0]).Run(input);
            return 0;
        }
    }

    /// <summary>One start of the game with the plugin, driven by commands.</summary>
    public sealed class Host
    {
        private readonly string _folder;
        /// <summary>
        /// Plugin names from "with" lines. Load reads them only once, so they count only if they
        /// come before any other command.
        /// </summary>
        private readonly List<string> _others = new List<string>();
        private bool _loaded;
        /// <summary>
        /// Set only by Enter. The member, lobbydata and data commands rely on a lobby or join
        /// command having run first.
        /// </summary>
        private Lobby _lobby;

        public Host(string folder) { _folder = folder; }

        public void Run(TextReader input)
        {
            string line;
            while ((line = input.ReadLine()) != null)
            {
                line = line.Trim();
                // Blank lines and lines starting with # are skipped without being echoed.
                if (line.Length == 0 || line.StartsWith("#")) continue;
                Console.WriteLine("> " + line);
                // A failing command prints "error: " and its message, and the script carries on
                // with the next line.
                try { Command(line); }
                catch (Exception e) { Console.WriteLine("error: " + e.Message); }
            }
            // Loading here as well means input with no commands, or only "with" lines, still loads
            // the plugin and runs its first frame.
            Load();
        }

        /// <summary>
        /// Lists every plugin as the loader's chainloader does, adds the plugin's component (its
        /// Awake) and runs the first frame, in which its Start sees every plugin loaded.
        /// </summary>
        private void Load()
        {
            // Later calls return at once, so the plugin is loaded once per host however many
            // commands run.
            if (_loaded) return;
            _loaded = true;
            // A host started again in the same process leaves no earlier patches or objects behind.
            new Harmony(Plugin.PluginGuid).UnpatchAll(Plugin.PluginGuid);
            Frames.Reset();
            // The plugin's constructor places its config file at ConfigPath/GUID.cfg, so the path
            // must be set before AddComponent below. For example, folder "Muck" gives
            // Muck/BepInEx/config.
            Paths.ConfigPath = Path.Combine(_folder, "BepInEx", "config");
            Chainloader.PluginInfos.Clear();
            foreach (var name in _others)
            {
                // Each named plugin is keyed by its bare name with GUID "other." + name. A name
                // given twice keeps one entry.
                Chainloader.PluginInfos[name] = new PluginInfo { Metadata = new BepInPlugin("other." + name, name, "1.0.0") };
                // The save command later searches the loaded assemblies for this one; without
                // "with MuckSaveGame" that search finds nothing.
                if (name == "MuckSaveGame") Assembly.Load("MuckSaveGame");
            }
            SteamClient.Start("Me");
            var plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();
            Chainloader.PluginInfos[Plugin.PluginGuid] = plugin.Info;
            Frames.Step();
        }

        /// <summary>
        /// Runs frames; by default the one that takes a command's input and the next, which draws
        /// its result for `screen`.
        /// </summary>
        private void Frame(int count = 2)
        {
            for (int i = 0; i < count; i++)
            {
                Frames.Step();
                // Printed after every frame, so input that no control used shows up next to the
                // command that sent it.
                foreach (var unused in GUI.Unused) Console.WriteLine("nothing on screen took: " + unused);
            }
        }

        private void Command(string line)
        {
            // Run never passes a blank line, so words[0] always exists. rest keeps inner spaces:
            // "click Start game" gives rest "Start game".
            var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            string rest = line.Substring(words[0].Length).Trim();
            // Handled before Load, since Load reads _others only on its first call.
            if (words[0] == "with") { _others.Add(rest); return; }
            Load();
            switch (words[0])
            {
                case "lobby":
                    Enter(Lobby.Open(Friend.Named(SteamClient.Name)));
                    break;
                case "join":
                    var lobby = Lobby.Open(Friend.Named(rest));
                    lobby.Join(Friend.Named(SteamClient.Name));
                    Enter(lobby);
                    break;
                case "member":
                    var who = Friend.Named(words[1]);
                    _lobby.Join(who);
                    // "member Bob a=1 b=2" adds Bob to the lobby and sets his member data a to 1
                    // and b to 2.
                    foreach (var pair in words.Skip(2).Select(Pair)) _lobby.SetMemberDataOf(who, pair.Key, pair.Value);
                    Frame();
                    break;
                case "lobbydata":
                    // rest is taken whole, so the value may contain spaces.
                    var data = Pair(rest);
                    _lobby.SetData(data.Key, data.Value);
                    Frame();
                    break;
                case "data":
                    foreach (var pair in _lobby.Data) Console.WriteLine("lobby " + pair.Key + " = " + pair.Value);
                    foreach (var member in _lobby.Members)
                        foreach (var pair in _lobby.MemberDataOf(member))
                            Console.WriteLine(member.Name + " (" + member.Id.Value + ") " + pair.Key + " = " + pair.Value);
                    break;
                case "seed":
                    LobbySettings.Instance.seed.text = rest;
                    // The field is set and selected before the frames run, so the plugin sees the
                    // seed already typed.
                    EventSystem.current.SetSelectedGameObject(LobbySettings.Instance.seed.gameObject);
                    Frame();
                    break;
                case "save":
                    var manager = AppDomain.CurrentDomain.GetAssemblies().Where(a => a.GetName().Name == "MuckSaveGame")
                                           .SelectMany(a => a.GetTypes()).First(t => t.Name == "LoadManager");
                    // null as the target sets the static field.
                    manager.GetField("selectedSavePath").SetValue(null, rest);
                    Frame();
                    break;
                case "key":
                    // The key name is matched ignoring case, so "key f1" presses KeyCode.F1. An
                    // unknown name throws.
                    Input.Press((KeyCode)Enum.Parse(typeof(KeyCode), rest, true));
                    Frame();
                    break;
                case "click":
                    GUI.Click(rest);
                    Frame();
                    break;
                case "slide":
                    // The label is everything before the last space and the value is the last
                    // word. "slide Island size 2.5" gives "Island size" and 2.5. A single word has
                    // no space, so Substring throws.
                    GUI.Slide(rest.Substring(0, rest.LastIndexOf(' ')), Number(words[words.Length - 1]));
                    Frame();
                    break;
                case "switch":
                    GUI.Switch(rest);
                    Frame();
                    break;
                case "wait":
                    // Seconds are turned into whole frames, rounding up. If StepSeconds were 0.02,
                    // "wait 0.05" would run ceil(2.5) = 3 frames. Zero or a negative time runs
                    // none.
                    Frame((int)Math.Ceiling(Number(rest) / Frames.StepSeconds));
                    break;
                case "screen":
                    // Runs no frame and only prints what the last frame drew.
                    foreach (var drawn in GUI.LastFrame) Console.WriteLine(drawn);
                    break;
                case "start":
                    SteamLobby.Instance.StartGame();
                    Frame();
                    break;
                case "packet":
                    var packet = ServerSend.BuildStartPacket();
                    // "packet 5 7" appends 5 and 7 after the start packet's own fields. This hands
                    // the packet straight to the client handler, without going through StartGame
                    // or the sending step.
                    foreach (var word in words.Skip(1)) packet.Write(int.Parse(word, CultureInfo.InvariantCulture));
                    ClientHandle.StartGame(packet);
                    Frame();
                    break;
                case "world":
                    Console.WriteLine(GameScene.Describe());
                    break;
                case "move":
                    GameScene.MovePlayer(Number(words[1]), Number(words[2]));
                    Frame();
                    break;
                case "mob":
                    GameScene.SpawnMob(new Vector3(Number(words[1]), Number(words[2]), Number(words[3])));
                    Frame();
                    break;
                default:
                    // An unknown word is only reported and does not throw.
                    Console.WriteLine("unknown command: " + words[0]);
                    break;
            }
        }

        /// <summary>
        /// Records the lobby for the member, lobbydata and data commands before entering it and
        /// running frames.
        /// </summary>
        private void Enter(Lobby lobby)
        {
            _lobby = lobby;
            SteamManager.EnterLobby(lobby);
            Frame();
        }

        private static KeyValuePair<string, string> Pair(string text)
        {
            int eq = text.IndexOf('=');
            // The split is at the first '=', so "k=a=b" gives key "k" and value "a=b". Text
            // without '=' makes Substring throw.
            return new KeyValuePair<string, string>(text.Substring(0, eq), text.Substring(eq + 1));
        }

        /// <summary>
        /// Invariant culture means "2.5" parses with a dot whatever the machine's locale.
        /// </summary>
        private static float Number(string text) { return float.Parse(text, CultureInfo.InvariantCulture); }
    }
}
