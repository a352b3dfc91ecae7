/*
 * Builds procedural geometry for a planet's logistics hub, tapered spires, tiled ring slabs and an
 * antimatter converter. Primitives are collected in MeshBuilder instances and each builder is
 * baked into one mesh. BuildStationCore derives every hub dimension from plazaSize and places
 * parts through local helpers that turn plaza-local points by rot. It then wraps the mesh with
 * MakePart and adds box colliders as child objects. BuildSpire, RingSlab and RingAt write into a
 * builder supplied by the caller, and RingAt is shared by the hub and spire code. BuildConverter
 * returns a static mesh and hands back, through an out Transform, a separate child that holds the
 * ring mesh so it can be turned on its own.
 */
using UnityEngine;

namespace ResonanceCore
{
    /// <summary>
    /// 「轨道能源共振环」—— 行星物流总枢纽的程序化主体模型。
    /// <para/>全由原始几何构成，零外部资源：中心空域外的环形甲板、6 片刃翼、3 座联储塔、
    /// 高空冠环及其下拉索与吊灯，另有反物质转换器与尖塔构件。
    /// <para/>渲染：合批材质（HullMat/GlowMat/TrussMat/SolarMat/FxMat/DeckMat）。碰撞体为分部件 BoxCollider。
    /// <para/>局部坐标：Z = 径向「上」。
    /// </summary>
    internal static partial class OrbitalRing
    {
        /// <summary>物流中枢「共振冠冕」：在广场中心生成主体模型，原版站模型不再建立。</summary>
        private static GameObject BuildStationCore(
            Transform root, Vector3 center, Quaternion rot, float plazaSize, int planetId)
        {
            // All radii and heights scale linearly with plazaSize. For plazaSize 100: deck 13–25,
            // blades at r 20 and 33 tall, pods at r 15.8 and 20.2 tall, pads at r 22.8, crown ring
            // r 20 at height 41.5.
            float innerR = plazaSize * 0.13f;
            float outerR = plazaSize * 0.25f;
            float bladeR = plazaSize * 0.2f;
            float podR = plazaSize * 0.158f;
            float padR = plazaSize * 0.228f;
            float bladeH = plazaSize * 0.33f;
            float podH = plazaSize * 0.202f;
            float crownZ = plazaSize * 0.415f;
            float crownR = plazaSize * 0.2f;
            // Pods reuse three of the six blade angles, so every pod stands in line with a blade.
            float[] podAngles = { 90f, 210f, 330f };
            float[] bladeAngles = { 30f, 90f, 150f, 210f, 270f, 330f };
            // Cones, annuli and deck discs get rot plus a 90° turn about X, the same extra turn
            // RingAt gives tori, so their axis follows the plaza normal.
            Quaternion coneRot = rot * Quaternion.Euler(90f, 0f, 0f);
            var parts = new MeshBuilder();

            // Circle and Dir return unrotated plaza-local vectors. Rim and RimAt apply rot, so
            // call sites that use Dir must rotate the result themselves.
            Vector3 Circle(float deg, float r) {
                float a = deg * Mathf.Deg2Rad;
                return new Vector3(Mathf.Cos(a) * r, Mathf.Sin(a) * r, 0f);
            }
            Vector3 Rim(float deg, float r) {
                return rot * Circle(deg, r);
            }
            Vector3 RimAt(float deg, float r, float z) {
                return rot * (Circle(deg, r) + new Vector3(0f, 0f, z));
            }
            Vector3 Dir(float deg) {
                float a = deg * Mathf.Deg2Rad;
                return new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0f);
            }
            // The middle radius is taken 42% of the way from ra to rb. The height is floored at
            // 0.05 so that a zero or reversed z range still gives a valid cone.
            void Taper(Vector3 bc, int mat, float z0, float z1, float ra, float rb) {
                parts.Cone(mat, bc + rot * (Vector3.forward * z0), coneRot, ra, Mathf.Lerp(ra, rb, 0.42f), rb,
                           Mathf.Max(0.05f, z1 - z0), 1, 6, 1f);
            }
            void Disc(Vector3 bc, int mat, float z, float rA, float rB, float thick, int seg) {
                parts.Annulus(mat, bc + rot * (Vector3.forward * z), coneRot, rA, rB, thick, seg);
            }

