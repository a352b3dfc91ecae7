/*
 * Checks the reroll window on a running core. OpenRunning ignites planet 1, gives the two items,
 * runs long enough for the field to come up and opens the window. Roll clicks whichever draw
 * button is present and waits for the draw to finish, and amounts are read back through
 * RerollItemHave.
 */
using System.Linq;
using ResonanceCore;
using Xunit;

public class RerollTests : HostTest
{
    static long Have(int item) => CoreLogic.RerollItemHave(Factory, item);

    /// <summary>
    /// Only pool slots below veinCursor are used, and slots with id 0 are dropped as empty.
    /// </summary>
    static VeinData[] Veins() => Factory.veinPool.Take(Factory.veinCursor).Where(v => v.id > 0).ToArray();

    void OpenRunning(long fog, long recombiners)
    {
        StartRunning();
        Run("give 5201 " + fog, "give 5203 " + recombiners, "frames 9000", "click 打开抽奖", "frames 2");
    }

    /// <summary>
    /// The second click is tried only when the first button is not found.
    /// </summary>
    static void Roll() { Assert.True(Program.Click("抽取") || Program.Click("再抽一次")); Run("frames 240"); }

    [Fact]
    public void Two_rolls_take_the_rising_matrix_cost_and_show_each_draw_then_an_empty_store_is_refused()
    {
        OpenRunning(7500, 0);
        Roll();
        // 7500 given and 5000 left means the first roll took 2500. The second takes the next 5000
        // and leaves 0, so a third roll is refused.
        Assert.Equal(5000, Have(5201));
        Assert.Contains("下次抽取 黑雾矩阵 5,000", Screen("cost"));
        Roll();
        Assert.Equal(0, Have(5201));
        string draw = Log().Last(l => l.Contains("[重构] 抽签"));
        Assert.All(ShownVeins(), name => Assert.Contains(name, draw));
        Assert.Equal(2, Core.RerollRollCount);
        Assert.Equal(2, Core.PityEpic);
        Run("frames 15");
        Assert.False(Program.Click("再抽一次"));
        Assert.Contains("黑雾矩阵不足", Screen("warn"));
    }

    [Fact]
    public void Apply_rewrites_the_planets_veins_as_shown_takes_recombiners_and_the_veins_grow()
    {
        OpenRunning(2500, 3000);
        Roll();
        var shown = ShownVeins();
        Assert.True(Program.Click("确认重构"));
        // 3000 given and 500 left means the apply took 2500.
        Assert.Equal(500, Have(5203));
        Assert.Equal(1, Core.RerollCount);
        var veins = Veins();
        Assert.Equal(shown.OrderBy(n => n), veins.Select(v => CoreLogic.VeinName(v.type)).Distinct().OrderBy(n => n));
        long before = veins.Sum(v => (long)v.amount);
        Run("frames 600");
        Assert.True(Veins().Sum(v => (long)v.amount) > before);
        Assert.Contains("正在生长", Screen("growText"));
    }

    [Fact]
    public void The_tenth_roll_without_an_epic_is_guaranteed_one_and_resets_the_count()
    {
        OpenRunning(2500, 0);
        // A count of 10 forces the guaranteed draw: its first capsule is expected to be a Mag
        // vein, and the count drops back to 0.
        Core.PityEpic = 10;
        Roll();
        Assert.Contains("保底", Screen("quality"));
        Assert.Equal(CoreLogic.VeinName(EVeinType.Mag), ShownVeins()[0]);
        Assert.Equal(0, Core.PityEpic);
    }

    [Fact]
    public void Roll_waits_for_a_running_field_and_apply_for_recombiners_and_the_surface()
    {
        Start();
        Run("give 5201 10000");
        OpenWindow();
        Run("click 打开抽奖", "frames 2");
        Assert.False(Program.Click("抽取"));
        Assert.Contains("时空场需要先点火", Screen("warn"));
        Dispose();

        OpenRunning(7500, 2499);
        Roll();
        // 2499 is one short of the 2500 the apply takes; one more is given just after.
        Assert.False(Program.Click("确认重构"));
        Assert.Contains("物质重组器不足", Screen("warn"));
        Run("give 5203 1");
        var veinsBefore = Factory.veinPool.Take(Factory.veinCursor).ToArray();
        // With no active factory the player counts as off the surface. The apply is refused, the
        // 2500 stay, and the veins match the copy taken before.
        GameMain.gpuiManager.activeFactory = null;
        Run("frames 15");
        Assert.True(Program.Click("确认重构"));
        Assert.Contains("需要站在本星球地表", Screen("foot"));
        Assert.Equal(2500, Have(5203));
        Assert.Equal(veinsBefore, Factory.veinPool.Take(Factory.veinCursor));
    }
}
