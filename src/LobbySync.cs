/*
 * Keeps the mod's state in step with the current Steam lobby and carries the host's island into
 * the game start. Tick polls every half second. Refresh publishes this player's protocol and
 * terrain fingerprint, publishes or reads the host's island, and rebuilds the list of members
 * lacking the mod. The Harmony patches hold back a host start while players are missing, append
 * the chosen settings to the start packet, and hand them to WorldState.Begin on the client.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using Steamworks;
using Steamworks.Data;
using UnityEngine;

namespace BigIslands
{
    internal static class LobbySync
    {
        private const string Protocol = "1";
        private const int Magic = 1112101681;
        /// <summary>
        /// Member data holding the protocol, or "0" for a blocked install, so such a player is
        /// listed as missing like one without the mod.
        /// </summary>
        private const string VersionKey = "bi.v";
        private const string WorldKey = "bi.world";
        private const string TerrainKey = "bi.ground";
        private const int SamplesPerSide = 8;

        /// <summary>
        /// Members whose fingerprint has already been checked against ours; cleared by NewWorld.
        /// </summary>
        private static readonly HashSet<ulong> Compared = new HashSet<ulong>();
        public static readonly List<string> Missing = new List<string>();

        private static float _next;
        private static ulong _lobbyId;
        private static string _publishedWorld;
        private static string _myTerrain;
        private static bool _terrainSent;
        private static WorldSettings _starting;
        private static bool _writing;

        public static bool StartAnyway;

        public static int OtherPlayers { get; private set; }
        public static WorldSettings HostChoice { get; private set; }
        public static bool InLobby { get; private set; }
        public static bool IsOwner { get; private set; }

        private static bool TryGetLobby(out Lobby lobby)
        {
            lobby = default(Lobby);
            // Steam calls can throw before the client is ready; any failure counts as not being in
            // a lobby, as does lobby id 0.
            try
            {
                if (SteamManager.Instance == null || !SteamClient.IsValid) return false;
                lobby = SteamManager.Instance.currentLobby;
                return lobby.Id.Value != 0UL;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static void Tick()
        {
            if (Time.unscaledTime < _next) return;
            _next = Time.unscaledTime + 0.5f;
            Refresh();
        }

        private static void Refresh()
        {
            InLobby = TryGetLobby(out Lobby lobby);
            // Outside a lobby the read state is cleared and the lobby id forgotten, so rejoining
            // any lobby republishes the version.
            if (!InLobby)
            {
                _lobbyId = 0UL;
                IsOwner = false;
                HostChoice = null;
                Missing.Clear();
                OtherPlayers = 0;
                return;
            }
            try
            {
                ulong me = SteamClient.SteamId.Value;
                ulong owner = lobby.Owner.Id.Value;
                // Once per lobby: forgetting the last published world makes the host write it
                // again, and the version is announced.
                if (lobby.Id.Value != _lobbyId)
                {
                    _lobbyId = lobby.Id.Value;
                    _publishedWorld = null;
                    lobby.SetMemberData(VersionKey, Plugin.Blocked ? "0" : Protocol);
                }
                IsOwner = owner == me;
                if (IsOwner)
                {
                    HostChoice = null;
                    // Prefixed with the host's Steam id so clients can tell who wrote it; written
                    // only when the text changes, not every half second.
                    string world = me.ToString() + "|" + Plugin.ChosenWorld(out _).Encode();
                    if (world != _publishedWorld)
                    {
                        _publishedWorld = world;
                        lobby.SetData(WorldKey, world);
                    }
                }
                else
                {
                    string[] parts = (lobby.GetData(WorldKey) ?? string.Empty).Split('|');
                    // A value written under any id other than the current owner's is ignored,
                    // leaving HostChoice null.
                    HostChoice = parts.Length == 2 && parts[0] == owner.ToString() ? WorldSettings.Decode(parts[1]) : null;
                }
                if (_myTerrain != null && !_terrainSent)
                {
                    _terrainSent = true;
                    lobby.SetMemberData(TerrainKey, _myTerrain);
                }
                ReadMembers(lobby, me);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("lobby refresh failed: " + e.Message);
            }
        }

        private static void ReadMembers(Lobby lobby, ulong me)
        {
            Missing.Clear();
            OtherPlayers = 0;
            foreach (Friend member in lobby.Members)
            {
                if (member.Id.Value == me) continue;
                OtherPlayers++;
                // Only members with the matching protocol get compared, and only once we have a
                // fingerprint and have not yet matched them.
                if (lobby.GetMemberData(member, VersionKey) != Protocol)
                    Missing.Add(member.Name);
                else if (_myTerrain != null && !Compared.Contains(member.Id.Value))
                    Compare(member, lobby.GetMemberData(member, TerrainKey));
            }
        }

        public static void NewWorld()
        {
            // Drops our fingerprint and the compared set so every member is checked again for the
            // next world.
            _myTerrain = null;
            _terrainSent = false;
            Compared.Clear();
        }

        // A few ground heights across the island, so players with the same seed
        // and settings can tell whether they really got the same ground.
        public static void PublishTerrain(MapGenerator gen, float[,] map)
        {
            int side = map.GetLength(0);
            var heights = new List<string>();
            for (int y = 1; y <= SamplesPerSide; y++)
            {
                for (int x = 1; x <= SamplesPerSide; x++)
                {
                    // Samples at i * side / 9 for i = 1 to 8, skipping the border: side 241 gives
                    // indices 26, 53, 80 and on up to 214.
                    float raw = map[x * side / (SamplesPerSide + 1), y * side / (SamplesPerSide + 1)];
                    float height = gen.terrainData.heightCurve.Evaluate(raw) * gen.terrainData.heightMultiplier;
                    // Heights are world metres from the height curve and multiplier, stored in
                    // tenths and rounded, so 12.34 m becomes 123.
                    heights.Add(Mathf.RoundToInt(height * 10f).ToString(CultureInfo.InvariantCulture));
                }
            }
            _myTerrain = GameManager.GetSeed().ToString() + "/" + WorldState.Current.Encode() + "|" + string.Join(",", heights.ToArray());
            _terrainSent = false;
        }

        private static void Compare(Friend member, string theirs)
        {
            string[] mine = _myTerrain.Split('|');
            string[] other = (theirs ?? string.Empty).Split('|');
            // With a different seed or settings, or no fingerprint yet, the member is not marked
            // compared, so the next refresh tries again.
            if (other.Length != 2 || mine[0] != other[0]) return;
            Compared.Add(member.Id.Value);

            string[] a = mine[1].Split(',');
            string[] b = other[1].Split(',');
            // Unequal sample counts are a mismatch outright; unparsable entries are skipped.
            int gap = a.Length == b.Length ? 0 : int.MaxValue;
            for (int i = 0; i < a.Length && i < b.Length; i++)
                if (int.TryParse(a[i], out int x) && int.TryParse(b[i], out int y))
                    gap = Math.Max(gap, Math.Abs(x - y));

            // The limit is 5 tenths, 0.5 m: samples 123 and 129 differ by 6 and raise the warning.
            // Either way the member is now marked compared and not checked again.
            if (gap > 5)
            {
                Plugin.Log.LogError(string.Format("{0}'s ground differs from mine by up to {1:0.0} m", member.Name, gap / 10f));
                IslandWindow.Toast(member.Name + " has a different island. Use the same map mods and start again.");
                return;
            }
            Plugin.Log.LogInfo(string.Format("{0} has the same island (biggest gap {1:0.0} m)", member.Name, gap / 10f));
        }

        [HarmonyPatch(typeof(SteamLobby), "StartGame")]
        private static class HostStarts
        {
            [HarmonyPriority(Priority.First)]
            private static bool Prefix()
            {
                // Refreshed first so Missing reflects the lobby at the moment of starting;
                // StartAnyway is consumed whatever the outcome.
                LobbySync.Refresh();
                bool anyway = LobbySync.StartAnyway;
                LobbySync.StartAnyway = false;

                if (LobbySync.InLobby && !LobbySync.IsOwner)
                    return true;

                LobbySync._starting = Plugin.ChosenWorld(out _);
                // Vanilla islands need nothing from other players. Otherwise missing players stop
                // the start and open the prompt, and returning false skips the game's StartGame.
                if (LobbySync._starting.IsVanilla || LobbySync.Missing.Count == 0 || anyway)
                    return true;

                Plugin.Log.LogWarning("start held back, no Big Islands on: " + string.Join(", ", LobbySync.Missing.ToArray()));
                IslandWindow.AskAboutMissing();
                return false;
            }
        }

        // The host's island settings ride along at the end of the start packet.
        [HarmonyPatch(typeof(ServerSend), "StartGame")]
        private static class WriteStart
        {
            /// <summary>
            /// _writing is set only for the duration of ServerSend.StartGame; the Finalizer clears
            /// it even if that method throws.
            /// </summary>
            private static void Prefix() { LobbySync._writing = LobbySync._starting != null && !LobbySync._starting.IsVanilla; }
            private static void Finalizer() { LobbySync._writing = false; }
        }

        [HarmonyPatch(typeof(ServerSend), "SendTCPData", new[] { typeof(int), typeof(Packet) })]
        private static class AppendWorld
        {
            private static void Prefix(Packet __1)
            {
                // Only the first packet sent while the flag is set is extended, since the flag is
                // cleared here: first the marker, then the settings' ints.
                if (!LobbySync._writing) return;
                LobbySync._writing = false;
                __1.Write(Magic);
                foreach (int n in LobbySync._starting.ToInts()) __1.Write(n);
            }
        }

        [HarmonyPatch(typeof(ClientHandle), "StartGame")]
        private static class ReadStart
        {
            /// <summary>
            /// Records whether loading was already under way before the game's handler ran; if so,
            /// the postfix does nothing.
            /// </summary>
            private static void Prefix(out bool __state) { __state = NetworkController.Instance.loading; }

            private static void Postfix(Packet __0, bool __state)
            {
                if (__state || Plugin.Blocked) return;
                WorldSettings seen = null;
                try
                {
                    // 32 bytes covers the marker plus the seven ints read below, four bytes each;
                    // without the marker, seen stays null.
                    if (__0.UnreadLength() >= 32 && __0.ReadInt() == Magic)
                    {
                        var ints = new int[WorldSettings.IntCount];
                        for (int i = 0; i < ints.Length; i++) ints[i] = __0.ReadInt();
                        seen = WorldSettings.FromInts(ints);
                        if (seen == null)
                        {
                            Plugin.Log.LogError("the host sent island settings this version doesn't understand");
                            IslandWindow.Toast("The host has another Big Islands version. Your island may differ.");
                        }
                    }
                }
                catch (Exception e) { Plugin.Log.LogError("reading the host's island failed: " + e); }
                WorldState.Begin(seen);
            }
        }
    }
}