            // 中心空域外的环形甲板与三道描边环
            parts.Annulus(2, Vector3.zero, coneRot, innerR, outerR, 0.06f, 48);
            // The three outline rings sit 0.032 above the deck, which is 0.06 thick: one at each
            // edge, pulled in by 0.3 and 0.34, and one at mid-radius.
            RingAt(parts, rot, Vector3.zero, innerR + 0.3f, 0.032f, 0.1f, 1, 5);
            RingAt(parts, rot, Vector3.zero, outerR - 0.34f, 0.032f, 0.09f, 1, 5);
            RingAt(parts, rot, Vector3.zero, (innerR + outerR) * 0.5f, 0.028f, 0.055f, 1, 4);

            // 甲板上 12 道径向光条
            for (int k = 0; k < 12; k++) {
                // Each strip is centred at mid-radius and is 1.4 shorter than the deck width,
                // leaving 0.7 at each end. For plazaSize 100 it is 10.6 long and centred at r 19.
                float angle = k * 30f;
                Vector3 dir = Dir(angle);
                // With dir as forward, the box's local Z runs along the radius, so its Z size is
                // the strip length.
                Quaternion q = rot * Quaternion.LookRotation(dir, Vector3.forward);
                parts.Box(1, RimAt(angle, (innerR + outerR) * 0.5f, 0.045f),
                          new Vector3(0.13f, 0.035f, outerR - innerR - 1.4f), q);
            }

            // 6 片刃翼：底座 + 6 节逐渐收窄外倾的翼段 + 顶灯
            for (int k = 0; k < 6; k++) {
                float angle = bladeAngles[k];
                Vector3 bladeBase = Rim(angle, bladeR);
                Vector3 dir = Dir(angle);
                // Here forward is the plaza normal and up is the radial direction. Box Z therefore
                // spans height, Y spans radial depth and X spans tangential width.
                Quaternion q = rot * Quaternion.LookRotation(Vector3.forward, dir);
                parts.Box(2, bladeBase + rot * (Vector3.forward * 0.43f), new Vector3(4.6f, 1.3f, 0.86f), q);
                RingAt(parts, rot, bladeBase, 1.95f, 0.06f, 0.07f, 1, 4);
                for (int j = 0; j < 6; j++) {
                    float u = j / 6f;
                    // The six segments split the height above the 0.9 base. For plazaSize 100: (33
                    // − 0.9) / 6 ≈ 5.35 each, drawn at 94% height to leave visible seams.
                    float segH = (bladeH - 0.9f) / 6f;
                    float segZ = 0.9f + segH * j;
                    // Width narrows on a blended curve. At j = 5, u = 0.833 gives t ≈ 0.733, so
                    // the width is about 1.78, down from 4.2.
                    float width = Mathf.Lerp(4.2f, 0.9f, u * u * 0.72f + u * 0.28f);
                    float depth = Mathf.Lerp(0.7f, 0.2f, u);
                    // Outward lean grows with u², so the lower segments stay upright. At j = 5 the
                    // offset is about 1.81 along the blade's radial direction.
                    float lean = Mathf.Lerp(0f, 2.6f, u * u);
                    Vector3 segCenter = bladeBase + rot * (dir * lean + Vector3.forward * (segZ + segH * 0.5f));
                    parts.Box(0, segCenter, new Vector3(width, depth, segH * 0.94f), q);
                    // A glow spine sits 0.03 outside the segment's outer face. Its offset depends
                    // on depth, so it follows the taper.
                    parts.Box(1, segCenter + rot * (dir * (depth * 0.5f + 0.03f)), new Vector3(0.07f, 0.05f, segH * 0.8f), q);
                    // Only odd segments (j = 1, 3, 5) get an extra glowing crossbar, placed
                    // slightly above the segment centre.
                    if ((j & 1) == 1) {
                        parts.Box(1, segCenter + rot * (dir * (depth * 0.5f + 0.03f) + Vector3.forward * (segH * 0.16f)),
                                  new Vector3(width * 0.42f, 0.05f, segH * 0.15f), q);
                    }
                }
                parts.Sphere(1, RimAt(angle, bladeR + 2.45f, bladeH + 0.28f), 0.26f, 3, 6);
            }

