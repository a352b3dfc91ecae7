/*
 * Checks the planet button and the core window by driving the host's command loop. Each test calls
 * Start for a fresh world, feeds text commands through Run, advances frames so the UI redraws,
 * then reads the rendered screen lines by their bracketed tag.
 */
using System.Linq;
using ResonanceCore;
using Xunit;

public class CoreWindowTests : HostTest
{
    [Fact]
    public void Planet_button_caption_follows_the_planet_and_its_click_opens_the_window()
    {
        Start();
        Run("planet 1", "frames 2");
        Assert.Equal("[label] 矿物再生", Program.Screen().First(l => l.Contains("矿物再生")));
        Run("planet 2", "frames 2");
        // On planet 2 the same caption gains a suffix instead of staying plain, so the button
        // follows the current planet.
        Assert.Contains(Program.Screen(), l => l.Contains("矿物再生　·　需进入该星球"));
        Run("planet 1", "frames 2");
        Assert.True(Program.Click("矿物再生"));
        Run("frames 2");
        Assert.Equal("[title] 行星时空场 · 地球", Screen("title"));
    }

    [Fact]
    public void Window_shows_the_worlds_counts_and_closes_by_its_x()
    {
        Start();
        Run("give 6006 1234", "planet 1", "frames 1", "click 矿物再生", "frames 4");   // the window redraws every third frame
        Assert.Contains("4 个发生器", Screen("shieldVal"));
        // The 1234 given of item 6006 reads back with a group separator, as 1,234.
        Assert.Equal("[poolA2] 1,234", Screen("poolA2"));
        Assert.Contains("本星物流站 1 座（星际 1 座）", Screen("hold"));
        Assert.True(CoreWindow.IsOpen);
        Assert.True(Program.Click("×"));
        Run("frames 2");
        Assert.False(CoreWindow.IsOpen);
        // Screen returns an empty string when no line has the tag, so this checks that the title
        // line is gone.
        Assert.Equal("", Screen("title"));
    }

    [Fact]
    public void Escape_closes_one_layer_at_a_time_and_nothing_under_a_message_box()
    {
        Start();
        OpenWindow();
        Run("click 打开抽奖", "frames 1");
        Assert.True(RerollWindow.IsOpen);
        // While a message box is counted as active, escape must leave both windows open. The count
        // is reset before the next key.
        UIMessageBox.activeCount = 1;
        Run("key esc");
        Assert.True(RerollWindow.IsOpen);
        UIMessageBox.activeCount = 0;
        Run("key esc");
        Assert.False(RerollWindow.IsOpen);
        Assert.True(CoreWindow.IsOpen);
        Run("key esc");
        Assert.False(CoreWindow.IsOpen);
    }

    [Fact]
    public void Infinite_resource_save_disables_the_button_and_shows_the_reason()
    {
        Start();
        Run("newgame infinite", "planet 1", "frames 2");
        Assert.Contains(Program.Screen(), l => l.Contains("本档无限资源 · 已禁用"));
        Run("click 矿物再生", "frames 4");
        Assert.Equal("[state] 功能已禁用 · 本档无限资源", Screen("state"));
    }
}
