/*
 * Runs the plug-in as a multiplayer client against a second host process started from Host.dll,
 * talking to it over the process's standard input and output. Join picks a free loopback port,
 * starts the host there and waits for its start line, and only then starts the local plug-in and
 * joins. WaitFor steps both worlds in turn until a condition holds. The assertions then compare
 * the local window with the log lines the host printed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using ResonanceCore;
using Xunit;

/// <summary>The plug-in here joins, as the client, a second host process that hosts the session.</summary>
public class MultiplayerTests : HostTest
{
    sealed class HostProcess : IDisposable
    {
        readonly Process _p;
        readonly List<string> _out = new List<string>();

        public HostProcess(int port)
        {
            string dll = Path.Combine(AppContext.BaseDirectory, "Host.dll");
            _p = Process.Start(new ProcessStartInfo("dotnet", "\"" + dll + "\"") { RedirectStandardInput = true, RedirectStandardOutput = true });
            // Output lines arrive on another thread, so every read and write of the list takes its
            // lock.
            _p.OutputDataReceived += (_, e) => { if (e.Data != null) lock (_out) _out.Add(e.Data); };
            _p.BeginOutputReadLine();
            Send("mp host " + port);
            Send(Materials);
            Send("give 5201 10000", "give 5203 10000");
            // Polls every 20 ms for the host's start line and gives up after 60 seconds.
            for (var clock = Stopwatch.StartNew(); !Has("房主已开始多人游戏") && clock.Elapsed < TimeSpan.FromSeconds(60);) Thread.Sleep(20);
        }

        public void Send(params string[] lines) { foreach (var l in lines) _p.StandardInput.WriteLine(l); _p.StandardInput.Flush(); }

        public bool Has(string text) { lock (_out) return _out.Any(l => l.Contains(text)); }

        public string Last(string text) { lock (_out) return _out.LastOrDefault(l => l.Contains(text)); }

        public void Dispose() { try { _p.Kill(); } catch { } _p.Dispose(); }
    }

    static int FreePort()
    {
        // Port 0 lets the system choose a free port. The listener is stopped at once so the host
        // process can bind that port.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    static void WaitFor(Func<bool> done, HostProcess host)
    {
        var clock = Stopwatch.StartNew();
        while (!done() && clock.Elapsed < TimeSpan.FromSeconds(60))
        {
            // Each round advances the host 30 frames and the client 2, so messages going each way
            // get handled before done is checked again.
            host.Send("frames 30");
            Run("frames 2");
            Thread.Sleep(20);
        }
        Assert.True(done());
    }

    static bool Shows(string text) => Program.Screen().Any(l => l.Contains(text));

    HostProcess Join()
    {
        int port = FreePort();
        var host = new HostProcess(port);
        Start();
        Run("mp join " + port);
        Assert.True(Mp.IsClient);
        OpenWindow();
        return host;
    }

    [Fact]
    public void Client_actions_are_done_on_the_host_and_the_window_follows_the_hosts_state_and_veins()
    {
        using var host = Join();
        WaitFor(() => host.Has("加入，已广播时空场状态"), host);
        Assert.True(Program.Click("开启时空场"));
        WaitFor(() => Shows("点火能量包不足"), host);
        // The host refused the ignite, so the local core stays cold.
        Assert.False(CoreLogic.Ensure(1).Ignited);

        Run("click 2x", "click 投入材料", "click 开启时空场");
        WaitFor(() => CoreLogic.Ensure(1).Ignited && Shows("阶段 1/4") && host.Has("房主处理操作 行星 1 kind=3 成功"), host);
        Assert.True(CoreLogic.Ensure(1).ResAm > 0);   // nothing was given here: the reserve is the host's
        WaitFor(() => Vein(9).amount > 120, host);
    }

    [Fact]
    public void A_client_roll_shows_the_hosts_draw_and_its_apply_lands_on_the_host()
    {
        using var host = Join();
        Run("click 2x", "click 投入材料", "click 开启时空场");
        WaitFor(() => CoreLogic.Ensure(1).FullOnline, host);
        Run("give 5201 10000", "give 5203 10000");   // the multiplayer mod mirrors the host's storage; here both worlds hold a copy
        Run("click 打开抽奖", "frames 15");
        Assert.True(Program.Click("抽取"));
        WaitFor(() => host.Has("[重构] 抽签") && Shows("确认重构（"), host);
        string draw = host.Last("[重构] 抽签");
        Assert.NotEmpty(ShownVeins());
        // Every capsule name shown here must appear in the host's last draw line, so the window
        // shows the host's draw rather than a local one.
        Assert.All(ShownVeins(), name => Assert.Contains(name, draw));
        // The local copy of 5201 still reads the 10000 given above, because only the host's store
        // pays for the roll.
        Assert.Equal(10000, CoreLogic.RerollItemHave(Factory, 5201));   // paid on the host

        Assert.True(Program.Click("确认重构"));
        WaitFor(() => Shows("已落地") && host.Has("[重构] 行星 1 完成"), host);
        Assert.Equal(1, CoreLogic.Ensure(1).RerollCount);
    }
}
