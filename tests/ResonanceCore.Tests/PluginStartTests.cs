/*
 * Starts the plug-in with a written config file and checks what it binds, parses, patches and
 * logs. It also checks that destroying the plug-in's object removes its patches.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using ResonanceCore;
using Xunit;

public class PluginStartTests : HostTest
{
    [Fact]
    public void Start_binds_config_parses_sugar_and_applies_patches_then_quit_removes_them()
    {
        Start("[Core]\nSugarItems = 6007\n");
        string cfg = File.ReadAllText(Path.Combine(ConfigDir, "com.lanravo.resonancecore.cfg"));
        foreach (var key in new[] { "AutoIgnite", "SugarItems", "ShowOrbitalRing", "SkipShieldGate", "EnableOnInfiniteResource" })
            Assert.Contains(key + " = ", cfg);
        // HostTest.Start sets the first sugar item to 6006 before starting, so 6007 here can only
        // come from the config.
        Assert.Equal(6007, C.SugarItems[0]);
        Assert.True(Harmony.HasAnyPatches("com.lanravo.resonancecore"));
        Assert.Contains(Log(), l => l.Contains("ESC 关窗已接管"));
        Assert.Contains(Log(), l => l.Contains("原版站模型拦截已挂上"));
        Assert.Contains(Log(), l => l.Contains("枢纽界面已接管"));
        Assert.Contains(Log(), l => l.Contains("v0.14.14 已加载"));

        UnityEngine.Object.Destroy(World.Plugin.gameObject);
        Assert.False(Harmony.HasAnyPatches("com.lanravo.resonancecore"));
    }

    [Fact]
    public void Sugar_list_of_the_wrong_length_keeps_the_default_with_a_warning()
    {
        Start("[Core]\nSugarItems = 6006,6005\n");
        // Two values where one is expected leave the 6006 set by Start in place.
        Assert.Equal(new[] { 6006 }, C.SugarItems);
        Assert.Contains(Log(), l => l.Contains("已忽略并沿用默认值"));
    }
}