            // 3 座联储塔：锥身 + 顶盖 + 三道箍环 + 顶灯 + 竖向光条
            for (int k = 0; k < 3; k++) {
                float angle = podAngles[k];
                Vector3 podBase = Rim(angle, podR);
                // Each pod is a short plinth tapering 3.1 → 3 up to height 0.62, then a body
                // tapering 2.62 → 1.7 up to podH, with a flat cap on top.
                Taper(podBase, 2, 0f, 0.62f, 3.1f, 3f);
                Taper(podBase, 0, 0.62f, podH, 2.62f, 1.7f);
                Disc(podBase, 5, podH, 0f, 1.95f, 0.16f, 6);
                // Hoops sit at 25%, 50% and 75% of the body, following the body's taper. For podH
                // 20.2 the first is at z ≈ 5.52 with r ≈ 2.39.
                for (int j = 1; j <= 3; j++) {
                    float u = j / 4f;
                    float hoopZ = Mathf.Lerp(0.62f, podH, u);
                    float hoopR = Mathf.Lerp(2.62f, 1.7f, u);
                    Disc(podBase, 2, hoopZ, hoopR * 0.92f, hoopR * 1.14f, 0.14f, 6);
                    RingAt(parts, rot, podBase, hoopR * 1.16f, hoopZ + 0.07f, 0.055f, 1, 4);
                }
                parts.Cone(0, podBase + rot * (Vector3.forward * podH), coneRot, 1.95f, 2.34f, 1.15f, 1.1f, 1, 6, 1f);
                RingAt(parts, rot, podBase, 1.32f, podH + 1.04f, 0.07f, 1, 4);
                parts.Sphere(1, RimAt(angle, podR, podH + 1.32f), 0.3f, 4, 8);
                for (int j = 0; j < 3; j++) {
                    // Light strips are offset 30° from the pod's own angle and spaced 120° apart,
                    // so none faces the hub centre directly.
                    float stripAngle = angle + 30f + 120f * j;
                    Vector3 stripDir = Dir(stripAngle);
                    Quaternion stripRot = rot * Quaternion.LookRotation(Vector3.forward, stripDir);
                    // Each strip sits on 88% of the body radius at mid-height ((2.62 + 1.7) / 2 ×
                    // 0.88 ≈ 1.90), sunk just inside the body surface. Its length is 62% of the
                    // body height.
                    float stripR = Mathf.Lerp(2.62f, 1.7f, 0.5f) * 0.88f;
                    parts.Box(1, podBase + rot * (stripDir * stripR + Vector3.forward * ((0.62f + podH) * 0.5f)),
                              new Vector3(0.1f, 0.04f, (podH - 0.62f) * 0.62f), stripRot);
                }
            }

            // 冠环：主环 + 上下描边环 + 12 个节点
            RingAt(parts, rot, Vector3.zero, crownR, crownZ, 0.72f, 0, 10);
            RingAt(parts, rot, Vector3.zero, crownR, crownZ - 0.46f, 0.09f, 1, 5);
            RingAt(parts, rot, Vector3.zero, crownR, crownZ + 0.46f, 0.09f, 1, 5);
            for (int k = 0; k < 12; k++) {
                // The 15° offset puts the twelve nodes halfway between the blade angles, which are
                // multiples of 30°.
                float angle = k * 30f + 15f;
                Vector3 node = Rim(angle, crownR);
                Taper(node, 2, crownZ - 0.52f, crownZ + 0.52f, 0.95f, 0.95f);
                parts.Sphere(1, Rim(angle, crownR + 0.86f) + rot * (Vector3.forward * crownZ), 0.15f, 3, 6);
                parts.Sphere(1, Rim(angle, crownR - 0.86f) + rot * (Vector3.forward * crownZ), 0.15f, 3, 6);
            }

