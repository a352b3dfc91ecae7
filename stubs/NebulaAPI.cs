// Stand-in for NebulaAPI (the multiplayer mod's API): the packet processor base and attribute, the
// session interfaces and NebulaModAPI's registry and events. RegisterPackets finds the processors.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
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
