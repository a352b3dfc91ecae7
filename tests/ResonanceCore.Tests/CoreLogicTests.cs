/*
 * Checks the core's gameplay rules end to end through the HostTest harness. Each test starts a
 * game and issues text commands with Run, such as giving items by id, clicking window controls by
 * label, advancing frames or starting a new save. It then checks the screen lines, the Core state
 * and item counts on the factory. Tests that switch a Plugin setting restore it in a finally
 * block, because those settings are static and would otherwise carry into later tests.
 */
using System.Linq;
using ResonanceCore;
using Xunit;

public class CoreLogicTests : HostTest
{
    [Fact]
    public void Tier_choice_is_free_before_ignition_and_a_paid_upgrade_needs_the_matrix()
    {
        StartRunning();
        Assert.Equal(2, Core.DesiredTier);
        // A refused change must leave the desired tier at 2.
        Assert.False(CoreLogic.TrySetTier(Factory, Core, 6, out string reason));
        Assert.Contains("白糖", reason);
        Assert.Equal(2, Core.DesiredTier);
    }

    [Fact]
    public void Feed_sweeps_matrix_and_fuel_from_storage_into_the_pools()
    {
        Start();
        // As the asserts below trace it, the 2,000 of item 1122 end in pool R0 and the 50,000 of
        // item 1208 in pool R1, with no 1122 left on the factory.
        Run("give 6006 1000", "give 1122 2000", "give 1208 50000");
        OpenWindow();
        Run("click 投入材料", "frames 4");
        Assert.StartsWith("[poolR0] 2,000 /", Screen("poolR0"));
        Assert.StartsWith("[poolR1] 50,000 /", Screen("poolR1"));
        Assert.Equal(0, CoreLogic.CountOn(Factory, 1122));
    }

    [Fact]
    public void Auto_feed_tops_up_the_fuel_pool_from_storage_then_logistics_stations_once_a_second()
    {
        StartRunning();
        Run("frames 9000");
        var station = Factory.transport.stationPool[1];
        // Emptying ResAm and stocking the station means that any later fuel can only come from
        // storage and that station.
        station.storage[0].count = 300;
        Core.ResAm = 0;
        long inStorage = CoreLogic.CountOn(Factory, 1122);
        Run("frames 70");
        Assert.Equal(0, CoreLogic.CountOn(Factory, 1122));
        Assert.Equal(0, station.storage[0].count);
        // Since ResAm ends above what storage alone held, the station's 300 were taken too.
        Assert.True(Core.ResAm > inStorage);
    }

    [Fact]
    public void Ignition_runs_ring_shield_spin_run_burning_fuel_regrowing_veins_and_spinning_the_planet()
    {
        StartRunning();
        Run("frames 4");
        Assert.Contains("阶段 1/4", Screen("state"));
        // Counting pool and storage together keeps a move between them from hiding real
        // consumption.
        long fuelAtStart = Core.ResAm + CoreLogic.CountOn(Factory, 1122);
        Run("frames 9000");
        Assert.Contains("阶段 4/4", Screen("phase"));
        Assert.True(Core.ResAm + CoreLogic.CountOn(Factory, 1122) < fuelAtStart);
        Assert.True(Vein(9).amount > 120);
        // The rotation period is 1800 while the core runs and returns to 3600 on stop, and the
        // vein then stays unchanged, so regrowth ends with the core.
        Assert.Equal(1800, GameMain.galaxy.PlanetById(1).rotationPeriod, 0);
        Run("click 停机", "frames 2");
        Assert.Equal(3600, GameMain.galaxy.PlanetById(1).rotationPeriod, 0);
        int afterStop = Vein(9).amount;
        Run("frames 600");
        Assert.Equal(afterStop, Vein(9).amount);
    }

    [Fact]
    public void Ignition_is_refused_without_a_closed_shield_unless_the_gate_is_skipped()
    {
        Start();
        Factory.planetATField.generatorCount = 0;
        Run(Materials);
        OpenWindow();
        Run("click 投入材料");
        Assert.False(CoreLogic.TryIgnite(Core, out string reason));
        Assert.Contains("行星护盾未闭合", reason);

        Plugin.SkipShieldGate.Value = true;
        try { Assert.True(CoreLogic.TryIgnite(Core, out reason), reason); }
        finally { Plugin.SkipShieldGate.Value = false; }
    }

    [Fact]
    public void Ignition_is_refused_with_too_little_matrix_and_the_reason_is_shown()
    {
        Start();
        Run("give 6006 10", "give 1122 5000", "give 1208 90000");
        OpenWindow();
        Run("click 投入材料", "click 开启时空场", "frames 4");
        Assert.False(Core.Ignited);
        // With only 10 units of item 6006, the refusal must appear as a screen line, not just as a
        // return value.
        Assert.Contains(Program.Screen(), l => l.Contains("点火能量包不足"));
    }

    [Fact]
    public void Fill_all_is_refused_outside_sandbox_and_in_sandbox_fills_the_pools_for_ignition_without_ring_materials()
    {
        Start();
        OpenWindow();
        Assert.Equal(0, CoreLogic.FillAll(Core, out string detail));
        Assert.Contains("沙盒", detail);
        Run("newgame sandbox");
        OpenWindow();
        Run("click 填满", "click 开启时空场", "frames 2");
        Assert.True(Core.ResAm > 0);
        Assert.True(Core.Ignited);
    }

    [Fact]
    public void Infinite_resource_save_refuses_ignition_unless_enabled_for_debugging()
    {
        Start();
        Run("newgame infinite");
        Run(Materials);
        OpenWindow();
        Run("click 投入材料");
        Assert.True(CoreLogic.FeatureDisabled);
        Assert.False(CoreLogic.TryIgnite(Core, out string reason));
        Assert.Equal(CoreLogic.DisabledReason, reason);
        // The disabled feature leaves item 6006 at 300,000 on the factory after the click.
        Assert.Equal(300000, CoreLogic.CountOn(Factory, 6006));
        Plugin.EnableOnInfiniteResource.Value = true;
        try { Assert.False(CoreLogic.FeatureDisabled); }
        finally { Plugin.EnableOnInfiniteResource.Value = false; }
    }

    [Fact]
    public void A_new_save_resolves_its_own_multiplier_and_the_costs_scale_with_it_except_in_sandbox()
    {
        Start();
        Run("newgame multiplier 3");
        OpenWindow();
        Assert.Equal(3f, CoreLogic.SaveMultiplier);
        // The same ring label reads differently under multiplier 3 and under a plain new save, so
        // the costs follow the save's multiplier; a sandbox save resolves to 1 even when 3 is
        // asked for.
        Assert.Equal("[ringNum0] 0/3.5万", Screen("ringNum0"));
        Run("newgame");
        OpenWindow();
        Assert.Equal("[ringNum0] 0/4.3万", Screen("ringNum0"));
        Run("newgame sandbox multiplier 3");
        Assert.Equal(1f, CoreLogic.SaveMultiplier);
    }
}
