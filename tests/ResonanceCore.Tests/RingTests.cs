/*
 * Checks the scene objects a running core on planet 1 creates: the orbit ring, the veil and its
 * glow, the station core mesh and the moving plume blobs. It also checks that they go away with
 * the ring option, with stop and with quit. Objects are found by name in the scene.
 */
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
        // the veil came in the shield phase, bolts off; its glow shell shows once they are on
        Assert.Contains(UnityEngine.Scene.All(), g => g.name == "glow" && g.GetComponent<MeshRenderer>()?.enabled == true);
        // each of the station core's six landing pads has its four posts around it, 1.78 out
        var coreMesh = Find("station-core-1").GetComponent<MeshFilter>().sharedMesh.vertices;
        float padR = Find("station-core-col-blade-1-0").transform.localPosition.magnitude * 1.14f;   // blades at 0.2 of the plaza, pads at 0.228
        for (int pad = 0; pad < 6; pad++)
            for (int post = 0; post < 4; post++)
            {
                // Pads sit every 60 degrees, and posts sit every 90 degrees starting 45 degrees
                // off. For example, pad 1 post 2 lies at 60 + 45 + 180 = 285 degrees around its
                // pad.
                float p = pad * 60f * Mathf.Deg2Rad, a = (pad * 60f + 45f + post * 90f) * Mathf.Deg2Rad;
                var top = new Vector3(Mathf.Cos(p) * padR + Mathf.Cos(a) * 1.78f, Mathf.Sin(p) * padR + Mathf.Sin(a) * 1.78f, 0.9f);
                // A post top counts as found if any mesh vertex lies within 0.2 of it at height
                // 0.9.
                Assert.Contains(coreMesh, v => (v - top).magnitude < 0.2f);
            }
        var before = Blobs();
        Assert.NotEmpty(before);
        Run("frames 10");
        // Blob positions taken 10 frames apart must differ, which shows the plume is moving.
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
        // The option is restored in finally, so a failed assert does not leave the ring off for
        // the tests that follow.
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