            // 刃翼顶端到冠环的拉索
            for (int k = 0; k < 6; k++) {
                float angle = bladeAngles[k];
                // Each cable starts just past the blade tip, 0.5 below bladeH, and ends at the
                // node-bottom height −0.52 under the crown ring at the same angle.
                parts.Tube(2, RimAt(angle, bladeR + 2.55f, bladeH - 0.5f), RimAt(angle, crownR, crownZ - 0.52f), 0.085f, 4);
            }

            // 冠环下方的吊灯
            for (int k = 0; k < 6; k++) {
                float angle = bladeAngles[k];
                // Each lamp hangs inward and downward from the crown: from 0.55 inside the ring to
                // 1.2 inside it and 2.3 below it.
                Vector3 hangTop = RimAt(angle, crownR - 0.55f, crownZ - 0.62f);
                Vector3 hangLow = RimAt(angle, crownR - 1.2f, crownZ - 2.3f);
                parts.Tube(2, hangTop, hangLow, 0.045f, 4);
                parts.Cone(0, hangLow + rot * (Vector3.forward * 0.55f), coneRot, 0.3f, 0.46f, 0.62f, 0.55f, 1, 6, 1f);
                parts.Sphere(1, hangLow + rot * (Vector3.forward * -0.02f), 0.26f, 3, 6);
            }

            // 冠环顶部 3 根信标杆
            for (int k = 0; k < 3; k++) {
                // Masts stand at 60°, 180° and 300°, each 30° from a pod. Their height above the
                // crown scales with plazaSize (5.5 for plazaSize 100).
                float angle = 60f + 120f * k;
                Vector3 mastFrom = RimAt(angle, crownR, crownZ + 0.45f);
                Vector3 mastTo = RimAt(angle, crownR, crownZ + plazaSize * 0.055f);
                parts.Tube(2, mastFrom, mastTo, 0.065f, 4);
                parts.Sphere(1, mastTo, 0.18f, 3, 6);
            }

            // 甲板外缘 6 个圆形停机坪
            for (int k = 0; k < 6; k++) {
                // Pads sit at multiples of 60°, midway in angle between neighbouring blades.
                float angle = k * 60f;
                Vector3 pad = Rim(angle, padR);
                Disc(pad, 2, 0.05f, 0f, 1.6f, 0.08f, 12);
                RingAt(parts, rot, pad, 1.66f, 0.11f, 0.09f, 1, 5);
                parts.Sphere(1, pad + rot * (Vector3.forward * 0.24f), 0.15f, 3, 6);
                for (int j = 0; j < 4; j++) {
                    float postAngle = angle + 45f + j * 90f;
                    parts.Box(2, pad + rot * (Dir(postAngle) * 1.78f + Vector3.forward * 0.45f),
                              new Vector3(0.2f, 0.2f, 0.9f),
                              rot * Quaternion.LookRotation(Vector3.forward, Dir(postAngle)));
                }
            }

