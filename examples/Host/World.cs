// The host's part: a small game world (a star with two planets; planet 1 has a factory with veins,
// storage boxes, shield generators and a logistics station), the plug-in created as BepInEx does
// (AddComponent → Awake) and the game's frame loop.
using System.Linq;
using BepInEx;
using UnityEngine;
using UnityEngine.UI;
using ResonanceCore;

public static class World
{
    public static GameLogic Logic;
    public static UIGame UI;
    public static Plugin Plugin;

    public static void Build()
    {
        foreach (var g in Scene.All().Where(g => g.transform.parent == null).ToList()) Object.Destroy(g);
        // AddItem keeps a proto already in the table under that id and only adds new ones.
        AddItem(6006, "宇宙矩阵"); AddItem(1122, "反物质燃料棒"); AddItem(1208, "临界光子"); AddItem(5201, "黑雾矩阵");
        AddItem(5203, "物质重组器"); AddItem(1125, "框架材料"); AddItem(5202, "硅基神经元"); AddItem(5204, "负熵奇点"); AddItem(5205, "核心素");
        var station = AddItem(2104, "星际物流运输站");
        // Marking item 2104 as an entity and a stellar station is what makes
        // AddEntityDataWithComponents below give its entity a StationComponent with isStellar set.
        station.IsEntity = true; station.prefabDesc.isStation = station.prefabDesc.isStellarStation = true;
        LDB.themes.Add(1, new ThemeProto());

        var data = new GameData();
        // GameMain.data is set before the planets are added; GameMain.localPlanet and
        // GameMain.galaxy both read through it.
        GameMain.data = data; GameMain.gameTime = 0; GameMain.sandboxToolsEnabled = false;
        var star = new StarData { id = 1 };
        data.localStar = star;
        var p1 = new PlanetData { id = 1, theme = 1, displayName = "地球", star = star, realRadius = 200f, rotationPeriod = 3600, physics = new PlanetPhysics(), aux = new PlanetAuxData(), factoryLoaded = true, gameObject = new GameObject("planet-1") };
        var p2 = new PlanetData { id = 2, theme = 1, displayName = "冰原星", star = star, realRadius = 180f, rotationPeriod = 5400, gameObject = new GameObject("planet-2") };
        data.galaxy.planets.Add(p1); data.galaxy.planets.Add(p2);
        data.localPlanet = p1;

        var f = new PlanetFactory { planet = p1 };
        // Planet 1 and factory slot 0 point at the same PlanetFactory, and factoryCount of 1 marks
        // that single slot as in use.
        p1.factory = f; data.factories[0] = f; data.factoryCount = 1;
        GameMain.gpuiManager = new GPUInstancingManager { activeFactory = f };
        // Veins of several types, grouped by type; the last iron vein is nearly mined out.
        EVeinType[] types = { EVeinType.Iron, EVeinType.Iron, EVeinType.Copper, EVeinType.Copper, EVeinType.Stone, EVeinType.Coal, EVeinType.Titanium, EVeinType.Oil, EVeinType.Iron };
        int[] amounts = { 60000, 55000, 48000, 52000, 70000, 40000, 30000, 900000, 120 };
        for (int i = 0; i < types.Length; i++)
        {
            // groupIndex is the vein type's own number, so veins of one type share one group. The
            // position turns the up vector by i steps and scales it to the radius; for example, i
            // = 0 gives (0, 200, 0).
            var v = new VeinData { type = types[i], amount = amounts[i], groupIndex = (short)((int)types[i]), pos = Quaternion.Euler(i * 17f, i * 41f, 0f) * Vector3.up * p1.realRadius };
            // Each vein goes into the factory's pool and is copied into the planet's raw pool
            // under the same id. This keeps both pools and both cursors in step; the raw pool
            // doubles when its 64 slots run out.
            int id = f.AddVeinData(v);
            if (p1.data.veinCursor >= p1.data.veinPool.Length) System.Array.Resize(ref p1.data.veinPool, p1.data.veinPool.Length * 2);
            p1.data.veinPool[id] = f.veinPool[id]; p1.data.veinCursor = id + 1;
        }
        // InitVeinGroups(Max) makes Max + 1 groups, so every type's groupIndex fits. Both totals
        // are then rebuilt from the pools. For example, the three iron veins give 60000 + 55000 +
        // 120 = 115120 in three veins.
        f.InitVeinGroups((int)EVeinType.Max); f.RecalculateAllVeinGroups(); p1.SummarizeVeinGroups();
        // Two boxes of 30 grids take ids 1 and 2, and cursor 3 is the next free id. The host's
        // give command fills box 1.
        for (int i = 1; i <= 2; i++) f.factoryStorage.storagePool[i] = new StorageComponent(30) { id = i };
        f.factoryStorage.storageCursor = 3;
        f.planetATField.generatorCount = 4; f.planetATField.globeDefenceCoveryRatio = 1.0; f.planetATField.globeFillRatio = 1.0;
        // Proto 2104 makes this entity a station, and the stationId written into its entity record
        // is used to find the StationComponent.
        int eid = f.AddEntityDataWithComponents(new EntityData { protoId = 2104, pos = Vector3.right * p1.realRadius, rot = Quaternion.identity }, 0);
        var st = f.transport.stationPool[f.entityPool[eid].stationId];
        // Slot 0 is set to item 1122 with 0 stored and room for 5000.
        st.storage[0] = new StationStore { itemId = 1122, count = 0, max = 5000 };
        st.idleDroneCount = 20; st.idleShipCount = 2;

        // The player stands 0.5 above planet 1's surface, so Show prints a distance of 200.5 m
        // from the centre.
        GameMain.mainPlayer = new Player { position = Vector3.up * (p1.realRadius + 0.5f) };
        Logic = new GameLogic();
        BuildUI();
    }

