/*
 * Central tuning constants and the mutable per-planet state record for the regrowth field.
 * Constant class C feeds CoreInfo directly: ResSugar is sized from C.SugarItems, and PhaseProgress
 * and FullOnline branch on C's phase numbers. The Tier* arrays share one tier index from 0 to 6,
 * with slot 0 as the idle entry. CoreInfo holds phase timing, accumulators, lifetime totals,
 * reserves, roll state, grow state and hub state for one planet, and exposes a few derived
 * read-only properties.
 */
namespace ResonanceCore
{
    /// <summary>
    /// Every Tier* array has seven entries, matching TierCount, so changing the tier count means
    /// resizing all of them together. Slot 0 of each is the idle tier and holds zero or neutral
    /// values.
    /// </summary>
    internal static class C
    {
        public const string Guid = "com.lanravo.resonancecore";
        public const string Name = "行星时空场·矿物再生";
        public const string Version = "0.14.14";
        public const int IgnitionSugarBase = 100000;
        public const int AntimatterItem = 1122;
        public const int PhotonItem = 1208;
        public const float IgnitionReserveSeconds = 30f;
        public const float BaseAntimatterPerSec = 2.5f;
        public const float BasePhotonPerSec = 50f;
        public const float PriceRefRel = 2f;
        public const float PriceCap = 6f;
        public const float FuelCap = 5f;
        public const float FuelKnee = 3f;
        public const float FuelSoft = 0.4f;
        public const float VeinVisualBoost = 0f;
        public const int VeinVisualFullAt = 5000000;
        public const float PoolSeconds = 1800f;
        public const int TierCount = 7;
        public const float AbsCeiling = 8f;
        public const float HubSecPerAntimatter = 1800f;
        public const float HubSecPerPhoton = 600f;
        public const long HubOutputPerTick = 1000000L;
        public const float HubInitEnergyPct = 0.08f;
        public const string HubStationTitle = "轨道物流枢纽 · 共振冠冕";
        public const int VeinRegenCap = 800000000;
        /// <summary>
        /// Phase values rise from 0 to 4 in build order and index PhaseName. FullOnline tests Phase
        /// &gt;= PhaseRun, so inserting a phase after PhaseRun would also count as online.
        /// </summary>
        public const int PhaseIdle = 0;
        public const int PhaseRing = 1;
        public const int PhaseShield = 2;
        public const int PhaseSpin = 3;
        public const int PhaseRun = 4;
        public const float SpinUpSeconds = 8f;
        public const float RebuildSpeedup = 0.55f;
        public const float RebuildShieldFast = 0.35f;
        public const float ScanInterval = 0.5f;
        public const string LTitle = "行星时空场 · 矿物再生";
        public const string LButton = "矿物再生";
        /// <summary>
        /// The length of this array fixes the length of CoreInfo.ResSugar, so each id listed here
        /// gets its own reserve slot.
        /// </summary>
        public static readonly int[] SugarItems = new int[] { 6006 };
        /// <summary>
        /// The top multiplier, 8, equals AbsCeiling. TierSpinMult repeats these values except that
        /// its idle slot is 0 rather than 1.
        /// </summary>
        public static readonly float[] TierAbsMult = new float[] { 1f, 1.5f, 2f, 3f, 4f, 6f, 8f };
        public static readonly string[] TierName = new string[] { "待机", "1.5x", "2x", "3x", "4x", "6x", "8x" };
        public static readonly float[] TierPowerMw = new float[] { 0f, 30f, 42f, 55f, 70f, 95f, 120f };
        public static readonly float[] TierShieldNeed = new float[] { 0f, 0.50f, 0.60f, 0.68f, 0.75f, 0.85f, 0.95f };
        public static readonly float[] TierFillSeconds = new float[] { 0f, 45f, 70f, 100f, 140f, 190f, 250f };
        public static readonly int[] TierRegenFloor = new int[] { 0, 20, 40, 60, 90, 130, 180 };
        public static readonly string[] PhaseName = new string[] { "未点火", "组装轨道环", "覆盖时空护盾", "自转起转", "稳定运行" };
        public static readonly float[] TierRingSeconds = new float[] { 0f, 56f, 54f, 52f, 50f, 48f, 46f };
        public static readonly float[] TierShieldSeconds = new float[] { 0f, 34f, 33f, 32f, 30f, 28f, 26f };
        public static readonly float[] TierSpinMult = new float[] { 0f, 1.5f, 2f, 3f, 4f, 6f, 8f };
        public static readonly float[] TierGrowSeconds = new float[] { 0f, 40f, 55f, 75f, 95f, 120f, 150f };
        public const int RingMaterialBase = 50000;
        /// <summary>
        /// Parallel to RingMaterialIds: entry i names the item with id RingMaterialIds[i], so both
        /// arrays must keep the same length and order.
        /// </summary>
        public static readonly string[] RingMaterialNames = new string[] { "框架材料", "硅基神经元", "负熵奇点", "核心素" };
        public static readonly int[] RingMaterialIds = new int[] { 1125, 5202, 5204, 5205 };
        public const int RerollMinPhase = 4;
        public const int DarkFogMatrixId = 5201;
        public const int RerollFogStep = 2500;
        public const int RerollRecombinerId = 5203;
        public const int RerollRecombinerStep = 2500;
        public const int RerollPityEpic = 10;
        public const float GrowSeedPct = 0.001f;
    }

