// Starts the plug-in the way the host does, in a fresh config folder; tests run one at a time
// because the game world is static.
using System;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using ResonanceCore;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public abstract class HostTest : IDisposable
{
    protected readonly string ConfigDir = Path.Combine(Path.GetTempPath(), "rc-test-" + Guid.NewGuid().ToString("N"));

    protected Plugin Start(string config = null)
    {
        Directory.CreateDirectory(ConfigDir);
        if (config != null) File.WriteAllText(Path.Combine(ConfigDir, "com.lanravo.resonancecore.cfg"), config);
        C.SugarItems[0] = 6006;
        World.Build();
        lock (ManualLogSource.Lines) ManualLogSource.Lines.Clear();
        var plugin = World.StartPlugin(ConfigDir);
        plugin.IntoOtherSave();   // a new game: nothing of an earlier test's cores
        return plugin;
    }

    /// <summary>Runs host commands, one a line.</summary>
    protected static void Run(params string[] lines) { foreach (var l in lines) Program.Run(l); }

    protected static string Screen(string name) => Program.Screen().FirstOrDefault(l => l.StartsWith("[" + name + "]")) ?? "";

    /// <summary>The vein names on the reroll window's capsules, empty ones left out.</summary>
    protected static string[] ShownVeins() => Program.Screen().Where(l => l.StartsWith("[bn")).Select(l => l.Substring(l.IndexOf(']') + 2)).Where(n => n != "?").ToArray();

    protected static string[] Log() { lock (ManualLogSource.Lines) return ManualLogSource.Lines.ToArray(); }

    protected static readonly string[] Materials = { "give 6006 300000", "give 1122 5000", "give 1208 90000", "give 1125 50000", "give 5202 50000", "give 5204 50000", "give 5205 50000" };

    protected static void OpenWindow() => Run("planet 1", "frames 1", "click 矿物再生", "frames 1");

    private protected static CoreInfo Core => CoreLogic.All.Single(c => c.PlanetId == 1);

    protected static PlanetFactory Factory => GameMain.data.factories[0];

    protected static VeinData Vein(int id) => Factory.veinPool[id];

    /// <summary>The scene object of that name (ring, veil), or null.</summary>
    protected static UnityEngine.GameObject Find(string name) => UnityEngine.Scene.All().FirstOrDefault(g => g.name == name);

    protected void StartRunning()
    {
        Start();
        Run(Materials);
        OpenWindow();
        Run("click 2x", "click 投入材料", "click 开启时空场");
    }

    public void Dispose()
    {
        NebulaAPI.LocalSession.Current?.Close();
        if (World.Plugin != null) UnityEngine.Object.Destroy(World.Plugin.gameObject);
        World.Plugin = null;
        try { Directory.Delete(ConfigDir, true); } catch { }
    }
}