            // 第一座联储塔到中心空域边缘的栈桥
            float bridgeAngle = podAngles[0];
            // The bridge lies along the first pod's angle, from 3 inside the pod radius to 0.55
            // outside the central opening.
            Vector3 bridgeFrom = RimAt(bridgeAngle, podR - 3f, 0.14f);
            Vector3 bridgeTo = RimAt(bridgeAngle, innerR + 0.55f, 0.14f);
            Vector3 span = bridgeTo - bridgeFrom;
            float spanLength = span.magnitude;
            // The span length is |0.028·plazaSize − 3.55|. For plazaSize between about 109 and 145
            // it is 0.5 or less, so the boxes are skipped. This also avoids LookRotation on a
            // near-zero vector. The end cone and ring below are drawn either way.
            if (spanLength > 0.5f) {
                Quaternion bridgeRot = Quaternion.LookRotation(span.normalized, rot * Vector3.forward);
                Vector3 bridgeMid = (bridgeFrom + bridgeTo) * 0.5f;
                parts.Box(2, bridgeMid, new Vector3(0.88f, 0.24f, spanLength), bridgeRot);
                parts.Box(1, bridgeMid + rot * (Vector3.forward * 0.13f), new Vector3(0.38f, 0.035f, spanLength * 0.92f), bridgeRot);
            }
            parts.Cone(2, Rim(bridgeAngle, innerR + 0.3f), coneRot, 1.2f, 1.1f, 0.95f, 0.34f, 1, 8, 1f);
            RingAt(parts, rot, Rim(bridgeAngle, innerR + 0.3f), 1.05f, 0.34f, 0.06f, 1, 4);

            // The integer first argument of each primitive above is a slot in this array: 0 hull,
            // 1 glow, 2 frame, 3 solar, 4 fx, 5 deck.
            Material[] skin = { HubHullMat(), GlowMat(), HubFrameMat(), SolarMat(), FxMat(), DeckMat() };
            // Mesh and object names carry planetId so each planet's hub stays distinct.
            var obj = MakePart(root, "station-core-" + planetId,
                parts.ToMesh("resonance-station-core-" + planetId), skin);
            obj.transform.localPosition = center;
            obj.transform.localRotation = Quaternion.identity;
            obj.transform.localScale = Vector3.one;

            // 碰撞体分部件：6 片刃翼底座 + 3 座联储塔底座。
            for (int k = 0; k < 6; k++) {
                var lb = new GameObject("station-core-col-blade-" + planetId + "-" + k) { layer = obj.layer };
                lb.transform.SetParent(obj.transform, false);
                // The mesh already holds rot and obj is not turned, so collider children are
                // placed with Rim and turned by rot. They cover only the blade and pod bases, not
                // the tall upper geometry.
                lb.transform.localPosition = Rim(bladeAngles[k], bladeR);
                lb.transform.localRotation = rot * Quaternion.Euler(0f, 0f, bladeAngles[k]);
                var col = lb.AddComponent<BoxCollider>();
                col.center = new Vector3(0f, 0f, 0.64f);
                col.size = new Vector3(4.4f, 1.25f, 1.28f);
            }
            for (int k = 0; k < 3; k++) {
                var lb = new GameObject("station-core-col-pod-" + planetId + "-" + k) { layer = obj.layer };
                lb.transform.SetParent(obj.transform, false);
                lb.transform.localPosition = Rim(podAngles[k], podR);
                lb.transform.localRotation = rot * Quaternion.Euler(0f, 0f, podAngles[k]);
                var col = lb.AddComponent<BoxCollider>();
                col.center = new Vector3(0f, 0f, 0.82f);
                col.size = new Vector3(5.9f, 5.9f, 1.64f);
            }
            // The logged opening diameter subtracts 1 from innerR first. For plazaSize 100 it
            // reads 24.0.
            Plugin.Log.LogInfo("[枢纽] 行星 " + planetId + " 物流中枢「共振冠冕」已生成: 6 刃翼 " + bladeH.ToString("0")
                + " m / 3 联储塔 " + podH.ToString("0") + " m / 冠环 " + crownZ.ToString("0") + " m·r" + crownR.ToString("0.0")
                + " m / 中心空域 Ø" + ((innerR - 1f) * 2f).ToString("0.0") + " m（原版站模型不再建立，逻辑与 UI 仍为原版）");
            return obj;
        }

        // ─────────────────────────────────────────── 程序化构件

