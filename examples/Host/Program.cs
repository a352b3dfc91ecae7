// The host program: builds the world, starts the plug-in and runs commands, one a line, from a
// script file (first argument) or stdin. See README.md for the commands.
using System;
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The command runner: Main feeds it one trimmed line at a time, and Run acts on the shared World
/// and the plug-in it started.
/// </summary>
public static class Program
{
    public static int Main(string[] args)
    {
        // Every root object in the scene is destroyed first, so the world is built into an empty
        // scene.
        World.Build();
        // The world is built before the plug-in is added, so GameMain and the UI already hold
        // their objects when the plug-in's Awake runs.
        World.StartPlugin(Path.Combine(AppContext.BaseDirectory, "config"));
        TextReader input = args.Length > 0 ? new StreamReader(args[0]) : Console.In;
        string line;
        while ((line = input.ReadLine()) != null)
        {
            line = line.Trim();
            // Blank lines and lines starting with # are skipped without being echoed.
            if (line.Length == 0 || line.StartsWith("#")) continue;
            Console.WriteLine("> " + line);
            // Run returns false only for quit, which ends the loop. An exception from a command,
            // such as a bad number or a missing file, is printed, and the next line still runs.
            // Main returns 0 either way.
            try { if (!Run(line)) break; }
            catch (Exception e) { Console.WriteLine("error: " + e.Message); }
        }
        return 0;
    }

    public static bool Run(string line)
    {
        // Splitting into at most two parts keeps everything after the first space as one argument,
        // so "give 1122 50" yields the command give and the argument "1122 50". A line with no
        // space leaves arg empty.
        var parts = line.Split(' ', 2);
        string arg = parts.Length > 1 ? parts[1].Trim() : "";
        switch (parts[0])
        {
            case "frames": for (int i = 0, n = int.Parse(arg); i < n; i++) World.Frame(); break;
            case "planet":
                var pd = World.UI.planetDetail;
                // _Close does nothing when the window is not active. _Open then runs _OnOpen with
                // the new planet; an unknown id gives a null planet.
                pd._Close();
                pd.planet = GameMain.galaxy.PlanetById(int.Parse(arg));
                pd._Open();
                break;
            case "click": Console.WriteLine(Click(arg) ? "clicked" : "no active button matches: " + arg); break;
            // Only esc is recognised. The flag is set for the single frame run here, and
            // World.Frame clears it at that frame's end.
            case "key": if (arg == "esc") { VFInput.escape = true; World.Frame(); } break;
            case "show": Show(); break;
            case "give":
                var g = arg.Split(' ');
                // Items always go into storage box 1 of factory 0, and the printed number is how
                // many fitted.
                var box = GameMain.data.factories[0].factoryStorage.storagePool[1];
                Console.WriteLine("given " + box.AddItem(int.Parse(g[0]), int.Parse(g[1])));
                break;
            case "station":
                var sw = World.UI.stationWindow;
                // Closing, then setting the id, then opening makes _OnOpen read the new station's
                // factory and title.
                sw._Close(); sw.stationId = int.Parse(arg); World.UI.OpenStationWindow();
                break;
            case "save":
                // File.Create replaces any file already at that path.
                using (var w = new BinaryWriter(File.Create(arg))) World.Plugin.Export(w);
                Console.WriteLine("saved " + arg);
                break;
            case "load":
                using (var r = new BinaryReader(File.OpenRead(arg))) World.Plugin.Import(r);
                Console.WriteLine("loaded " + arg);
                break;
            case "mp":
                var mp = arg.Split(' ');
                // Any word other than host joins. Join's null result is printed as joined, and any
                // other result is printed as it stands. The process id keeps the player names of
                // two processes apart.
                if (mp[0] == "host") NebulaAPI.LocalSession.Host(int.Parse(mp[1]), World.Plugin);
                else Console.WriteLine(NebulaAPI.LocalSession.Join(int.Parse(mp[1]), "player-" + Environment.ProcessId, World.Plugin) ?? "joined");
                break;
            case "newgame":
                // The new-game screen's settings: words sandbox, infinite and multiplier N; none is a normal 1x save.
                var words = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                var desc = GameMain.data.gameDesc;
                desc.isSandboxMode = words.Contains("sandbox");
                desc.isInfiniteResource = words.Contains("infinite");
                // "newgame sandbox multiplier 2.5" gives sandbox on, infinite off and 2.5. When
                // multiplier is the last word, words[mult + 1] throws and Main prints the error.
                // The invariant culture makes "2.5" parse the same way on every system locale.
                int mult = Array.IndexOf(words, "multiplier");
                desc.resourceMultiplier = mult >= 0 ? float.Parse(words[mult + 1], System.Globalization.CultureInfo.InvariantCulture) : 1f;
                World.Plugin.IntoOtherSave();
                break;
            case "quit":
                // After the plug-in's object is destroyed, this counts the methods that still have
                // at least one patch owner.
                UnityEngine.Object.Destroy(World.Plugin.gameObject);
                Console.WriteLine("methods still patched: " + Harmony.GetAllPatchedMethods().Count(m => Harmony.GetPatchInfo(m).Owners.Count > 0));
                return false;
            default: Console.WriteLine("unknown command: " + parts[0]); break;
        }
        return true;
    }

