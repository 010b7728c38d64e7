/*
 * Stand-in for the Steam client library (a stand-in, not the library): the local user, players
 * named by the host (each with its own Steam id), and lobbies kept in memory by lobby id, each
 * with an owner, members, lobby data and every member's data.
 */
using System.Collections.Generic;
using System.Linq;

namespace Steamworks
{
    public struct SteamId
    {
        public ulong Value;

        public override string ToString() { return Value.ToString(); }
    }

    public struct Friend
    {
        private static readonly Dictionary<string, Friend> ByName = new Dictionary<string, Friend>();

        public SteamId Id;

        public string Name { get; private set; }

        /// <summary>The same player for the same name; new names get ids from 76561198000000001 on.</summary>
        public static Friend Named(string name)
        {
            if (!ByName.TryGetValue(name, out Friend f))
            {
                f = new Friend { Id = new SteamId { Value = 76561198000000001UL + (ulong)ByName.Count }, Name = name };
                ByName[name] = f;
            }
            return f;
        }
    }

    public static class SteamClient
    {
        private static Friend _me;

        public static bool IsValid { get; private set; }
        public static SteamId SteamId { get { return _me.Id; } }
        public static string Name { get { return _me.Name; } }

        /// <summary>Signs the local user in as the player of that name.</summary>
        public static void Start(string name)
        {
            _me = Friend.Named(name);
            IsValid = true;
        }
    }
}

namespace Steamworks.Data
{
    /// <summary>A handle on a lobby kept in memory; default(Lobby) has id 0 and no lobby.</summary>
    public struct Lobby
    {
        private class Store
        {
            public Friend Owner;
            public readonly List<Friend> Members = new List<Friend>();
            public readonly Dictionary<string, string> Data = new Dictionary<string, string>();
            public readonly Dictionary<ulong, Dictionary<string, string>> MemberData = new Dictionary<ulong, Dictionary<string, string>>();
        }

        private static readonly Dictionary<ulong, Store> Lobbies = new Dictionary<ulong, Store>();

        public SteamId Id;

        private Store It { get { return Lobbies[Id.Value]; } }

        public Friend Owner { get { return It.Owner; } }
        public IEnumerable<Friend> Members { get { return It.Members.ToArray(); } }
        public IEnumerable<KeyValuePair<string, string>> Data { get { return It.Data.ToArray(); } }

        /// <summary>A new lobby with that owner as its only member; ids count up from 1.</summary>
        public static Lobby Open(Friend owner)
        {
            var lobby = new Lobby { Id = new SteamId { Value = (ulong)Lobbies.Count + 1 } };
            Lobbies[lobby.Id.Value] = new Store { Owner = owner };
            lobby.Join(owner);
            return lobby;
        }

        public void Join(Friend who)
        {
            if (!It.Members.Any(m => m.Id.Value == who.Id.Value)) It.Members.Add(who);
        }

        public string GetData(string key)
        {
            return It.Data.TryGetValue(key, out string v) ? v : "";
        }

        public bool SetData(string key, string value)
        {
            It.Data[key] = value;
            return true;
        }

        public IEnumerable<KeyValuePair<string, string>> MemberDataOf(Friend who)
        {
            return It.MemberData.TryGetValue(who.Id.Value, out var d) ? d.ToArray() : new KeyValuePair<string, string>[0];
        }

        public string GetMemberData(Friend member, string key)
        {
            return MemberDataOf(member).FirstOrDefault(p => p.Key == key).Value ?? "";
        }

        /// <summary>Writes the local user's own member data.</summary>
        public void SetMemberData(string key, string value) { Set(SteamClient.SteamId.Value, key, value); }

        public void SetMemberDataOf(Friend who, string key, string value) { Set(who.Id.Value, key, value); }

        private void Set(ulong id, string key, string value)
        {
            if (!It.MemberData.TryGetValue(id, out var d)) It.MemberData[id] = d = new Dictionary<string, string>();
            d[key] = value;
        }
    }
}