        private static void BuildSpire(MeshBuilder b, Vector3 at, Quaternion rot, float h, int idx)
        {
            // 基台：两层底盘 + 主立柱
            float bw = h * 0.155f;
            // The two base blocks stack exactly from 0 to 2.1 and from 2.1 to 3.0, which matches
            // bodyBase.
            b.Box(2, at + rot * new Vector3(0, 0, 1.05f), new Vector3(bw, bw, 2.1f), rot);
            b.Box(0, at + rot * new Vector3(0, 0, 2.55f), new Vector3(bw * 0.8f, bw * 0.8f, 0.9f), rot);

            float bodyBase = 3f;
            // bodyTop is the body length, not an end height. The top tube ends at tipZ + 1.2 = h.
            // For h = 60: body 55.8, tipZ 58.8, radii 3.48 / 2.4 / 0.42.
            float bodyTop = h - bodyBase - 1.2f;
            float rBase = h * 0.058f;
            float rTop = h * 0.04f;
            float rTip = h * 0.007f;

            b.Cone(0, at + rot * new Vector3(0, 0, bodyBase), rot * Quaternion.Euler(90f, 0, 0),
                   rBase, rTop, rTip, bodyTop, 12, 12, 2.0f);

            for (int i = 1; i <= 4; i++)
            {
                float u = i / 5f;
                float h0 = bodyBase + bodyTop * u;
                // The ring radius follows two linear pieces: base to top over the first 42% of
                // height, then top to tip. For h = 60: at u = 0.2, r ≈ 2.97; at u = 0.8, r ≈ 1.10;
                // each gets a 0.2 clearance.
                float rr = Mathf.Lerp(Mathf.Lerp(rBase, rTop, Mathf.Clamp01(u / 0.42f)), rTip, Mathf.Clamp01((u - 0.42f) / 0.58f));
                RingAt(b, rot, at, rr + 0.2f, h0, 0.11f, 2, 6);
            }
            for (int ky = 0; ky < 2; ky++)
            {
                // The two strip columns face opposite ways. idx × 47° turns that pair for each
                // spire, so neighbouring spires differ.
                float ang = (idx * 47f + ky * 180f) * Mathf.Deg2Rad;
                Vector3 radial = new Vector3(Mathf.Cos(ang), Mathf.Sin(ang), 0f);
                for (int k = 0; k < 5; k++)
                {
                    float uu = 0.1f + k * 0.17f;
                    float hh = bodyBase + bodyTop * uu;
                    // The strip radius follows rBase → rTip on uu^0.8 rather than on the ring
                    // profile, plus 0.05 so the strips stand proud of the body.
                    float rr = Mathf.Lerp(rBase, rTip, Mathf.Pow(uu, 0.8f)) + 0.05f;
                    b.Box(1, at + rot * new Vector3(radial.x * rr, radial.y * rr, hh),
                          new Vector3(0.1f, 0.1f, bodyTop * 0.1f),
                          rot * Quaternion.Euler(0f, 0f, ang * Mathf.Rad2Deg));
                }
            }

            float tipZ = bodyBase + bodyTop;
            b.Sphere(1, at + rot * new Vector3(0, 0, tipZ + 0.45f),
                     Mathf.Max(0.34f, h * 0.013f), 5, 10);
            b.Tube(2, at + rot * new Vector3(0, 0, tipZ), at + rot * new Vector3(0, 0, tipZ + 1.2f), 0.09f, 4);
        }