    static ItemProto AddItem(int id, string name)
    {
        var p = LDB.items.Select(id) ?? new ItemProto { ID = id, name = name };
        // Adding under an existing id replaces that entry, so calling this again for an id leaves
        // one proto.
        LDB.items.Add(id, p);
        return p;
    }

    /// <summary>
    /// Sets up a 1920×1080 overlay canvas under the UI root, with UIGame beneath it and both
    /// windows beneath UIGame. Each window is left inactive until it is opened.
    /// </summary>
    static void BuildUI()
    {
        var root = new GameObject("UI Root").AddComponent<UIRoot>();
        UIRoot.instance = root;
        root.overlayCanvas = new GameObject("Overlay Canvas", typeof(RectTransform)).AddComponent<Canvas>();
        root.overlayCanvas.transform.SetParent(root.transform, false);
        ((RectTransform)root.overlayCanvas.transform).sizeDelta = new Vector2(1920, 1080);
        root.overlayCanvas.gameObject.AddComponent<CanvasScaler>();
        UI = new GameObject("UIGame").AddComponent<UIGame>();
        UI.transform.SetParent(root.overlayCanvas.transform, false);
        root.uiGame = UI;

        var pd = new GameObject("Planet Detail", typeof(RectTransform)).AddComponent<UIPlanetDetail>();
        pd.transform.SetParent(UI.transform, false);
        pd.baseInfoGroupGo = new GameObject("base-info");
        pd.baseInfoGroupGo.transform.SetParent(pd.transform, false);
        pd.gameObject.SetActive(false);
        UI.planetDetail = pd;

        var sw = new GameObject("Station Window", typeof(RectTransform)).AddComponent<UIStationWindow>();
        sw.transform.SetParent(UI.transform, false);
        sw.titleText = Child<Text>(sw, "title"); sw.stateText = Child<Text>(sw, "state"); sw.powerText = Child<Text>(sw, "power");
        sw.powerIcon = Child<Image>(sw, "power-icon"); sw.energyBar = Child<Image>(sw, "energy-bar");
        sw.gameObject.SetActive(false);
        UI.stationWindow = sw;
    }

    static T Child<T>(Component parent, string name) where T : Component
    {
        // SetParent with false keeps the child's local values rather than its world position.
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent.transform, false);
        return go.AddComponent<T>();
    }

    /// <summary>Creates the plug-in the way BepInEx does: config folder set, AddComponent runs Awake.</summary>
    public static Plugin StartPlugin(string configDir)
    {
        // ConfigPath must be set before AddComponent, because BaseUnityPlugin's constructor reads
        // it to place the plug-in's config file.
        Paths.ConfigPath = configDir;
        Plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        return Plugin;
    }

    /// <summary>One game frame: behaviours' Update, the logic tick, open windows and input.</summary>
    public static void Frame()
    {
        // Within a frame, the multiplayer session (when there is one) is pumped first. Then come
        // the behaviours' step of 1/60 s, the logic tick, the two windows (each does work only
        // while active), input, and last the clearing of escape. Clearing escape at the end means
        // a key esc command lasts exactly one frame.
        NebulaAPI.LocalSession.Current?.Pump();
        Scene.Frame(1f / 60f);
        Logic.LogicFrame();
        UI.planetDetail._Update();
        UI.stationWindow._Update();
        VFInput.OnUpdate();
        VFInput.escape = VFInput.delayedEscape = false;
    }
}
