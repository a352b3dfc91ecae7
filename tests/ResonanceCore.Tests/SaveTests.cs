/*
 * Round-trips core state through save files and hand-built byte streams. Load writes records with
 * a BinaryWriter into memory, rewinds the stream and passes a reader to the plug-in's Import. The
 * tests cover a full save, a save cut short, and records in older layouts.
 */
using System;
using System.IO;
using System.Linq;
using ResonanceCore;
using Xunit;

public class SaveTests : HostTest
{
    string SaveFile => Path.Combine(ConfigDir, "s.bin");

    static void Load(Action<BinaryWriter> write)
    {
        var ms = new MemoryStream();
        // The writer is left open on the stream, so the stream can still be rewound and read after
        // the writer is disposed.
        using (var w = new BinaryWriter(ms, System.Text.Encoding.UTF8, true)) write(w);
        ms.Position = 0;
        using (var r = new BinaryReader(ms)) World.Plugin.Import(r);
    }

    [Fact]
    public void A_running_core_survives_save_new_game_and_load()
    {
        StartRunning();
        Run("frames 9000", "frames 4");
        string tier = Screen("tier"), phase = Screen("phase");
        long photons = Core.ResPh;
        Run("save " + SaveFile, "newgame", "frames 4");
        Assert.False(Core.Ignited);
        Assert.Equal(0, Core.ResAm);
        Assert.Null(Find("resonance-orbit-1"));
        Assert.Contains("未点火", Screen("phase"));
        Run("load " + SaveFile, "frames 4");
        Assert.Equal(tier, Screen("tier"));
        // The photon reserve may come back up to 100 below the saved figure.
        Assert.InRange(Core.ResPh, photons - 100, photons);
        Assert.Equal(phase, Screen("phase"));
        Assert.True(Core.Ignited);
        Assert.True(Core.StationId > 0);
        int vein = Vein(1).amount;
        Run("frames 600");
        Assert.True(Vein(1).amount > vein);
        Assert.True(Core.Ignited);
    }

    [Fact]
    public void A_truncated_save_keeps_the_complete_records_before_the_cut()
    {
        StartRunning();
        CoreLogic.Ensure(2).DesiredTier = 3;
        Run("save " + SaveFile);
        var bytes = File.ReadAllBytes(SaveFile);
        // Dropping the last 10 bytes breaks the final record. The planet 2 core is lost, while
        // planet 1 keeps the tier 2 set by the 2x click.
        File.WriteAllBytes(SaveFile, bytes.Take(bytes.Length - 10).ToArray());
        Run("load " + SaveFile);
        Assert.Equal(new[] { 1 }, CoreLogic.All.Select(c => c.PlanetId));
        Assert.Equal(2, Core.DesiredTier);
        Assert.Contains(Log(), l => l.Contains("读档失败"));
    }

    [Fact]
    public void Older_saves_double_three_step_tiers_and_resume_without_phase_data_fully_built()
    {
        Start();
        Load(w =>
        {
            w.Write(2); w.Write(1);
            w.Write(1); w.Write(true); w.Write(true); w.Write(false); w.Write((byte)3); w.Write((byte)2);
            for (int k = 0; k < 4; k++) w.Write(0L);
            w.Write("运行中");
        });
        // The stored tier bytes 3 and 2 come back doubled, as 6 and 4.
        Assert.Equal(6, Core.Tier);
        Assert.Equal(4, Core.DesiredTier);
        Assert.Equal(4, Core.PaidTier);
        Assert.Equal(4, Core.Phase);
        Assert.True(Core.Built);
        Assert.Equal(C.TierSpinMult[6], Core.Spin);

        Load(w =>
        {
            w.Write(1); w.Write(2);
            w.Write(1); w.Write(0); w.Write(false); w.Write(false); w.Write(false); w.Write((byte)0); w.Write((byte)9);
            for (int k = 0; k < 4; k++) w.Write(0L);
            w.Write("");
            // The second record holds only its first int, so it is dropped and one core remains.
            w.Write(2);   // the second record ends here
        });
        Assert.Equal("由旧档迁移", Core.Status);
        Assert.Equal(6, Core.DesiredTier);
        Assert.Single(CoreLogic.All);
    }
}
