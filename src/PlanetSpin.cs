/*
 * Scales a planet's rotation period by CoreInfo.Spin and formats the base and current periods for
 * display. Sync stores the base period in CoreInfo on first use, and later calls measure against
 * that stored value.
 */
using System;

namespace ResonanceCore
{
    // 自转加速：自转周期 = 原周期 ÷ Spin（Spin 不足 1 按 1 计）。
    internal static class PlanetSpin
    {
        private const double MinPeriod = 0.05;

        public static void Sync(PlanetData p, CoreInfo info)
        {
            if (p == null || info == null) return;
            double baseP = BaseOf(p, info);
            if (Math.Abs(baseP) < MinPeriod) return;
            if (Math.Abs(info.BasePeriod) < MinPeriod) info.BasePeriod = baseP;
            float spin = info.Spin; if (spin < 1f) spin = 1f;
            // For example, a base of 600 s with Spin 3 gives 200 s. The sign is kept, so
            // retrograde stays retrograde, and the magnitude never falls below 0.05 s.
            double want = baseP / spin;
            if (Math.Abs(want) < MinPeriod) want = Math.Sign(baseP) * MinPeriod;
            double cur = p.rotationPeriod;
            if (Math.Abs(cur - want) <= Math.Abs(baseP) * 1e-5) return;
            // 改周期前先补偿相位，使当前自转角保持连续，不会跳变。
            double gt = 0; try { gt = GameMain.gameTime; } catch { }
            // Rotation in turns is gameTime/period + phase/360, so the old and new angles are set
            // equal. With gt 1000, cur 600, phase 0 and want 200: 1.667 − 5 = −3.333, which wraps
            // to 0.667, or 240°.
            double ph = gt / cur + p.rotationPhase / 360.0 - gt / want;
            ph -= Math.Floor(ph);
            p.rotationPeriod = want;
            p.rotationPhase = (float)(ph * 360.0);
        }
        public static void Restore(PlanetData p, CoreInfo info)
        {
            if (info == null) return;
            Sync(p, info);
        }
        public static double Period(PlanetData p) { return p == null ? 0 : p.rotationPeriod; }
        public static double BaseOf(PlanetData p, CoreInfo info)
        {
            if (info == null) return 0;
            if (Math.Abs(info.BasePeriod) > MinPeriod) return info.BasePeriod;
            if (p == null) return 0;
            double mag = Math.Abs(p.rotationPeriod);
            if (mag < MinPeriod) return 0;
            // Without a stored base, the base is rebuilt as the current period times Spin, so 200
            // s at Spin 3 gives 600 s.
            double orig = mag * Math.Max(1f, info.Spin);
            if (orig > 1e7) return 0; // 异常数据，不当基准
            return Math.Sign(p.rotationPeriod) * orig;
        }
        public static string PeriodShort(PlanetData p, CoreInfo info)
        {
            double baseP = Math.Abs(BaseOf(p, info)); if (baseP < MinPeriod) return "";
            double cur = p == null ? baseP : Math.Abs(p.rotationPeriod);
            return Math.Round(baseP).ToString("N0") + "s → " + Math.Round(cur).ToString("N0") + "s";
        }
        public static string PeriodText(PlanetData p, CoreInfo info)
        {
            if (p == null || info == null) return "";
            double baseP = BaseOf(p, info);
            double cur = p.rotationPeriod;
            if (Math.Abs(baseP) < MinPeriod) return "";
            string s = Math.Round(Math.Abs(baseP)).ToString("N0") + " → " + Math.Round(Math.Abs(cur)).ToString("N0") + " 秒";
            // Opposite signs mean the current spin runs against the base direction.
            if (baseP * cur < 0) s += "（逆向）";
            return s;
        }
    }
}
