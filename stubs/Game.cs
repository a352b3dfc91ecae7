// Stand-in for the game's own classes (GameMain, GameData, PlanetData, PlanetFactory, storage,
// stations, veins, the player, the item table and the UI windows the plug-in touches): they hold
// the data the plug-in reads and writes; the host builds the world from them.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

public enum EVeinType : byte { None, Iron, Copper, Silicium, Titanium, Stone, Coal, Oil, Fireice, Diamond, Fractal, Crysrub, Grat, Bamboo, Mag, Max }
public enum EPlanetType { None, Vocano, Ocean, Desert, Ice, Gas }
public enum EMovementState { Walk, Drift, Fly, Sail }
public enum ELogisticStorage { None, Supply, Demand }

public static class GameMain
{
    public static GameData data;
    public static double gameTime;
    public static Player mainPlayer;
    public static bool sandboxToolsEnabled;
    public static GPUInstancingManager gpuiManager;
    public static PlanetData localPlanet => data?.localPlanet;
    public static GalaxyData galaxy => data?.galaxy;
}
public class GameData
{
    public GameDesc gameDesc = new GameDesc();
    public GalaxyData galaxy = new GalaxyData();
    public PlanetFactory[] factories = new PlanetFactory[8];
    public int factoryCount;
    public StarData localStar;
    public PlanetData localPlanet;
}
public class GameDesc
{
    public bool isInfiniteResource, isSandboxMode;
    public float resourceMultiplier = 1f;
    public string clusterString = "";
}
public static class DSPGame { public static GameDesc GameDesc; }
public class GalaxyData
{
    public readonly List<PlanetData> planets = new List<PlanetData>();
    public PlanetData PlanetById(int id) => planets.FirstOrDefault(p => p.id == id);
}
public class StarData { public int id; }
public class PlanetRawData { public VeinData[] veinPool = new VeinData[64]; public int veinCursor = 1; }
public class PlanetAuxData { }
public class PlanetPhysics
{
    int _next = 1;
    /// <summary>
    /// The stub only counts out ids and removing does nothing, so no collider is kept. The game's
    /// physics stores each collider so it can be hit.
    /// </summary>
    public int AddColliderData(ColliderData c) => _next++;
    public void RemoveColliderData(int id) { }
}
public class PlanetData
{
    public int id, theme;
    public EPlanetType type;
    public string displayName;
    public float realRadius = 200f;
    public double rotationPeriod = 3600, rotationPhase;
    public Quaternion runtimeRotation = Quaternion.identity;
    public VectorLF3 uPosition;
    public StarData star;
    public PlanetFactory factory;
    public bool factoryLoaded;
    public GameObject gameObject;
    public PlanetPhysics physics;
    public PlanetAuxData aux;
    public PlanetRawData data = new PlanetRawData();
    public VeinGroup[] veinGroups = new VeinGroup[0];
    /// <summary>Totals the raw vein pool by type into veinGroups (one entry per type).</summary>
    public void SummarizeVeinGroups()
    {
        var g = new VeinGroup[(int)EVeinType.Max];
        for (int i = 1; i < data.veinCursor; i++)
            if (data.veinPool[i].id == i) { g[(int)data.veinPool[i].type].type = data.veinPool[i].type; g[(int)data.veinPool[i].type].count++; g[(int)data.veinPool[i].type].amount += data.veinPool[i].amount; }
        veinGroups = g;
    }
}
public enum EObjectType { Entity, Vein }
public struct ColliderData
{
    public int objId;
    public ColliderData BindToObject(int objId, int prevId, EObjectType type, Vector3 pos, Quaternion rot) => new ColliderData { objId = objId };
}
public class PrefabDesc
{
    public ColliderData[] colliders = new ColliderData[0];
    public bool isStation, isStellarStation, isCollectStation, isVeinCollector;
    public int stationMaxItemKinds = 5, stationMaxDroneCount = 100, stationMaxShipCount = 10;
}
public class VeinProto { public PrefabDesc prefabDesc = new PrefabDesc(); }
public static class Maths
{
    public static Quaternion SphericalRotation(Vector3 pos, float angle) => Quaternion.FromToRotation(Vector3.up, pos.normalized) * Quaternion.AngleAxis(angle, Vector3.up);
}
public class GPUInstancingManager
{
    public PlanetFactory activeFactory;
    int _next = 1;
    /// <summary>
    /// The stub only counts out ids and removing does nothing, so nothing is drawn. The game's
    /// manager keeps and renders each model instance.
    /// </summary>
    public int AddModel(int modelIndex, int objId, Vector3 pos, Quaternion rot, bool setBuffer = true) => _next++;
    public void RemoveModel(int modelIndex, int modelId, bool setBuffer = true) { }
}
public struct VeinData
{
    public static float oilSpeedMultiplier = 4E-05f;
    public int id, amount, modelId, colliderId, hashAddress, combatStatId, productId;
    public EVeinType type;
    public short groupIndex, modelIndex;
    public Vector3 pos;
    public int minerCount, minerId0, minerId1, minerId2, minerId3;
    public int minerBaseModelId, minerCircleModelId0, minerCircleModelId1, minerCircleModelId2, minerCircleModelId3;
    public void SetNull() => this = default;
}
public struct VeinGroup { public EVeinType type; public int count; public long amount; public Vector3 pos; }
public struct AnimData { public float time; }
public struct EntityData
{
    public int id, modelId, colliderId, stationId, storageId;
    public short protoId, modelIndex;
    public Vector3 pos;
    public Quaternion rot;
    public float alt, tilt;
    public uint stateFlags;
}
public struct PrebuildData { public int id; public short protoId; public Vector3 pos; }
public struct SignData { public uint signType; }
public struct PowerConsumerComponent { public int networkId; }
public class PowerSystem { public PowerConsumerComponent[] consumerPool = new PowerConsumerComponent[8]; }
public struct MinerComponent { public int id; }
public class FactorySystem { public MinerComponent[] minerPool = new MinerComponent[8]; public int minerCursor = 1; }
public class PlanetTransport
{
    public StationComponent[] stationPool = new StationComponent[16];
    public int stationCursor = 1;
    /// <summary>
    /// The stub sets only itemId and max and ignores local, remote and player. In the game, the
    /// call also sets the slot's local and remote logistic modes.
    /// </summary>
    public void SetStationStorage(int stationId, int index, int itemId, int max, ELogisticStorage local, ELogisticStorage remote, Player player)
    {
        var st = stationPool[stationId];
        st.storage[index].itemId = itemId; st.storage[index].max = max;
    }
}
public class FactoryStorage { public StorageComponent[] storagePool = new StorageComponent[16]; public int storageCursor = 1; }
public class PlanetATField { public int generatorCount; public double globeDefenceCoveryRatio, globeFillRatio; }
public class PlanetFactory
{
    public PlanetData planet;
    public VeinData[] veinPool = new VeinData[64];
    public AnimData[] veinAnimPool = new AnimData[64];
    public int veinCursor = 1;
    public VeinGroup[] veinGroups = new VeinGroup[1];
    public EntityData[] entityPool = new EntityData[64];
    public SignData[] entitySignPool = new SignData[64];
    public int entityCursor = 1;
    public PrebuildData[] prebuildPool = new PrebuildData[8];
    public int prebuildCursor = 1;
    readonly Dictionary<int, string> _extra = new Dictionary<int, string>();
    public PlanetTransport transport = new PlanetTransport();
    public FactoryStorage factoryStorage = new FactoryStorage();
    public FactorySystem factorySystem = new FactorySystem();
    public PowerSystem powerSystem = new PowerSystem();
    public PlanetATField planetATField = new PlanetATField();

