/*
 * Connects the mod's core state to Nebula multiplayer: the host turns core state
 * (CoreLogic.ExportSync) and per-planet vein amounts into byte-array packets, and clients apply
 * them on arrival. Client actions, rolls and applies become request packets. The host runs them
 * through CoreLogic, replies only to the sender and then broadcasts fresh state. Three static
 * fields are shared: _syncT is the host's countdown for Tick, _lastVeinAmounts holds the host's
 * baseline for vein deltas, and _pendingVein is the client's cache that is replayed when a planet
 * finishes loading. Init must run before any event or packet can reach these handlers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Logging;
using NebulaAPI;
using NebulaAPI.Packets;

namespace ResonanceCore
{
    /// <summary>
    /// DSP Nebula 联机接口：
    /// - 房主握有唯一权威：时空场储量、自动补料状态都在房主机
    /// - 客机加入时/行星加载时向房主发同步请求
    /// - 初次握手对所有已开发行星发矿脉储量；运行中按 1Hz 节流广播储量与状态
    /// - 客机的操作/抽取/落地请求由房主处理并回传结果，落地成功后再广播一次状态+储量
    /// 单机时 IsMultiplayer=false，整套消息机制静默不生效，行为与原单机一致。
    /// </summary>
    public static class Mp
    {
        // ---------------- 状态 ----------------
        public static bool IsMultiplayer
        {
            // Any exception while querying Nebula counts as single-player, so every caller falls
            // back to the local code path.
            get { try { return NebulaModAPI.IsMultiplayerActive && NebulaModAPI.MultiplayerSession != null; } catch { return false; } }
        }
        public static bool IsHost
        {
            get
            {
                // Single-player counts as host, so code that checks IsHost runs its authoritative
                // logic unchanged when no session exists.
                if (!IsMultiplayer) return true;
                try
                {
                    var s = NebulaModAPI.MultiplayerSession;
                    // Uses the local player's flag when that object exists, otherwise the
                    // session's server flag; an exception also yields true.
                    return s.LocalPlayer != null ? s.LocalPlayer.IsHost : s.IsServer;
                }
                catch { return true; }
            }
        }
        /// <summary>
        /// True only in an active session where this machine is not the host.
        /// </summary>
        public static bool IsClient => IsMultiplayer && !IsHost;

        /// <summary>
        /// Operation codes carried in MpActionPacket.Kind and dispatched by MpActionProcessor; both
        /// machines must agree on the numbers, and any other value gets a failure reply.
        /// </summary>
        internal const int ActFeed = 0, ActFillAll = 1, ActToggleAuto = 2, ActIgnite = 3, ActStop = 4, ActSetTier = 5;

        // ---------------- 包类型（字段固定带 get/set，保证反射/序列化稳定） ----------------
        public class MpStatePacket { public byte[] Data { get; set; } public MpStatePacket() { } public MpStatePacket(byte[] data) { Data = data; } }
        /// <summary>
        /// Data uses the SerializeVein layout: planet id, pair count, then id/amount pairs.
        /// </summary>
        public class MpVeinPacket { public byte[] Data { get; set; } public MpVeinPacket() { } public MpVeinPacket(byte[] data) { Data = data; } }
        /// <summary>
        /// Arg is read only for ActSetTier, where it is the requested tier; the other kinds ignore
        /// it.
        /// </summary>
        public class MpActionPacket { public int PlanetId { get; set; } public int Kind { get; set; } public int Arg { get; set; } public MpActionPacket() { } public MpActionPacket(int planetId, int kind, int arg) { PlanetId = planetId; Kind = kind; Arg = arg; } }
        /// <summary>
        /// Kind echoes the request; Message is never null when built by the host, because null
        /// becomes "".
        /// </summary>
        public class MpResultPacket { public int PlanetId { get; set; } public int Kind { get; set; } public bool Ok { get; set; } public string Message { get; set; } public MpResultPacket() { } public MpResultPacket(int planetId, int kind, bool ok, string msg) { PlanetId = planetId; Kind = kind; Ok = ok; Message = msg; } }
        public class MpRollRequest { public int PlanetId { get; set; } public MpRollRequest() { } public MpRollRequest(int planetId) { PlanetId = planetId; } }
        /// <summary>
        /// Data holds WriteRoll bytes only when Ok is true, otherwise null.
        /// </summary>
        public class MpRollResultPacket { public int PlanetId { get; set; } public bool Ok { get; set; } public string Message { get; set; } public byte[] Data { get; set; } public MpRollResultPacket() { } public MpRollResultPacket(int planetId, bool ok, string msg, byte[] data) { PlanetId = planetId; Ok = ok; Message = msg; Data = data; } }
        /// <summary>
        /// Data is the WriteRoll encoding of the roll the client wants applied on the host.
        /// </summary>
        public class MpApplyRequest { public int PlanetId { get; set; } public byte[] Data { get; set; } public MpApplyRequest() { } public MpApplyRequest(int planetId, byte[] data) { PlanetId = planetId; Data = data; } }
        public class MpApplyResultPacket { public int PlanetId { get; set; } public bool Ok { get; set; } public string Message { get; set; } public byte[] Data { get; set; } public MpApplyResultPacket() { } public MpApplyResultPacket(int planetId, bool ok, string msg, byte[] data) { PlanetId = planetId; Ok = ok; Message = msg; Data = data; } }
        /// <summary>
        /// PlanetId -1 asks for state plus vein amounts of every planet in CoreLogic.All; a
        /// non-negative id asks for just that planet.
        /// </summary>
        public class MpSyncRequest { public int PlanetId { get; set; } public MpSyncRequest() { PlanetId = -1; } public MpSyncRequest(int planetId) { PlanetId = planetId; } }
        /// <summary>
        /// Sent when a client starts loading a planet; the host answers with state and that
        /// planet's full vein amounts.
        /// </summary>
        public class MpPlanetSyncRequest { public int PlanetId { get; set; } public MpPlanetSyncRequest() { } public MpPlanetSyncRequest(int planetId) { PlanetId = planetId; } }

        // ---------------- 初始化 ----------------
        public static void Init()
        {
            // Registers the packet types and [RegisterPacketProcessor] classes found in this
            // assembly, so they must stay in it. The handlers are added with +=, so a second Init
            // call would subscribe them twice.
            NebulaModAPI.RegisterPackets(System.Reflection.Assembly.GetExecutingAssembly());
            NebulaModAPI.OnMultiplayerGameStarted += OnGameStarted;
            NebulaModAPI.OnMultiplayerGameEnded += OnGameEnded;
            NebulaModAPI.OnPlanetLoadRequest += OnPlanetLoadRequest;
            NebulaModAPI.OnPlanetLoadFinished += OnPlanetLoadFinished;
            NebulaModAPI.OnPlayerJoinedGame += OnPlayerJoinedGame;
            Plugin.Log.LogInfo("[联机] Nebula 接口已注册（房主权威同步；单机时自动休眠）");
        }

        // ---------------- 生命周期钩子 ----------------
        private static float _syncT;

        /// <summary>
        /// Host side: the amounts array last sent for each planet, in the same index order
        /// BuildVeinAmounts returns, used as the delta baseline.
        /// </summary>
        private static readonly Dictionary<int, int[]> _lastVeinAmounts = new Dictionary<int, int[]>();
        /// <summary>
        /// Client side: the newest raw vein packet per planet, applied on arrival and again after
        /// the planet finishes loading; cleared only when a game starts or ends.
        /// </summary>
        private static readonly Dictionary<int, byte[]> _pendingVein = new Dictionary<int, byte[]>();

        /// <summary>房主侧状态变更通知：立刻补一帧广播。</summary>
        public static void HostDirty() { _syncT = 0f; }

        /// <summary>
        /// Resets all sync caches for both roles. A failing ResetMultiplier is ignored so the rest
        /// of the setup still runs.
        /// </summary>
        private static void OnGameStarted()
        {
            // With no baseline left, the next host vein broadcast sends every planet in full.
            _syncT = 0f; _lastVeinAmounts.Clear(); _pendingVein.Clear();
            try { CoreLogic.ResetMultiplier(); } catch { }
            if (IsClient)
            {
                _syncT = 0.2f;
                // -1 asks the host for state plus veins of all planets in one go.
                SendSyncRequest(-1);
                Plugin.Log.LogInfo("[联机] 客机已进入多人游戏，向房主请求同步时空场状态");
                return;
            }
            if (IsMultiplayer)
            {
                // The host sends a full snapshot at once, and full:true also rebuilds each
                // planet's delta baseline.
                HostBroadcastStateNow();
                HostBroadcastVeinAmountsAll(full: true);
                Plugin.Log.LogInfo("[联机] 房主已开始多人游戏，时空场由房主计算并广播");
            }
        }

        private static void OnGameEnded()
        {
            _syncT = 0f; _lastVeinAmounts.Clear(); _pendingVein.Clear();
        }

        /// <summary>
        /// Client only: asks the host for this planet's state and veins as soon as the load is
        /// requested.
        /// </summary>
        private static void OnPlanetLoadRequest(int planetId)
        {
            if (!IsClient) return;
            try
            {
                if (NebulaModAPI.MultiplayerSession.Network != null)
                    NebulaModAPI.MultiplayerSession.Network.SendPacket(new MpPlanetSyncRequest(planetId));
            }
            catch (Exception e) { Plugin.Log.LogWarning($"[联机] 请求行星 {planetId} 同步失败: {e.Message}"); }
        }

        /// <summary>
        /// Replays the cached packet once the planet is loaded, because amounts applied while it
        /// was still loading may not have taken effect.
        /// </summary>
        private static void OnPlanetLoadFinished(int planetId)
        {
            if (!IsClient) return;
            byte[] data;
            if (!_pendingVein.TryGetValue(planetId, out data)) return;
            ApplyVeinPacket(planetId, data);
        }

        /// <summary>
        /// A join triggers a broadcast to the session rather than a reply to the new player;
        /// full:true resends every planet.
        /// </summary>
        private static void OnPlayerJoinedGame(NebulaAPI.GameState.IPlayerData player)
        {
            if (!IsHost) return;
            HostBroadcastStateNow();
            HostBroadcastVeinAmountsAll(full: true);
            Plugin.Log.LogInfo($"[联机] 玩家 {(player != null ? player.Username : "?")} 加入，已广播时空场状态");
        }

        /// <summary>
        /// Nothing is sent when the session has no network yet; send errors are only logged.
        /// </summary>
        private static void SendSyncRequest(int planetId = -1)
        {
            try
            {
                if (NebulaModAPI.MultiplayerSession.Network == null) return;
                NebulaModAPI.MultiplayerSession.Network.SendPacket(new MpSyncRequest(planetId));
            }
            catch (Exception e) { Plugin.Log.LogWarning($"[联机] 发送同步请求失败: {e.Message}"); }
        }

        /// <summary>每帧调用：房主侧节流广播。</summary>
        public static void Tick(float dt)
        {
            // In single-player this is a no-op; clients only receive here and never broadcast.
            if (!IsMultiplayer) return;
            if (IsHost)
            {
                // Example: HostDirty sets 0, so the next frame with dt 0.016 gives -0.016, which
                // fires a broadcast and rearms the timer to 1 s (about 60 frames at 60 fps).
                _syncT -= dt;
                if (_syncT <= 0f)
                {
                    _syncT = 1f;
                    HostBroadcastStateNow();
                    // The periodic pass sends only amounts that changed since the last baseline.
                    HostBroadcastVeinAmountsAll(full: false);
                }
            }
        }

        /// <summary>
        /// Also called right after the host handles each request, so clients see the result without
        /// waiting for the next tick.
        /// </summary>
        internal static void HostBroadcastStateNow()
        {
            if (!IsMultiplayer || !IsHost) return;
            try
            {
                byte[] data;
                using (var ms = new MemoryStream())
                using (var bw = new BinaryWriter(ms))
                {
                    // Flush before ToArray so all buffered bytes are in the stream.
                    CoreLogic.ExportSync(bw); bw.Flush();
                    data = ms.ToArray();
                }
                // Goes through the session network, not a single connection, unlike SendStateTo.
                NebulaModAPI.MultiplayerSession.Network.SendPacket(new MpStatePacket(data));
            }
            catch (Exception e) { Plugin.Log.LogWarning($"[联机] 广播状态失败: {e.Message}"); }
        }

        /// <summary>
        /// Same encoding as HostBroadcastStateNow, but sent only to the given connection in reply
        /// to a sync request.
        /// </summary>
        private static void SendStateTo(NebulaAPI.Networking.INebulaConnection conn)
        {
            if (conn == null) return;
            try
            {
                byte[] data;
                using (var ms = new MemoryStream())
                using (var bw = new BinaryWriter(ms))
                {
                    CoreLogic.ExportSync(bw); bw.Flush();
                    data = ms.ToArray();
                }
                conn.SendPacket(new MpStatePacket(data));
            }
            catch (Exception e) { Plugin.Log.LogWarning($"[联机] 发送状态失败: {e.Message}"); }
        }

        /// <summary>
        /// Layout is Int32 planetId, Int32 count, then count pairs of Int32 id and Int32 amount.
        /// Example: 2 veins give 4+4+2×8 = 24 bytes. amounts must be at least as long as ids.
        /// </summary>
        private static byte[] SerializeVein(int planetId, int[] ids, int[] amounts)
        {
            using (var ms = new MemoryStream())
            using (var bw = new BinaryWriter(ms))
            {
                bw.Write(planetId);
                bw.Write(ids.Length);
                for (int i = 0; i < ids.Length; i++) { bw.Write(ids[i]); bw.Write(amounts[i]); }
                bw.Flush();
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Full snapshot that leaves the host baseline untouched; returns null when the planet has
        /// no veins, so nothing is sent.
        /// </summary>
        private static byte[] BuildVeinFullPacket(int planetId)
        {
            int[] ids, amounts;
            CoreLogic.BuildVeinAmounts(planetId, out ids, out amounts);
            if (ids.Length == 0) return null;
            return SerializeVein(planetId, ids, amounts);
        }

        /// <summary>
        /// Builds a delta against _lastVeinAmounts. Example: baseline [500,300,200] and current
        /// [500,250,200] send only index 1, and anyChange becomes true. Entries are matched by
        /// position, not by id.
        /// </summary>
        private static byte[] BuildVeinPacket(int planetId, bool full, out bool anyChange)
        {
            anyChange = false;
            int[] ids, amounts;
            CoreLogic.BuildVeinAmounts(planetId, out ids, out amounts);
            var outIds = new List<int>();
            var outAmounts = new List<int>();
            int[] last;
            bool hasLast = _lastVeinAmounts.TryGetValue(planetId, out last);
            for (int i = 0; i < ids.Length; i++)
            {
                // With full, no baseline, or a changed vein count, every entry is sent, because
                // positions can no longer be compared.
                if (full || !hasLast || last == null || last.Length != amounts.Length)
                {
                    outIds.Add(ids[i]);
                    outAmounts.Add(amounts[i]);
                    continue;
                }
                if (last[i] != amounts[i])
                {
                    outIds.Add(ids[i]);
                    outAmounts.Add(amounts[i]);
                }
            }
            // The baseline is a copy and is replaced even when nothing is sent, so the next delta
            // compares against this pass.
            _lastVeinAmounts[planetId] = (int[])amounts.Clone();

            // Also returns null with anyChange false for a planet with zero veins, even when full
            // is set.
            if (outIds.Count == 0) return null;
            anyChange = true;
            return SerializeVein(planetId, outIds.ToArray(), outAmounts.ToArray());
        }

        /// <summary>
        /// Planet ids are copied first so that CoreLogic.All is not being enumerated while packets
        /// are built and sent.
        /// </summary>
        private static void HostBroadcastVeinAmountsAll(bool full)
        {
            if (!IsMultiplayer || !IsHost) return;
            try
            {
                var list = new List<int>();
                foreach (var c in CoreLogic.All) list.Add(c.PlanetId);
                foreach (var pid in list)
                {
                    bool changed;
                    byte[] data = BuildVeinPacket(pid, full, out changed);
                    // The try wraps the whole loop, so an exception on one planet skips the
                    // remaining planets until the next pass.
                    if (!changed || data == null) continue;
                    NebulaModAPI.MultiplayerSession.Network.SendPacket(new MpVeinPacket(data));
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning($"[联机] 广播矿脉储量失败: {e.Message}"); }
        }

        /// <summary>
        /// Used after a successful apply to push one planet's amounts; full:true also resets that
        /// planet's baseline.
        /// </summary>
        private static void HostBroadcastVeinAmountsPlanet(int planetId, bool full)
        {
            if (!IsMultiplayer || !IsHost) return;
            try
            {
                bool changed;
                byte[] data = BuildVeinPacket(planetId, full, out changed);
                if (!changed || data == null) return;
                NebulaModAPI.MultiplayerSession.Network.SendPacket(new MpVeinPacket(data));
            }
            catch (Exception e) { Plugin.Log.LogWarning($"[联机] 广播行星矿脉储量失败: {e.Message}"); }
        }

        /// <summary>
        /// Always sends a full snapshot through BuildVeinFullPacket, which leaves the broadcast
        /// baseline untouched.
        /// </summary>
        private static void SendVeinTo(NebulaAPI.Networking.INebulaConnection conn, int planetId, bool full)
        {
            if (conn == null) return;
            try
            {
                byte[] data = BuildVeinFullPacket(planetId);
                if (data != null) conn.SendPacket(new MpVeinPacket(data));
            }
            catch (Exception e) { Plugin.Log.LogWarning($"[联机] 发送矿脉储量失败: {e.Message}"); }
        }

        // ---------------- 客机 → 房主请求 ----------------
        internal static void RequestAction(int planetId, int kind, int arg)
        {
            try
            {
                // For the host and in single-player this method sends nothing.
                if (!IsMultiplayer) return;
                // 房主自己不发“请求”包
                if (IsHost) return;
                NebulaModAPI.MultiplayerSession.Network.SendPacket(new MpActionPacket(planetId, kind, arg));
            }
            catch (Exception e) { Plugin.Log.LogWarning($"[联机] 发送操作请求失败: {e.Message}"); }
        }

        /// <summary>
        /// The host answers with MpRollResultPacket, which is handed to
        /// RerollWindow.OnMpRollResult.
        /// </summary>
        internal static void RequestRoll(int planetId)
        {
            try
            {
                if (!IsClient) return; // 仅客机转交房主
                NebulaModAPI.MultiplayerSession.Network.SendPacket(new MpRollRequest(planetId));
            }
            catch (Exception e) { Plugin.Log.LogWarning($"[联机] 发送抽取请求失败: {e.Message}"); }
        }

        /// <summary>
        /// The roll is encoded with WriteRoll and decoded on the host by ReadRoll.
        /// </summary>
        internal static void RequestApply(int planetId, RollResult roll)
        {
            try
            {
                if (!IsClient) return; // 仅客机转交房主
                NebulaModAPI.MultiplayerSession.Network.SendPacket(new MpApplyRequest(planetId, WriteRoll(roll)));
            }
            catch (Exception e) { Plugin.Log.LogWarning($"[联机] 发送落地请求失败: {e.Message}"); }
        }

        /// <summary>
        /// Layout: Tier, Quality, Stars, Pity, slot count, then per slot the type, Clusters, Veins
        /// and Amount, and finally ExtraVeins and ExtraAmount. A null roll gives an empty array,
        /// which ReadRoll turns back into null.
        /// </summary>
        internal static byte[] WriteRoll(RollResult r)
        {
            if (r == null) return new byte[0];
            using (var ms = new MemoryStream())
            using (var bw = new BinaryWriter(ms))
            {
                bw.Write(r.Tier); bw.Write(r.Quality); bw.Write(r.Stars); bw.Write(r.Pity);
                bw.Write(r.Slots.Count);
                for (int i = 0; i < r.Slots.Count; i++)
                {
                    VeinSlot s = r.Slots[i];
                    // The type is cut to a byte and written as Int32, so only its low 8 bits
                    // travel. Rarity is not written; the reader derives it again.
                    bw.Write((int)(byte)s.Type); bw.Write(s.Clusters); bw.Write(s.Veins); bw.Write(s.Amount);
                }
                bw.Write(r.ExtraVeins); bw.Write(r.ExtraAmount);
                bw.Flush();
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Must read fields in exactly the order WriteRoll writes them; any mismatch shifts every
        /// later field.
        /// </summary>
        internal static RollResult ReadRoll(byte[] data)
        {
            if (data == null || data.Length == 0) return null;
            using (var ms = new MemoryStream(data))
            using (var br = new BinaryReader(ms))
            {
                var r = new RollResult();
                r.Tier = br.ReadInt32(); r.Quality = br.ReadSingle(); r.Stars = br.ReadInt32(); r.Pity = br.ReadBoolean();
                int n = br.ReadInt32();
                for (int i = 0; i < n; i++)
                {
                    // Reverses the byte-then-int encoding; Rarity comes from VeinReroll.RarityOf
                    // instead of the stream.
                    var t = (EVeinType)(byte)br.ReadInt32();
                    // Object-initializer assignments run in written order, so Clusters, Veins and
                    // Amount are read in the order they were written.
                    var s = new VeinSlot { Type = t, Rarity = VeinReroll.RarityOf(t), Clusters = br.ReadInt32(), Veins = br.ReadInt32(), Amount = br.ReadInt64() };
                    r.Slots.Add(s);
                }
                r.ExtraVeins = br.ReadInt32(); r.ExtraAmount = br.ReadInt64();
                return r;
            }
        }

        /// <summary>
        /// Parses the SerializeVein layout fully before applying anything, so a truncated packet
        /// throws and changes nothing.
        /// </summary>
        private static void ApplyVeinPacket(int planetId, byte[] data)
        {
            if (data == null) return;
            try
            {
                int gotPlanet, count;
                int[] ids, amounts;
                using (var ms = new MemoryStream(data))
                using (var br = new BinaryReader(ms))
                {
                    gotPlanet = br.ReadInt32();
                    count = br.ReadInt32();
                    // Counts outside 0..8192 drop the packet silently, which bounds the arrays
                    // allocated next.
                    if (count < 0 || count > 8192) return;
                    ids = new int[count]; amounts = new int[count];
                    for (int i = 0; i < count; i++) { ids[i] = br.ReadInt32(); amounts[i] = br.ReadInt32(); }
                }
                // A packet whose embedded planet id differs from the requested one is ignored.
                if (gotPlanet != planetId) return;
                CoreLogic.ApplyVeinAmounts(gotPlanet, ids, amounts);
            }
            catch (Exception e) { Plugin.Log.LogWarning($"[联机] 应用矿脉储量失败: {e.Message}"); }
        }

        // ---------------- 包处理 ----------------
        [RegisterPacketProcessor]
        public class MpStateProcessor : BasePacketProcessor<MpStatePacket>
        {
            /// <summary>
            /// State flows only from host to clients; a decode failure logs the full exception and
            /// leaves local state as it was.
            /// </summary>
            public override void ProcessPacket(MpStatePacket packet, NebulaAPI.Networking.INebulaConnection conn)
            {
                if (Mp.IsHost) return; // 状态只应从房主单向下发；房主忽略
                if (packet == null || packet.Data == null) return;
                try
                {
                    using (var ms = new MemoryStream(packet.Data))
                    using (var br = new BinaryReader(ms))
                        CoreLogic.ImportSync(br);
                }
                catch (Exception e) { Plugin.Log.LogWarning("[联机] 应用状态同步失败: " + e); }
            }
        }

        /// <summary>
        /// Caches the raw bytes before applying them, so the newest packet for a planet is still
        /// there when OnPlanetLoadFinished replays it.
        /// </summary>
        [RegisterPacketProcessor]
        public class MpVeinProcessor : BasePacketProcessor<MpVeinPacket>
        {
            public override void ProcessPacket(MpVeinPacket packet, NebulaAPI.Networking.INebulaConnection conn)
            {
                if (Mp.IsHost) return;
                if (packet == null || packet.Data == null) return;
                try
                {
                    int gotPlanet;
                    using (var ms = new MemoryStream(packet.Data))
                    using (var br = new BinaryReader(ms))
                    {
                        // Only the planet id is read here; ApplyVeinPacket parses the whole packet
                        // again.
                        gotPlanet = br.ReadInt32();
                    }
                    _pendingVein[gotPlanet] = packet.Data;
                    ApplyVeinPacket(gotPlanet, packet.Data);
                }
                catch (Exception e) { Plugin.Log.LogWarning("[联机] 接收矿脉储量失败: " + e.Message); }
            }
        }

        [RegisterPacketProcessor]
        public class MpActionProcessor : BasePacketProcessor<MpActionPacket>
        {
            public override void ProcessPacket(MpActionPacket p, NebulaAPI.Networking.INebulaConnection conn)
            {
                // Runs on the host and in single-player; clients drop the packet.
                if (IsClient || p == null) return; // 只有房主处理
                bool ok = true;
                string msg = null;
                try
                {
                    // The core comes from CoreLogic.Ensure before the switch, so this call happens
                    // even for an unknown Kind.
                    var core = CoreLogic.Ensure(p.PlanetId);
                    switch (p.Kind)
                    {
                        case ActFeed:
                            // Counts as success only when SweepInto returns a positive amount;
                            // zero is reported as failure with its message.
                            ok = CoreLogic.SweepInto(core, out msg) > 0L;
                            break;
                        case ActFillAll:
                            // FillAll's outcome is not checked, so ok stays true and only msg
                            // carries details.
                            CoreLogic.FillAll(core, out msg);
                            break;
                        case ActToggleAuto:
                            // A plain toggle: two quick requests from clients cancel each other.
                            core.AutoFeed = !core.AutoFeed;
                            msg = core.AutoFeed ? "自动补料已开启（房主已处理）" : "自动补料已关闭（房主已处理）";
                            break;
                        case ActIgnite:
                            ok = CoreLogic.TryIgnite(core, out msg);
                            if (ok) msg = "点火成功：" + core.Status;
                            break;
                        case ActStop:
                            CoreLogic.NormalStop(core);
                            msg = "已停机（基地保留）";
                            break;
                        case ActSetTier:
                            // p.Arg is the target tier; the factory is looked up by planet id.
                            ok = CoreLogic.TrySetTier(CoreLogic.FactoryOf(p.PlanetId), core, p.Arg, out msg);
                            if (ok) msg = "档位已切换为 " + CoreLogic.TierLabel(p.Arg);
                            break;
                        default: ok = false; msg = "未知操作"; break;
                    }
                    Plugin.Log.LogInfo($"[联机] 房主处理操作 行星 {p.PlanetId} kind={p.Kind}" + (ok ? " 成功: " : " 失败: ") + msg);
                }
                catch (Exception e) { ok = false; msg = "操作失败：" + e.Message; Plugin.Log.LogWarning("[联机] 处理操作异常: " + e); }
                // The result goes only to the requesting connection, with null msg sent as "", and
                // then state is broadcast to everyone.
                conn.SendPacket(new MpResultPacket(p.PlanetId, p.Kind, ok, msg ?? ""));
                HostBroadcastStateNow();
            }
        }

        [RegisterPacketProcessor]
        public class MpResultProcessor : BasePacketProcessor<MpResultPacket>
        {
            public override void ProcessPacket(MpResultPacket p, NebulaAPI.Networking.INebulaConnection conn)
            {
                if (Mp.IsHost || p == null) return; // 结果只应从房主单向下发
                CoreWindow.OnMpResult(p.PlanetId, p.Ok, p.Message ?? "");
            }
        }

        [RegisterPacketProcessor]
        public class MpRollRequestProcessor : BasePacketProcessor<MpRollRequest>
        {
            /// <summary>
            /// Host only: rolls on the requester's behalf; the roll bytes are attached only on
            /// success, and state is broadcast either way.
            /// </summary>
            public override void ProcessPacket(MpRollRequest p, NebulaAPI.Networking.INebulaConnection conn)
            {
                if (IsClient || p == null) return; // 只有房主处理
                RollResult res;
                string msg;
                bool ok = CoreLogic.HostRoll(p.PlanetId, out res, out msg);
                conn.SendPacket(new MpRollResultPacket(p.PlanetId, ok, msg ?? "", ok ? WriteRoll(res) : null));
                HostBroadcastStateNow();
            }
        }

        [RegisterPacketProcessor]
        public class MpRollResultProcessor : BasePacketProcessor<MpRollResultPacket>
        {
            public override void ProcessPacket(MpRollResultPacket p, NebulaAPI.Networking.INebulaConnection conn)
            {
                if (Mp.IsHost || p == null) return; // 结果只应从房主单向下发
                // Passes the still-encoded roll bytes to the window, which receives null on
                // failure.
                RerollWindow.OnMpRollResult(p.PlanetId, p.Ok, p.Message ?? "", p.Data);
            }
        }

        [RegisterPacketProcessor]
        public class MpApplyRequestProcessor : BasePacketProcessor<MpApplyRequest>
        {
            /// <summary>
            /// ReadRoll returns null for empty data, and that null goes on to HostApply.
            /// </summary>
            public override void ProcessPacket(MpApplyRequest p, NebulaAPI.Networking.INebulaConnection conn)
            {
                if (IsClient || p == null) return; // 只有房主处理
                RollResult roll = ReadRoll(p.Data);
                RollResult res;
                string msg;
                bool ok = CoreLogic.HostApply(p.PlanetId, roll, out res, out msg);
                conn.SendPacket(new MpApplyResultPacket(p.PlanetId, ok, msg ?? "", ok ? WriteRoll(res) : null));
                // Only a successful apply triggers a broadcast: state, then a full vein snapshot
                // of that planet, which also resets its baseline.
                if (ok)
                {
                    HostBroadcastStateNow();
                    HostBroadcastVeinAmountsPlanet(p.PlanetId, true);
                }
            }
        }

        [RegisterPacketProcessor]
        public class MpApplyResultProcessor : BasePacketProcessor<MpApplyResultPacket>
        {
            public override void ProcessPacket(MpApplyResultPacket p, NebulaAPI.Networking.INebulaConnection conn)
            {
                if (Mp.IsHost || p == null) return; // 结果只应从房主单向下发
                if (p.Ok)
                {
                    try
                    {
                        // After success the client refreshes that planet's detail UI before
                        // notifying the reroll window; UI errors are swallowed.
                        var pd = GameMain.galaxy != null ? GameMain.galaxy.PlanetById(p.PlanetId) : null;
                        if (pd != null) VeinReroll.RefreshPlanetDetailUI(pd);
                    }
                    catch { }
                }
                RerollWindow.OnMpApplyResult(p.PlanetId, p.Ok, p.Message ?? "", p.Data);
            }
        }

        [RegisterPacketProcessor]
        public class MpSyncRequestProcessor : BasePacketProcessor<MpSyncRequest>
        {
            public override void ProcessPacket(MpSyncRequest p, NebulaAPI.Networking.INebulaConnection conn)
            {
                // Replies only to the asker: state first, then full veins for the one planet or,
                // for a negative id, for every planet.
                if (IsClient || p == null) return; // 只有房主回应
                SendStateTo(conn);
                if (p.PlanetId >= 0)
                    SendVeinTo(conn, p.PlanetId, full: true);
                else
                {
                    var ids = new List<int>();
                    foreach (var c in CoreLogic.All) ids.Add(c.PlanetId);
                    foreach (var pid in ids) SendVeinTo(conn, pid, full: true);
                }
            }
        }

        [RegisterPacketProcessor]
        public class MpPlanetSyncRequestProcessor : BasePacketProcessor<MpPlanetSyncRequest>
        {
            public override void ProcessPacket(MpPlanetSyncRequest p, NebulaAPI.Networking.INebulaConnection conn)
            {
                // Host answer to a client's planet load: current state plus that planet's full
                // vein amounts.
                if (IsClient || p == null) return; // 只有房主回应
                SendStateTo(conn);
                SendVeinTo(conn, p.PlanetId, full: true);
            }
        }
    }
}
