/*
 * Stand-in for the game's lobby screen and game start. SteamManager.EnterLobby builds the lobby
 * screen (menu, seed field on an overlay canvas, event system) and the network objects. The
 * owner's SteamLobby.StartGame has ServerSend build one start packet (the seed) and send it to
 * every lobby member in turn, the local client first; the local client's copy reaches
 * ClientHandle.StartGame, and NetworkController loads the game scene on the next frame.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Steamworks;
using Steamworks.Data;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;

/// <summary>The menu; lobbyUi is the lobby screen's root.</summary>
public class MenuUI : MonoBehaviour
{
    public GameObject lobbyUi;
}

/// <summary>The lobby's settings panel, holding the seed field.</summary>
public class LobbySettings : MonoBehaviour
{
    public static LobbySettings Instance;
    public TMP_InputField seed;

    private void Awake() { Instance = this; }
}

public class SteamManager : MonoBehaviour
{
    public static SteamManager Instance;
    public Lobby currentLobby;

    private void Awake() { Instance = this; }

    /// <summary>
    /// Stand-in only: builds the lobby screen if there is none yet, then makes the lobby current.
    /// The seed field is 300 by 40 pixels centred at (1700, 700), y up.
    /// </summary>
    public static void EnterLobby(Lobby lobby)
    {
        if (Instance == null)
        {
            new GameObject("SteamManager", typeof(SteamManager), typeof(SteamLobby), typeof(NetworkController));
            new GameObject("EventSystem", typeof(EventSystem));
            var menu = new GameObject("MenuUI", typeof(MenuUI)).GetComponent<MenuUI>();
            menu.lobbyUi = new GameObject("LobbyUI");
            menu.lobbyUi.transform.SetParent(menu.transform);
            var canvas = new GameObject("Canvas", typeof(Canvas), typeof(LobbySettings));
            canvas.GetComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.transform.SetParent(menu.lobbyUi.transform);
            var field = new GameObject("Seed", typeof(RectTransform), typeof(TMP_InputField));
            field.transform.SetParent(canvas.transform);
            var rect = (RectTransform)field.transform;
            rect.position = new Vector3(1700f, 700f, 0f);
            rect.sizeDelta = new Vector2(300f, 40f);
            canvas.GetComponent<LobbySettings>().seed = field.GetComponent<TMP_InputField>();
        }
        Instance.currentLobby = lobby;
    }
}

public class SteamLobby : MonoBehaviour
{
    public static SteamLobby Instance;

    private void Awake() { Instance = this; }

    /// <summary>The start button; only the lobby's owner starts the game.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartGame()
    {
        if (LocalClient.OwnsLobby()) ServerSend.StartGame();
    }
}

public static class ServerSend
{
    /// <summary>Stand-in only: a copy of each packet sent since the last start, by client id.</summary>
    public static readonly List<Packet> Sent = new List<Packet>();

    /// <summary>Sends one start packet to each lobby member (client ids 0 to n - 1, the local one first).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void StartGame()
    {
        Sent.Clear();
        var packet = BuildStartPacket();
        var lobby = SteamManager.Instance.currentLobby;
        int clients = lobby.Id.Value != 0UL ? lobby.Members.Count() : 1;
        for (int i = 0; i < clients; i++) SendTCPData(i, packet);
    }

    /// <summary>Stand-in only: the game's own start fields, the seed typed in the lobby or else a random one.</summary>
    public static Packet BuildStartPacket()
    {
        var field = LobbySettings.Instance != null ? LobbySettings.Instance.seed : null;
        int seed;
        if (field == null || !int.TryParse(field.text, out seed)) seed = UnityEngine.Random.Range(0, int.MaxValue);
        var packet = new Packet();
        packet.Write(seed);
        return packet;
    }

    /// <summary>Each client gets its own copy; the local client's (id 0) goes straight to its handler.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void SendTCPData(int toClient, Packet packet)
    {
        Sent.Add(new Packet(packet.ToArray()));
        if (toClient == 0) ClientHandle.StartGame(new Packet(packet.ToArray()));
    }
}

/// <summary>Bytes with a read position; ints are four bytes each.</summary>
public class Packet
{
    private readonly List<byte> _bytes = new List<byte>();
    private int _read;

    public Packet() { }
    public Packet(byte[] data) { _bytes.AddRange(data); }

    public void Write(int value) { _bytes.AddRange(BitConverter.GetBytes(value)); }

    public int ReadInt()
    {
        if (UnreadLength() < 4) throw new InvalidOperationException("no int left to read in the packet");
        int value = BitConverter.ToInt32(_bytes.ToArray(), _read);
        _read += 4;
        return value;
    }

    public int UnreadLength() { return _bytes.Count - _read; }
    public byte[] ToArray() { return _bytes.ToArray(); }

    /// <summary>Every int in the packet, read or not, separated by spaces.</summary>
    public override string ToString()
    {
        var bytes = ToArray();
        return string.Join(" ", Enumerable.Range(0, bytes.Length / 4).Select(i => BitConverter.ToInt32(bytes, i * 4)));
    }
}

public static class ClientHandle
{
    /// <summary>The start packet: reads the seed and has the game scene loaded on the next frame.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void StartGame(Packet packet)
    {
        int seed = packet.ReadInt();
        var net = NetworkController.Instance;
        if (net.loading) return;
        GameManager.seed = seed;
        LocalClient.serverOwner = LocalClient.OwnsLobby();
        net.loading = true;
        net.startFrame = Time.frameCount;
    }
}

public class NetworkController : MonoBehaviour
{
    public static NetworkController Instance;
    /// <summary>True from the start packet until the game scene is loaded.</summary>
    public bool loading;
    internal int startFrame;

    private void Awake() { Instance = this; }

    private void Update()
    {
        if (!loading || Time.frameCount <= startFrame) return;
        var menu = FindObjectOfType<MenuUI>();
        if (menu != null) Destroy(menu.gameObject);
        GameScene.Load();
        loading = false;
    }
}

public static class LocalClient
{
    public static bool serverOwner;

    internal static bool OwnsLobby()
    {
        var lobby = SteamManager.Instance != null ? SteamManager.Instance.currentLobby : default(Lobby);
        return lobby.Id.Value != 0UL && lobby.Owner.Id.Value == SteamClient.SteamId.Value;
    }
}