    readonly SortedSet<int> _freeVeinIds = new SortedSet<int>();
    /// <summary>Takes the lowest id freed by RemoveVeinWithComponents before growing the cursor.</summary>
    public int AddVeinData(VeinData v)
    {
        if (_freeVeinIds.Count > 0) { v.id = _freeVeinIds.Min; _freeVeinIds.Remove(v.id); veinPool[v.id] = v; return v.id; }
        if (veinCursor >= veinPool.Length) { Array.Resize(ref veinPool, veinPool.Length * 2); Array.Resize(ref veinAnimPool, veinPool.Length); }
        v.id = veinCursor++; veinPool[v.id] = v; return v.id;
    }
    public void RemoveVeinWithComponents(int id) { veinPool[id].SetNull(); _freeVeinIds.Add(id); }
    public void InitVeinGroups(int count) => veinGroups = new VeinGroup[count + 1];
    /// <summary>Each vein group's type and amount are the sums of its veins.</summary>
    public void RecalculateAllVeinGroups()
    {
        for (int g = 0; g < veinGroups.Length; g++) { veinGroups[g].amount = 0; veinGroups[g].count = 0; }
        for (int i = 1; i < veinCursor; i++)
        {
            if (veinPool[i].id != i || veinPool[i].groupIndex <= 0 || veinPool[i].groupIndex >= veinGroups.Length) continue;
            ref var g = ref veinGroups[veinPool[i].groupIndex];
            g.type = veinPool[i].type; g.count++; g.amount += veinPool[i].amount; g.pos = veinPool[i].pos;
        }
    }
    public void RefreshVeinMiningDisplay(int veinId, int minerId, int type) { }
    /// <summary>Adds the entity; a logistics station's item proto also gives it a StationComponent.</summary>
    public int AddEntityDataWithComponents(EntityData e, int prebuildId)
    {
        if (entityCursor >= entityPool.Length) { Array.Resize(ref entityPool, entityPool.Length * 2); Array.Resize(ref entitySignPool, entityPool.Length); }
        e.id = entityCursor++;
        var proto = LDB.items.Select(e.protoId);
        if (proto != null && proto.prefabDesc.isStation)
        {
            var st = new StationComponent { id = transport.stationCursor++, entityId = e.id, isStellar = proto.prefabDesc.isStellarStation, storage = new StationStore[5], energyMax = 12000000000 };
            transport.stationPool[st.id] = st; e.stationId = st.id;
        }
        entityPool[e.id] = e;
        CreateEntityDisplayComponents(e.id);
        return e.id;
    }
    /// <summary>Gives the entity its model instance (patched by the plug-in for hub stations).</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void CreateEntityDisplayComponents(int entityId) => entityPool[entityId].modelId = entityId;
    public void RemovePrebuildWithComponents(int id) => prebuildPool[id] = default;
    public string ReadExtraInfoOnEntity(int id) => _extra.TryGetValue(id, out var s) ? s : "";
    public void WriteExtraInfoOnEntity(int id, string s) => _extra[id] = s;
}
public struct StationStore { public int itemId, count, max; }
public class DroneData { }
public class ShipData { }
public class StationComponent
{
    public int id, entityId, gid, pcId, idleDroneCount, idleShipCount, workDroneCount, workShipCount;
    public bool isStellar, isCollector, isVeinCollector;
    public long energy, energyMax;
    public Vector3 droneDock;
    public StationStore[] storage = new StationStore[5];
    public DroneData[] workDroneDatas = new DroneData[0];
    public ShipData[] workShipDatas = new ShipData[0];
    /// <summary>Takes up to count of itemId from the slots; count becomes what was taken.</summary>
    public void TakeItem(ref int itemId, ref int count, out int inc)
    {
        inc = 0; int want = count; count = 0;
        for (int i = 0; i < storage.Length && count < want; i++)
            if (storage[i].itemId == itemId) { int t = Math.Min(want - count, storage[i].count); storage[i].count -= t; count += t; }
    }
}
public struct GRID { public int itemId, count, stackSize; }
public class StorageComponent
{
    public int id, size;
    public GRID[] grids;
    public StorageComponent(int size) { this.size = size; grids = new GRID[size]; }
    public void NotifyStorageChange() { }
    /// <summary>Puts items into matching or empty grids; returns how many went in.</summary>
    public int AddItem(int itemId, int count)
    {
        int left = count;
        for (int pass = 0; pass < 2; pass++)
            for (int i = 0; i < size && left > 0; i++)
                if (pass == 0 ? grids[i].itemId == itemId : grids[i].itemId == 0)
                {
                    // Every grid gets a stack size of 1000000 here, so one grid holds almost any
                    // count. The game caps a grid at the item's own stack size.
                    grids[i].itemId = itemId; grids[i].stackSize = 1000000;
                    int t = Math.Min(left, grids[i].stackSize - grids[i].count); grids[i].count += t; left -= t;
                }
        return count - left;
    }
}
public struct VectorLF3
{
    public double x, y, z;
    public VectorLF3(double x, double y, double z) { this.x = x; this.y = y; this.z = z; }
    public static VectorLF3 operator +(VectorLF3 a, VectorLF3 b) => new VectorLF3(a.x + b.x, a.y + b.y, a.z + b.z);
    public static explicit operator VectorLF3(Vector3 v) => new VectorLF3(v.x, v.y, v.z);
}
public class Rigidbody { public Vector3 velocity; }
public class PlayerController { public Vector3 velocity; public Rigidbody rigid = new Rigidbody(); }
public class Player
{
    public Vector3 position;
    public VectorLF3 uPosition;
    public EMovementState movementState;
    public PlayerController controller = new PlayerController();
    public StorageComponent package = new StorageComponent(40);
}
public class ThemeProto { public int[] VeinSpot = new int[14], RareVeins = new int[0]; public float[] VeinCount = new float[14], VeinOpacity = new float[14], RareSettings = new float[0]; }
public class ProtoSet<T> where T : class
{
    public T[] dataArray = new T[0];
    readonly Dictionary<int, T> _byId = new Dictionary<int, T>();
    public void Add(int id, T p) { _byId[id] = p; dataArray = _byId.Values.ToArray(); }
    public T Select(int id) => _byId.TryGetValue(id, out var p) ? p : null;
}
public class ItemProto { public int ID; public string name; public Sprite iconSprite; public bool IsEntity; public PrefabDesc prefabDesc = new PrefabDesc(); }
public static class LDB
{
    public static ProtoSet<ItemProto> items = new ProtoSet<ItemProto>();
    public static ProtoSet<ThemeProto> themes = new ProtoSet<ThemeProto>();
}
/// <summary>Lays out veins from the planet's theme: VeinSpot[type-1] groups of VeinCount-scaled veins.</summary>
public class PlanetAlgorithm
{
    readonly PlanetData _p;
    public PlanetAlgorithm(PlanetData p) { _p = p; }
    public void GenerateVeins()
    {
        var theme = LDB.themes.Select(_p.theme);
        // Mixing the clock into the seed gives a different layout on each call. The game's vein
        // generation follows the galaxy seed instead, so it repeats.
        var rnd = new System.Random(_p.id * 7919 + Environment.TickCount);
        var raw = _p.data; raw.veinPool = new VeinData[64]; raw.veinCursor = 1;
        short group = 0;
        for (int t = 0; t < 14; t++)
            for (int s = 0; s < theme.VeinSpot[t]; s++)
            {
                group++;
                var c = UnityEngine.Random.onUnitSphere * _p.realRadius;
                int n = 2 + (int)(theme.VeinCount[t] * 6);
                for (int k = 0; k < n; k++)
                {
                    if (raw.veinCursor >= raw.veinPool.Length) Array.Resize(ref raw.veinPool, raw.veinPool.Length * 2);
                    int id = raw.veinCursor++;
                    raw.veinPool[id] = new VeinData { id = id, type = (EVeinType)(t + 1), groupIndex = group, pos = c + new Vector3(k, 0, k), amount = (int)(rnd.Next(20000, 80000) * theme.VeinOpacity[t]) };
                }
            }
    }
}
public static class PlanetModelingManager
{
    public static int[] veinProducts = { 0, 1001, 1002, 1003, 1004, 1005, 1006, 1007, 1011, 1012, 1013, 1014, 1015, 1016, 1117 };
    public static VeinProto[] veinProtos = Enumerable.Range(0, 15).Select(_ => new VeinProto()).ToArray();
    public static PlanetAlgorithm Algorithm(PlanetData p) => new PlanetAlgorithm(p);
}
/// <summary>The game's logic tick; the host calls LogicFrame once a frame.</summary>
public class GameLogic
{
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void LogicFrame() { GameMain.gameTime += 1.0 / 60.0; }
}
public static class VFInput
{
    public static bool escape, delayedEscape;
    /// <summary>The host sets escape for one frame; UseEscape consumes it.</summary>
    public static void UseEscape() { escape = delayedEscape = false; }
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static void OnUpdate() { }
}
public static class UIMessageBox { public static int activeCount; }
public class UIButton : MonoBehaviour { public event Action<int> onClick; public void Click() => onClick?.Invoke(0); }
public class UIRoot : MonoBehaviour
{
    public static UIRoot instance;
    public UIGame uiGame;
    public Canvas overlayCanvas, overlayCanvasTop;
}
public class UIGame : MonoBehaviour
{
    public UIStationWindow stationWindow;
    public UIPlanetDetail planetDetail;
    public UIExchangerWindow exchangerWindow;
    public void OpenStationWindow() => stationWindow._Open();
    public void ShutStationWindow() => stationWindow._Close();
}
/// <summary>The game's window base: _Open/_Close set active, _OnOpen/_OnUpdate/_OnClose are its hooks.</summary>
public class ManualBehaviour : MonoBehaviour
{
    public bool inited = true, active;
    public void _Open() { active = true; gameObject.SetActive(true); _OnOpen(); }
    public void _Close() { if (!active) return; active = false; gameObject.SetActive(false); _OnClose(); }
    public void _Update() { if (active) _OnUpdate(); }
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public virtual void _OnOpen() { }
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public virtual void _OnUpdate() { }
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public virtual void _OnClose() { }
}
public class UIExchangerWindow : ManualBehaviour { public Text titleText; public Image[] progressImages; }
public class UIPlanetDetail : ManualBehaviour
{
    public PlanetData planet;
    public RectTransform rectTrans => transform as RectTransform;
    public GameObject baseInfoGroupGo;
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public override void _OnOpen() { }
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public override void _OnUpdate() { }
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public override void _OnClose() { }
}
/// <summary>The logistics station window: OnStationIdChange writes the title, _OnUpdate the power rows.</summary>
public class UIStationWindow : ManualBehaviour
{
    public int stationId;
    public PlanetFactory factory;
    public Text titleText, stateText, powerText;
    public Image powerIcon, energyBar;
    public Color powerNormalColor = Color.white, powerOffColor = new Color(1, 0.3f, 0.3f), powerNormalIconColor = Color.white,
        powerOffIconColor = new Color(1, 0.3f, 0.3f), idleColor = Color.white, chargeColor = new Color(0.3f, 0.8f, 1f), energyBarColor0 = new Color(0.3f, 0.8f, 1f);
    public override void _OnOpen() { factory = GameMain.localPlanet?.factory; OnStationIdChange(); }
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void OnStationIdChange()
    {
        var st = factory?.transport.stationPool[stationId];
        titleText.text = st == null ? "" : (factory.ReadExtraInfoOnEntity(st.entityId) is string n && n.Length > 0 ? n : (st.isStellar ? "星际物流运输站" : "行星内物流运输站")) + " #" + stationId;
    }
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public override void _OnUpdate()
    {
        var st = factory?.transport.stationPool[stationId];
        if (st == null) return;
        bool on = st.energy > 0;
        powerText.text = on ? "60MW" : "POWER OFF"; powerText.color = on ? powerNormalColor : powerOffColor;
        stateText.text = on ? "正常运转" : "电力不足"; stateText.color = on ? idleColor : powerOffColor;
    }
}