        private static void RingSlab(MeshBuilder b, Quaternion rot, float rIn, float rOut, float zMid, float thick, int seg, int mat)
        {
            // The slab is approximated by seg flat boxes on the mid-radius circle. Each box is
            // radially as wide as the ring and as long as one arc step.
            var cbw = (rIn + rOut) * 0.5f;
            var circum = 2f * Mathf.PI * cbw;
            // Boxes are made 3.5% longer than the arc step so that straight tiles overlap on the
            // curve. For rIn 10, rOut 12, seg 36: step ≈ 1.92, so 1.99 is used.
            var stepW = circum / seg * 1.035f;
            for (int i = 0; i < seg; i++)
            {
                var a = 360f / seg * i * Mathf.Deg2Rad;
                Vector3 p = rot * new Vector3(Mathf.Cos(a) * cbw, Mathf.Sin(a) * cbw, zMid);
                Quaternion q = rot * Quaternion.Euler(0f, 0f, a * Mathf.Rad2Deg);
                b.Box(mat, p, new Vector3(rOut - rIn, stepW, thick), q);
            }
        }

        /// <summary>以 rot 的局部 Z 偏移放置的细环面。</summary>
        private static void RingAt(MeshBuilder b, Quaternion rot, Vector3 center, float radius, float zOffset, float tube, int mat, int minorSeg = 5)
        {
            // The radius and tube are floored at 0.1 and 0.03 so tiny inputs still give a visible
            // torus. The offset is applied along rot's local Z before the torus is placed.
            var trusRot = rot * Quaternion.Euler(90f, 0f, 0f);
            b.TorusAt(mat,
                      center + rot * new Vector3(0f, 0f, zOffset),
                      Mathf.Max(0.1f, radius),
                      Mathf.Max(0.03f, tube),
                      0f, 0f,
                      2f * Mathf.PI,
                      minorSeg,
                      trusRot);
        }


