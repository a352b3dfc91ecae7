using System.Linq;
using ResonanceCore;
using UnityEngine;
using Xunit;

public class RingTests : HostTest
{
    static Vector3[] Blobs() => UnityEngine.Scene.All().Where(g => g.name.StartsWith("plume-blob-")).Select(g => g.transform.localPosition).ToArray();

    [Fact]
    public void A_running_core_builds_the_ring_with_its_rising_plume_and_the_veil_from_the_shield_phase()
    {
        Start();
        Run(Materials);
        OpenWindow();
        Run("frames 60");
        Assert.Null(Find("resonance-orbit-1"));
        Run("click 2x", "click 投入材料", "click 开启时空场", "frames 60");
        Assert.NotNull(Find("resonance-orbit-1"));
        Assert.Null(Find("resonance-veil-1"));
        Run("frames 9000");
        Assert.NotNull(Find("resonance-veil-1"));
        var before = Blobs();
        Assert.NotEmpty(before);
        Run("frames 10");
        Assert.NotEqual(before, Blobs());
        Assert.True(OrbitalRing.GetStationSite(1, out Vector3 site, out _));
        Assert.InRange(site.magnitude, OrbitalRing.GetDeckRadius(1) - 10f, OrbitalRing.GetDeckRadius(1) + 10f);
    }

    [Fact]
    public void Stop_drops_the_veil_keeping_the_ring_which_goes_with_the_option_and_the_plugin()
    {
        StartRunning();
        Run("frames 9000", "click 停机", "frames 2");
        Assert.Null(Find("resonance-veil-1"));
        Assert.NotNull(Find("resonance-orbit-1"));
        Plugin.ShowRing.Value = false;
        try
        {
            Run("frames 2");
            Assert.Null(Find("resonance-orbit-1"));
            Assert.False(OrbitalRing.GetStationSite(1, out _, out _));
        }
        finally { Plugin.ShowRing.Value = true; }
        Run("click 重新点火", "frames 9000");
        Assert.NotNull(Find("resonance-veil-1"));
        Run("quit");
        Assert.Null(Find("resonance-orbit-1"));
        Assert.Null(Find("resonance-veil-1"));
    }
}