    /// <summary>Presses the first active, interactable button whose caption or name contains text.</summary>
    public static bool Click(string text)
    {
        // Buttons are scanned in the order Scene.All gives, and the first interactable one whose
        // first child Text or object name contains the text, case-sensitively, is pressed.
        foreach (var b in Scene.All().Where(g => g.activeInHierarchy).SelectMany(g => g.GetComponents<Button>()))
        {
            var caption = b.GetComponentInChildren<Text>()?.text ?? "";
            if (!b.interactable || !(caption.Contains(text) || b.gameObject.name.Contains(text))) continue;
            b.onClick.Invoke();
            return true;
        }
        return false;
    }

    /// <summary>The visible texts of the open windows, each as "[name] text".</summary>
    public static System.Collections.Generic.List<string> Screen() =>
        Scene.All().Where(g => g.activeInHierarchy).SelectMany(g => g.GetComponents<Text>())
            .Where(t => t.enabled && !string.IsNullOrWhiteSpace(t.text)).Select(t => "[" + t.gameObject.name + "] " + t.text.Replace("\n", " | ")).ToList();

    /// <summary>
    /// Counts every object below t, not t itself. For example, two children, one of which has three
    /// children, give 2 + 3 = 5.
    /// </summary>
    static int Descendants(Transform t) => Enumerable.Range(0, t.childCount).Sum(i => 1 + Descendants(t.GetChild(i)));

    /// <summary>Prints the visible texts of the open windows, then the world's state.</summary>
    public static void Show()
    {
        foreach (var line in Screen()) Console.WriteLine("  " + line);
        var f = GameMain.data.factories[0];
        // Slots 1 to veinCursor - 1 are read, and a slot whose id differs from its index is
        // skipped, as a removed vein's is. With veinCursor 10, veins 1 to 9 are printed as
        // type:amount.
        var veins = string.Join(" ", Enumerable.Range(1, f.veinCursor - 1).Where(i => f.veinPool[i].id == i).Select(i => f.veinPool[i].type + ":" + f.veinPool[i].amount));
        Console.WriteLine($"  world: veins {veins}; planet 1 rotation {GameMain.galaxy.PlanetById(1).rotationPeriod:0}s; player at {GameMain.mainPlayer.position.magnitude:0.0} m");
        // Lists every object in the scene whose name has either prefix, with its count of
        // descendants, and adds hidden when its own active flag is off.
        var fx = Scene.All().Where(g => g.name.StartsWith("resonance-orbit-") || g.name.StartsWith("resonance-veil-")).Select(g => $"{g.name} ({Descendants(g.transform)} objects{(g.activeSelf ? "" : ", hidden")})");
        Console.WriteLine("  objects: " + string.Join(", ", fx));
    }
}
