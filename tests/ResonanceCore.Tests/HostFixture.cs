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

    protected static string[] Log() { lock (ManualLogSource.Lines) return ManualLogSource.Lines.ToArray(); }

    public void Dispose()
    {
        if (World.Plugin != null) UnityEngine.Object.Destroy(World.Plugin.gameObject);
        World.Plugin = null;
        try { Directory.Delete(ConfigDir, true); } catch { }
    }
}