        // ─────────────────────────────────────── 反物质转换器
        /// <summary>
        /// 在广场平面一角安装反物质转换器：方形基座、分段塔身、斜撑与竖杆、通往广场中心的母线，
        /// 以及经 rings 输出的顶部环组。Z 轴为广场法向。
        /// </summary>
        private static GameObject BuildConverter(Transform parent, Vector3 plazaCenter, Quaternion plazaRot,
                                                 float size, float thickness, int planetId, out Transform rings)
        {
            // An out parameter must be assigned before any return. It is replaced by the ring
            // transform once that exists.
            rings = null;
            // The unit size is 11.5% of size, clamped to 5.5–11. Size 40 gives 5.5, and size 100
            // gives 11.
            float rb = Mathf.Clamp(size * 0.115f, 5.5f, 11f);
            Vector3 normal = plazaRot * Vector3.forward;
            // z is measured from the top face of a plaza slab of the given thickness, plus 0.02 so
            // the base does not coincide with that face.
            Vector3 local(float x, float y, float z) => plazaCenter + plazaRot * new Vector3(x, y, z + thickness * 0.5f + 0.02f);
            // At(x) is the tower axis point at height x above a fixed corner (−0.35·size,
            // 0.31·size) of the plaza.
            Vector3 At(float x) => local(-size * 0.35f, size * 0.31f, 0f) + normal * x;

            var b = new MeshBuilder();
            // 两层方形基座
            b.Box(2, At(0.30f), new Vector3(rb * 0.96f, rb * 0.96f, 0.6f), plazaRot);
            b.Box(0, At(0.72f), new Vector3(rb * 0.74f, rb * 0.74f, 0.44f), plazaRot);

            // 三段塔身 + 斜撑 + 竖杆
            b.Tube(0, At(0.95f), At(rb * 1.55f), rb * 0.3f, 8);
            b.Tube(2, At(rb * 1.55f), At(rb * 1.72f), rb * 0.34f, 8);
            b.Tube(0, At(rb * 1.72f), At(rb * 2.10f), rb * 0.27f, 8);
            for (int k = 0; k < 4; k++)
            {
                // Diagonal braces start at 0.44rb off the axis and end at 66% of that offset, so
                // they lean inward toward the tower.
                float a = (90f * k + 45f) * Mathf.Deg2Rad;
                Vector3 o = new Vector3(Mathf.Cos(a) * rb * 0.44f, Mathf.Sin(a) * rb * 0.44f, 0);
                b.Tube(2, At(0.55f) + plazaRot * o, At(rb * 1.66f) + plazaRot * o * 0.66f, Mathf.Max(0.06f, rb * 0.04f), 4);
            }
            for (int k = 0; k < 4; k++)
            {
                // Vertical posts sit on the four axis directions at 0.34rb, between the diagonal
                // braces.
                float a = 90f * k * Mathf.Deg2Rad;
                Vector3 o = new Vector3(Mathf.Cos(a) * rb * 0.34f, Mathf.Sin(a) * rb * 0.34f, 0);
                b.Box(2, At(rb * 1.45f) + plazaRot * o, new Vector3(0.16f, 0.16f, rb * 1.02f), plazaRot);
            }
            b.Tube(2, At(rb * 2.10f), At(rb * 2.52f), rb * 0.19f, 8);
            b.Tube(2, At(rb * 2.52f), At(rb * 2.72f), rb * 0.12f, 8);

            // The bus runs from the tower foot, offset 0.26rb toward +X, to a point at (−0.1·size,
            // 0) near the plaza centre. A block sits 55% of the way along it.
            Vector3 finalTranslator = local(-size * 0.1f, 0f, 0.12f);
            Vector3 frame = local(-size * 0.35f + rb * 0.26f, size * 0.31f, 0.12f);
            b.Tube(2, frame, finalTranslator, 0.34f, 6);
            Vector3 mid = Vector3.Lerp(frame, finalTranslator, 0.55f);
            b.Box(0, mid + normal * 0.16f, new Vector3(1.6f, 1.6f, 0.36f), plazaRot);

            var parts = MakePart(parent, "converter-" + planetId,
                          b.ToMesh("resonance-conv-" + planetId));
            // The rings get their own child object so that turning its transform moves only the
            // rings, not the static converter mesh.
            var rgo = new GameObject("conv-rings-" + planetId);
            rgo.layer = parts.layer;
            rgo.transform.SetParent(parts.transform, false);
            rgo.transform.localPosition = At(rb * 1.42f);
            rgo.transform.localRotation = plazaRot * Quaternion.Euler(90f, 0f, 0f);

            // The ring mesh is built around the origin, so rotating rgo spins the rings about
            // their own centre at tower height 1.42rb.
            var rb2 = new MeshBuilder();
            var trusRot = Quaternion.FromToRotation(Vector3.up, Vector3.forward);
            // 两道环 + 核心球
            rb2.TorusAt(1, Vector3.zero, rb * 0.44f, Mathf.Max(0.05f, rb * 0.03f), 0f, 0f, 2 * Mathf.PI, 4, trusRot);
            rb2.TorusAt(1, Vector3.zero, rb * 0.32f, Mathf.Max(0.04f, rb * 0.022f), rb * 0.10f, 0f, 2 * Mathf.PI, 4, trusRot);
            rb2.Sphere(1, Vector3.zero, rb * 0.19f, 5, 10);
            var rmf = rgo.AddComponent<MeshFilter>(); rmf.sharedMesh = rb2.ToMesh("resonance-conv-rings-" + planetId);
            var rmr = rgo.AddComponent<MeshRenderer>();
            rmr.sharedMaterials = new[] { HullMat(), GlowMat(), TrussMat(), SolarMat(), FxMat(), DeckMat() };
            // Shadows and light and reflection probes are turned off on the ring renderer only;
            // the main converter mesh keeps the settings MakePart gives it.
            rmr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            rmr.receiveShadows = false;
            rmr.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            rmr.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
            rings = rgo.transform;
            // The logged bus length is the frame-to-terminal distance. For size 100 (rb 11) it is
            // about 38.1.
            Plugin.Log.LogInfo("[供电] 行星 " + planetId + " 反物质转换器已安装: 机组尺度 " + rb.ToString("0.0") + " m，母线长度 " + (finalTranslator - frame).magnitude.ToString("0.0") + " m");
            return parts;
        }
    }
}
