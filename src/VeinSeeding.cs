/*
 * Holds the outcome of a vein roll for one planet: tier, quality, stars and a pity flag, plus one
 * VeinSlot per resource with its cluster count, vein count and amount. RollResult derives a
 * cluster total, a per-resource summary line and a text about grown veins from its slots.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace ResonanceCore
{
    //════════════════════════════════════════════════════════════════════
    //  种子判定结果
    //════════════════════════════════════════════════════════════════════
    internal sealed class VeinSlot
    {
        public EVeinType Type;
        public VeinRarity Rarity;
        public int Clusters;      // 簇数
        public int Veins;         // 实际矿脉条数（长大后才确定）
        public long Amount;
    }

    internal sealed class RollResult
    {
        public int Tier;
        public float Quality;
        public int Stars;
        public bool Pity;         // 这颗是否为保底星
        public int ExtraVeins;    // 原版额外加成的矿脉条数
        public long ExtraAmount;  // 原版额外加成的储量
        public readonly List<VeinSlot> Slots = new List<VeinSlot>();

        public int TotalClusters
        {
            // Sum of Clusters over all slots; 0 when there are no slots.
            get { int n = 0; for (int i = 0; i < Slots.Count; i++) n += Slots[i].Clusters; return n; }
        }

        /// <summary>一行摘要：每种资源钻了几簇</summary>
        public string Summary
        {
            get
            {
                var sb = new System.Text.StringBuilder();
                for (int i = 0; i < Slots.Count; i++)
                {
                    if (sb.Length > 0) sb.Append(" · ");
                    // Entries are joined with " · ", so two slots with 3 and 2 clusters give two
                    // name-and-count parts joined by the separator.
                    sb.Append(CoreLogic.VeinName(Slots[i].Type)).Append(' ').Append(Slots[i].Clusters).Append(" 簇");
                }
                return sb.ToString();
            }
        }

        public string GrownText
        {
            get
            {
                int v = 0; long amt = 0;
                for (int i = 0; i < Slots.Count; i++) { v += Slots[i].Veins; amt += Slots[i].Amount; }
                // A vein total of zero, including the no-slot case, reports the roll as not yet
                // placed, whatever the amounts are.
                if (v <= 0) return "尚未落到星球上";
                string s = $"实际 {v} 条矿脉 · 长满后储量 {CoreLogic.Short(amt)}";
                // The extra part appears only when ExtraVeins is positive.
                if (ExtraVeins > 0) s += $"　·　另有原版恒星加成 {ExtraVeins} 条（{CoreLogic.Short(ExtraAmount)}）";
                return s;
            }
        }
    }
}
