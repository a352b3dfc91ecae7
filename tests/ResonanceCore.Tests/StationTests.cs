/*
 * Checks the orbital hub that a running planet 1 core places: its height, its power, its hidden
 * stock model, the hub window and the ring lift. RunUntilStable ignites the core and runs 9004
 * frames. Hub looks the hub up in the station pool by the core's StationId.
 */
using ResonanceCore;
using Xunit;

public class StationTests : HostTest
{
    static StationComponent Hub => Factory.transport.stationPool[Core.StationId];

    void RunUntilStable()
    {
        StartRunning();
        Run("frames 9000", "frames 4");
    }

    [Fact]
    public void A_running_core_places_a_powered_hub_on_the_ring_with_its_stock_model_kept_hidden()
    {
        RunUntilStable();
        // Station 1 plus the hub make the two stations counted.
        Assert.Contains("本星物流站 2 座（星际 2 座）", Screen("hold"));
        var hub = Factory.entityPool[Hub.entityId];
        Assert.True(hub.alt > GameMain.galaxy.PlanetById(1).realRadius * 1.3f);
        Assert.True(SpaceStation.IsHubStation(Factory, Hub));
        Assert.False(SpaceStation.IsHubStation(Factory, Factory.transport.stationPool[1]));
        // The hub's model id is 0 while station 1 keeps a nonzero one, which is how the stock
        // model stays hidden.
        Assert.Equal(0, hub.modelId);
        Assert.NotEqual(0, Factory.entityPool[Factory.transport.stationPool[1].entityId].modelId);
        Assert.True(Core.HubPowered);
        Assert.True(Hub.energy > 0);
        Run("click 停机", "frames 4");
        Assert.Contains("物流中心 能量中心 → 物流枢纽 · 反物质", Screen("hint"));
    }

    [Fact]
    public void Open_hub_shows_the_hub_title_and_power_while_other_stations_keep_their_own()
    {
        Start();
        OpenWindow();
        Run("click 打开枢纽", "frames 4");
        Assert.Contains(Program.Screen(), l => l.Contains("轨道物流枢纽还没部署"));
        // Dispose closes the session, destroys the plug-in and deletes the config folder, so
        // RunUntilStable starts over from a fresh world.
        Dispose();

        RunUntilStable();
        Run("click 打开枢纽", "frames 4");
        Assert.Equal("[title] 轨道物流枢纽 · 共振冠冕", Screen("title"));
        Assert.Equal("[state] 充电中 · 反物质供能", Screen("state"));
        Assert.Equal("[power] 60MW", Screen("power"));
        Run("station 1", "frames 4");
        Assert.Equal("[title] 星际物流运输站 #1", Screen("title"));
    }

    [Fact]
    public void Hub_power_rows_read_full_when_charged_and_out_of_fuel_when_the_core_runs_dry()
    {
        RunUntilStable();
        Run("station " + Core.StationId);
        Hub.energy = Hub.energyMax;
        Run("frames 2");
        Assert.Equal("[state] 已充满 · 反物质供能", Screen("state"));
        Assert.Equal("[power] 待机", Screen("power"));

        // Every power source is cut: auto feed is turned off, and both reserves, the power pool,
        // the hub's storage and its own energy are emptied. 120 frames later the hub has no fuel.
        Core.AutoFeed = false;
        Core.ResAm = Core.ResPh = 0;
        Core.HubPowerPool = 0;
        for (int i = 0; i < Hub.storage.Length; i++) Hub.storage[i].count = 0;
        Hub.energy = 0;
        Run("frames 120");
        Assert.False(Core.HubPowered);
        Assert.Equal("[state] 断料 · 需反物质", Screen("state"));
        Assert.Equal("[power] 无燃料", Screen("power"));
    }

    [Fact]
    public void Ring_button_takes_the_player_up_to_the_ring_and_back_down()
    {
        RunUntilStable();
        float ground = GameMain.mainPlayer.position.magnitude;
        Assert.True(Program.Click("登环"));
        Run("frames 4");
        Assert.True(StationAccess.IsOnStation());
        Assert.True(GameMain.mainPlayer.position.magnitude > 300f);
        Assert.True(Program.Click("下环"));
        Run("frames 4");
        Assert.False(StationAccess.IsOnStation());
        // Coming down must land within 5 units of the starting distance from the planet's centre.
        Assert.InRange(GameMain.mainPlayer.position.magnitude, ground - 5f, ground + 5f);
    }
}
