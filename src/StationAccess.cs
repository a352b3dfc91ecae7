/*
 * Moves the main player between the planet surface and a platform point by writing its
 * planet-local position and its universe position together, then stopping its motion. GoToStation
 * gets the target point from OrbitalRing, BackToGround drops straight down from the current
 * position, and IsOnStation tells the two apart by distance from the planet center.
 */
using UnityEngine;

namespace ResonanceCore
{
    /// <summary>
    /// 登环：把机甲在地表与环上的广场平台之间直接搬运
    /// （局部坐标 + uPosition 双写）。
    /// </summary>
    internal static class StationAccess
    {
        /// <summary>当前是不是在环上（玩家高度 > realRadius×1.2）</summary>
        public static bool IsOnStation()
        {
            Player pl = GameMain.mainPlayer;
            PlanetData lp = GameMain.localPlanet;
            if (pl == null || lp == null) return false;
            float r = pl.position.magnitude;
            // With realRadius 200, anything farther than 240 from the center counts as on the
            // platform.
            return r > lp.realRadius * 1.2f;
        }

        /// <summary>把机甲送上该星的广场平台（没有广场就送到甲板点）</summary>
        public static bool GoToStation(int planetId)
        {
            Player pl = GameMain.mainPlayer;
            PlanetData lp = GameMain.localPlanet;
            if (pl == null || lp == null) return false;
            // Only the current planet works, because the target point is in that planet's local
            // frame.
            if (lp.id != planetId)
            {
                Plugin.Log.LogWarning($"[登环] 只能在当前所在行星登环（当前 {lp.id}，目标 {planetId}）");
                return false;
            }

            Vector3 station;
            // The plaza point comes first and the deck point is the fallback; if both fail, the
            // method returns false and nothing moves.
            if (!OrbitalRing.GetPlazaPoint(planetId, out station))
                if (!OrbitalRing.GetDeckPoint(planetId, out station))
                {
                    Plugin.Log.LogWarning($"[登环] 行星 {planetId} 还没有广场（环体未建成？）");
                    return false;
                }

            Teleport(pl, lp, station);
            Plugin.Log.LogInfo($"[登环] 已把机甲送到行星 {planetId} 的广场平台: 高度 {station.magnitude - lp.realRadius:0.0} m");
            return true;
        }

        /// <summary>把机甲沿当前方向送回地表</summary>
        public static bool BackToGround()
        {
            Player pl = GameMain.mainPlayer;
            PlanetData lp = GameMain.localPlanet;
            if (pl == null || lp == null) return false;

            Vector3 dir = pl.position.normalized; //当前所在方向
            // A position at the center has no direction, so forward is used instead.
            if (dir.sqrMagnitude < 0.5f) dir = Vector3.forward;
            Vector3 target = dir * (lp.realRadius + 4f); //半径+4米，落地正上方，不卡进地形
            Teleport(pl, lp, target);
            Plugin.Log.LogInfo($"[登环] 已把机甲送回地表: 行星 {lp.id}");
            return true;
        }

        static void Teleport(Player player, PlanetData planet, Vector3 localPos)
        {
            player.position = localPos;
            // uPosition is the same local point, rotated by the planet's current rotation and
            // offset by its universe position, so the two positions agree.
            player.uPosition = planet.uPosition + (VectorLF3)(planet.runtimeRotation * localPos);
            player.movementState = EMovementState.Walk;
            try
            {
                // Velocity is zeroed so no leftover motion carries the player away from the
                // target; errors here are ignored.
                player.controller.velocity = Vector3.zero;
                if (player.controller.rigid != null) player.controller.rigid.velocity = Vector3.zero;
            }
            catch { }
        }
    }
}
