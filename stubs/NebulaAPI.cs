// Stand-in for NebulaAPI (the multiplayer mod's API): the packet processor base and attribute, the
// session interfaces and NebulaModAPI's registry and events. RegisterPackets finds the processors.
// LocalSession stands in for the multiplayer mod's own networking: one TCP link per player on this
// machine, packets sent as their public properties in JSON, received ones handed to the registered
// processors on the frame loop (Pump).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using NebulaAPI.Interfaces;
using NebulaAPI.GameState;
using NebulaAPI.Networking;

namespace NebulaAPI
{
    public static class NebulaModAPI
    {
        /// <summary>Processors by packet type, filled by RegisterPackets.</summary>
        internal static readonly Dictionary<Type, object> Processors = new Dictionary<Type, object>();
        public static bool IsMultiplayerActive => MultiplayerSession != null;
        public static IMultiplayerSession MultiplayerSession { get; internal set; }
        public static event Action OnMultiplayerGameStarted;
        public static event Action OnMultiplayerGameEnded;
        public static event Action<int> OnPlanetLoadRequest;
        public static event Action<int> OnPlanetLoadFinished;
        public static event Action<IPlayerData> OnPlayerJoinedGame;

        internal static void GameStarted() => OnMultiplayerGameStarted?.Invoke();
        internal static void GameEnded() => OnMultiplayerGameEnded?.Invoke();
        /// <summary>
        /// The request and finish events fire back to back for the same planet with nothing loaded
        /// in between, whereas in the multiplayer mod OnPlanetLoadRequest fires when a planet load
        /// is asked for and OnPlanetLoadFinished only once that load has completed, so handlers
        /// here never see a planet in a half-loaded state.
        /// </summary>
        internal static void PlanetLoaded(int planetId) { OnPlanetLoadRequest?.Invoke(planetId); OnPlanetLoadFinished?.Invoke(planetId); }
        internal static void PlayerJoined(IPlayerData player) => OnPlayerJoinedGame?.Invoke(player);

        public static void RegisterPackets(Assembly asm)
        {
            foreach (var t in asm.GetTypes())
            {
                if (t.GetCustomAttribute<Packets.RegisterPacketProcessorAttribute>() == null) continue;
                for (var b = t.BaseType; b != null; b = b.BaseType)
                    if (b.IsGenericType && b.GetGenericTypeDefinition() == typeof(Packets.BasePacketProcessor<>))
                        Processors[b.GetGenericArguments()[0]] = Activator.CreateInstance(t);
            }
        }
    }

    public sealed class LocalSession : IMultiplayerSession, INetworkProvider, ILocalPlayer
    {
        sealed class Peer : INebulaConnection, IPlayerData
        {
            public TcpClient Tcp; public BinaryReader In; public BinaryWriter Out; public string Username { get; set; }
            public void SendPacket<T>(T packet) where T : class, new()
            {
                lock (this) { Out.Write(packet.GetType().FullName); Out.Write(JsonSerializer.Serialize(packet, packet.GetType())); Out.Flush(); }
            }
        }

        public static LocalSession Current => NebulaModAPI.MultiplayerSession as LocalSession;
        readonly List<Peer> _peers = new List<Peer>();
        readonly ConcurrentQueue<Action> _inbox = new ConcurrentQueue<Action>();
        TcpListener _listener;

        public bool IsServer { get; private set; }
        public bool IsHost => IsServer;
        public INetworkProvider Network => this;
        public ILocalPlayer LocalPlayer => this;

        /// <summary>Listens on the port; a joining player is let in when mod.CheckVersion accepts its version.</summary>
        public static LocalSession Host(int port, IMultiplayerMod mod)
        {
            var s = new LocalSession { IsServer = true, _listener = new TcpListener(IPAddress.Loopback, port) };
            s._listener.Start();
            new Thread(() => s.Accept(mod)) { IsBackground = true }.Start();
            NebulaModAPI.MultiplayerSession = s;
            NebulaModAPI.GameStarted();
            return s;
        }