    /// <summary>
    /// Starts at Tier 0 (idle) with DesiredTier 1, Phase 0 and AutoFeed on.
    /// </summary>
    internal sealed class CoreInfo
    {
        public int PlanetId;
        public bool Ignited;
        public bool Anchor;
        public bool Emergency;
        public int Tier = 0;
        public int DesiredTier = 1;
        public int PaidTier;
        public int Phase = 0;
        public float PhaseT;
        public float PhaseDur;
        public float ShieldCover;
        public float Spin;
        public float SpinAngle;
        public float SaveMult = 1f;
        public double BasePeriod;
        public bool Built;
        public float ShieldRatio;
        public double AmAcc;
        public double PhAcc;
        public double RegenAcc;
        public double SweepAcc;
        public long RunTicks;
        public long TotalAm;
        public long TotalPh;
        public long TotalSugar;
        public int RegenVeins;
        public int RegenTotal;
        public int RegenAddPerSec;
        public int RegenCapped;
        public int RegenSample;
        public long TotalVeinAmount;
        public long RegenTargetTotal;
        public long RegenAddedTotal;
        public double RegenLogAcc;
        public int RerollCount;
        public int RerollRollCount;
        public int PityEpic;
        public int LastRollGrade;
        public int LastRollTier;
        public string LastRoll = "";
        public float GrowT;
        public float GrowDur;
        public int[] GrowTarget;
        public long GrowLastSum;
        public float ModelCheckAcc;
        /// <summary>
        /// The array references are readonly, but their 16 slots stay writable and are never
        /// reallocated.
        /// </summary>
        public readonly int[] VeinCount = new int[16];
        public readonly int[] VeinHit = new int[16];
        public readonly int[] VeinSkip = new int[16];
        public readonly int[] VeinAdd = new int[16];
        public int[] VeinBase;
        public int ShieldGenerators;
        public float ShieldFill;
        public float VanillaShield;
        public float FieldShield;
        /// <summary>
        /// The length is taken from C.SugarItems when the instance is created. A CoreInfo made
        /// before that array changes keeps the old length.
        /// </summary>
        public readonly long[] ResSugar = new long[C.SugarItems.Length];
        public bool AutoFeed = true;
        public long ResAm;
        public long ResPh;
        public string Status = "未开启";
        /// <summary>
        /// For ring and spin phases the value is elapsed time over duration, for example PhaseT 28
        /// with PhaseDur 56 gives 0.5. The 0.01 guard returns 0 instead of dividing by a zero
        /// duration. The shield phase reports ShieldCover clamped to 0..1 instead.
        /// </summary>
        public float PhaseProgress
        {
            get
            {
                switch (Phase)
                {
                    case C.PhaseRing:
                    case C.PhaseSpin:
                        return PhaseDur <= 0.01f ? 0f : UnityEngine.Mathf.Clamp01(PhaseT / PhaseDur);
                    case C.PhaseShield:
                        return UnityEngine.Mathf.Clamp01(ShieldCover);
                    case C.PhaseRun:
                        return 1f;
                    default:
                        return 0f;
                }
            }
        }
        public bool FullOnline { get { return Ignited && Phase >= C.PhaseRun; } }
        public bool VeinSynced;
        public int StationId;
        public int StationEntityId;
        public bool StationDone;
        public float StationT;
        public double HubPowerPool;
        public bool HubPowered;
        public int HubFuelKind;
        public double HubFuelPerMin;
        public long HubEnergyOut;
        public long HubFuelTaken;
        public float HubStarveT;
        public float BaseT;
        public bool BgWas;
        public bool Standby;
        /// <summary>
        /// True only when a target array with at least two entries exists, the duration is above
        /// 0.01 and time remains. A null or one-element GrowTarget never counts as growing.
        /// </summary>
        public bool Growing { get { return GrowTarget != null && GrowTarget.Length > 1 && GrowDur > 0.01f && GrowT < GrowDur; } }
        /// <summary>
        /// A duration at or below 0.01 reads as finished (1) rather than dividing by zero. For
        /// example, GrowT 20 with GrowDur 40 gives 0.5.
        /// </summary>
        public float GrowRatio { get { return GrowDur <= 0.01f ? 1f : UnityEngine.Mathf.Clamp01(GrowT / GrowDur); } }
        /// <summary>
        /// Recomputed on every read as a long sum over all reserve slots, so it is 0 when ResSugar
        /// is empty.
        /// </summary>
        public long SugarReserve { get { long s = 0; for (int q = 0; q < ResSugar.Length; q++) s += ResSugar[q]; return s; } }
    }
}