        /// <summary>Joins the session on this machine's port; returns the host's refusal, or null once joined.</summary>
        public static string Join(int port, string username, IMultiplayerMod mod)
        {
            var peer = Open(new TcpClient("localhost", port));
            peer.Out.Write(username); peer.Out.Write(mod.Version); peer.Out.Flush();
            if (!peer.In.ReadBoolean()) { string why = peer.In.ReadString(); peer.Tcp.Close(); return why; }
            var s = new LocalSession();
            s.Listen(peer);
            NebulaModAPI.MultiplayerSession = s;
            NebulaModAPI.GameStarted();
            if (GameMain.localPlanet != null) NebulaModAPI.PlanetLoaded(GameMain.localPlanet.id);
            return null;
        }

        static Peer Open(TcpClient tcp) => new Peer { Tcp = tcp, In = new BinaryReader(tcp.GetStream()), Out = new BinaryWriter(tcp.GetStream()) };

        void Accept(IMultiplayerMod mod)
        {
            try
            {
                while (true)
                {
                    var peer = Open(_listener.AcceptTcpClient());
                    peer.Username = peer.In.ReadString();
                    string version = peer.In.ReadString();
                    bool ok = mod.CheckVersion(mod.Version, version);
                    peer.Out.Write(ok);
                    if (!ok) { peer.Out.Write("版本不符：房主 " + mod.Version + "，客机 " + version); peer.Tcp.Close(); continue; }
                    peer.Out.Flush();
                    Listen(peer);
                    _inbox.Enqueue(() => NebulaModAPI.PlayerJoined(peer));
                }
            }
            catch (Exception) { }   // the listener was stopped
        }

        void Listen(Peer peer)
        {
            lock (_peers) _peers.Add(peer);
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        string name = peer.In.ReadString(), json = peer.In.ReadString();
                        var type = NebulaModAPI.Processors.Keys.First(t => t.FullName == name);
                        object packet = JsonSerializer.Deserialize(json, type);
                        _inbox.Enqueue(() => Dispatch(type, packet, peer));
                    }
                }
                catch (Exception) { lock (_peers) _peers.Remove(peer); }
            }) { IsBackground = true }.Start();
        }

        static void Dispatch(Type type, object packet, Peer from)
        {
            object proc = NebulaModAPI.Processors[type];
            proc.GetType().GetMethod("ProcessPacket", new[] { type, typeof(INebulaConnection) }).Invoke(proc, new[] { packet, from });
        }

        /// <summary>Sends to every other player in the session.</summary>
        public void SendPacket<T>(T packet) where T : class, new()
        {
            Peer[] peers; lock (_peers) peers = _peers.ToArray();
            foreach (var p in peers) p.SendPacket(packet);
        }

        /// <summary>Handles what has arrived, on the caller's (the frame loop's) thread.</summary>
        public void Pump() { while (_inbox.TryDequeue(out var a)) a(); }

        public void Close()
        {
            _listener?.Stop();
            lock (_peers) foreach (var p in _peers) p.Tcp.Close();
            NebulaModAPI.MultiplayerSession = null;
            NebulaModAPI.GameEnded();
        }
    }
}

namespace NebulaAPI.Packets
{
    [AttributeUsage(AttributeTargets.Class)]
    public class RegisterPacketProcessorAttribute : Attribute { }

    public abstract class BasePacketProcessor<T>
    {
        public abstract void ProcessPacket(T packet, INebulaConnection conn);
    }
}

namespace NebulaAPI.Networking
{
    public interface INebulaConnection { void SendPacket<T>(T packet) where T : class, new(); }
    public interface INetworkProvider { void SendPacket<T>(T packet) where T : class, new(); }
}

namespace NebulaAPI.GameState
{
    public interface IPlayerData { string Username { get; } }
    public interface ILocalPlayer { bool IsHost { get; } }
    public interface IMultiplayerSession
    {
        INetworkProvider Network { get; }
        ILocalPlayer LocalPlayer { get; }
        bool IsServer { get; }
    }
}

namespace NebulaAPI.Interfaces
{
    public interface IMultiplayerMod { string Version { get; } bool CheckVersion(string hostVersion, string clientVersion); }
    public interface IMultiplayerModWithSettings : IMultiplayerMod { }
}
