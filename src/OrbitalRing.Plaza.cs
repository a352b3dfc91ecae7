/*
 * Builds an orbital station from three procedural meshes: a circular deck, a square plaza, and a
 * hub ring with spires and gates. Each builder fills a fresh MeshBuilder, turns it into a mesh
 * with ToMesh, wraps it with MakePart under root, adds BoxCollider children on the part's layer,
 * and logs its size. BuildDeck and BuildPlaza compute the same plaza size from bandW, so the
 * deck's rail gap stays matched to the plaza's width. BuildHubTower's rotation and size parameters
 * have the same meaning as BuildPlaza's out values; its center is BuildPlaza's, lifted by half the
 * slab to the slab's top face.
 */
using UnityEngine;

namespace ResonanceCore
{
    internal static partial class OrbitalRing
    {
        /// <summary>
        /// The deck is a band around the origin in the XZ plane. Each segment box uses
        /// LookRotation(radial, up), so its local z is radial (deck depth), local y is world up
        /// (deck width), and local x is tangential (segment length).
        /// </summary>
        private static GameObject BuildDeck(Transform root, float deckR, float bandW, int planetId)
        {
            const int deckSegments = 72;
            // Example with bandW = 10: deckWidth = 6.2 and deckDepth = max(0.55, 0.45) = 0.55. The
            // outer face then sits at deckR, and the box center sits at deckR - 0.275.
            float deckWidth = bandW * 0.62f;
            float deckDepth = Mathf.Max(0.55f, bandW * 0.045f);
            float deckMidR = deckR - deckDepth * 0.5f;
            var mb = new MeshBuilder();

            for (int seg = 0; seg < deckSegments; seg++)
            {
                // The angles divide by 72, the same count as deckSegments, so each segment spans 5
                // degrees.
                float a0 = Mathf.PI * 2f * seg / 72f;
                float a1 = Mathf.PI * 2f * (seg + 1) / 72f;
                float mid = (a0 + a1) * 0.5f;
                Vector3 radial = new Vector3(Mathf.Cos(mid), 0f, Mathf.Sin(mid));
                Quaternion facing = Quaternion.LookRotation(radial, Vector3.up);
                // This is the arc length of one segment, stretched by 4% so that neighbouring
                // boxes overlap and leave no seams at the joints.
                float segLen = deckR * (a1 - a0) * 1.04f;
                mb.Box(5, radial * deckMidR, new Vector3(segLen, deckWidth, deckDepth), facing);
                for (int side = -1; side <= 1; side += 2)
                {
                    // Two thin strips lie 0.03 above the outer surface, at ±31% of the width from
                    // the band's centerline.
                    mb.Box(1, radial * (deckR + 0.03f) + Vector3.up * (side * deckWidth * 0.31f), new Vector3(segLen * 0.84f, deckWidth * 0.045f, 0.05f), facing);
                }
                // Every third segment (24 in all) gets a wider block sunk below the deck's inner
                // face.
                if (seg % 3 == 0)
                {
                    mb.Box(2, radial * (deckMidR - deckDepth * 0.72f), new Vector3(segLen * 0.34f, deckWidth * 1.04f, deckDepth * 0.55f), facing);
                }
            }

            // The outer railing leaves a gap where the plaza sits.
            float plazaSize = Mathf.Clamp(bandW * 7.2f, 56f, 96f);
            // The gap is centered at 90 degrees, the direction (0, 0, 1), which is where
            // BuildPlaza places its slab.
            float gapCenter = Mathf.PI * 0.5f;
            // This is the half-angle the plaza subtends at deckR, plus about 1.5 degrees of
            // margin. Example: size 72 and deckR 500 give atan2(36, 500) ≈ 0.072 rad, so gapHalf ≈
            // 0.098 rad.
            float gapHalf = Mathf.Atan2(plazaSize * 0.5f, deckR) + 0.02617994f;
            float railStart = gapCenter + gapHalf;
            // The arc runs from one edge of the gap, once around the circle, to the other edge, so
            // only the gap is left open.
            float railEnd = gapCenter + Mathf.PI * 2f - gapHalf;
            for (int side = -1; side <= 1; side += 2)
            {
                // With side = ±1, the rails sit at both edges of the band, ±47% of deckWidth along
                // world up.
                float railHeight = side * deckWidth * 0.47f;
                mb.TorusAt(2, Vector3.zero, deckR + 0.62f, 0.085f, railHeight, railStart, railEnd, 4, null);
                for (int post = 0; post < 12; post++)
                {
                    float ang = Mathf.PI * 2f * post / 12f;
                    // Posts fall every 30 degrees, and any post inside the gap is skipped. The
                    // post at exactly 90 degrees (post 3) is always dropped, because its distance
                    // from the gap center is 0.
                    if (Mathf.Abs(Mathf.DeltaAngle(ang * Mathf.Rad2Deg, gapCenter * Mathf.Rad2Deg)) < gapHalf * Mathf.Rad2Deg) continue;
                    Vector3 dir = new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang));
                    mb.Tube(2, dir * deckR + Vector3.up * railHeight, dir * (deckR + 0.62f) + Vector3.up * railHeight, 0.065f, 4);
                }
            }

            for (int spoke = 0; spoke < 12; spoke++)
            {
                float ang = Mathf.PI * 2f * spoke / 12f;
                Vector3 dir = new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang));
                // Each of the 12 spokes runs from just inside the deck's inner face toward the
                // center, ending bandW * 0.23 inside deckR.
                mb.Tube(1, dir * (deckMidR - deckDepth * 0.7f), dir * (deckR - bandW * 0.23f), 0.1f, 5);
            }

            for (int stud = 0; stud < 36; stud++)
            {
                float ang = Mathf.PI * 2f * stud / 36f;
                Vector3 dir = new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang));
                // There are 36 studs, one every 10 degrees, near one edge of the band (+44% of
                // width).
                mb.Sphere(1, dir * (deckR + 0.05f) + Vector3.up * (deckWidth * 0.44f), 0.17f, 3, 6);
            }

            // All visual geometry has to be added before ToMesh. The colliders below are separate
            // child objects and are not part of the mesh.
            GameObject deck = MakePart(root, "deck-" + planetId, mb.ToMesh("resonance-deck-" + planetId));

            // This repeats the visual segment angles so that each collider lines up with its box.
            for (int seg = 0; seg < deckSegments; seg++)
            {
                float a0 = Mathf.PI * 2f * seg / 72f;
                float a1 = Mathf.PI * 2f * (seg + 1) / 72f;
                float mid = (a0 + a1) * 0.5f;
                Vector3 radial = new Vector3(Mathf.Cos(mid), 0f, Mathf.Sin(mid));
                Quaternion facing = Quaternion.LookRotation(radial, Vector3.up);
                // Colliders copy the deck's layer so that they fall into whatever layer MakePart
                // assigned.
                GameObject col = new GameObject("deck-col-" + seg) { layer = deck.layer };
                col.transform.SetParent(deck.transform, false);
                col.transform.localPosition = radial * deckMidR;
                col.transform.localRotation = facing;
                col.transform.localScale = Vector3.one;
                // The collider is 6% longer than the arc (versus 4% for the mesh), so neighbouring
                // colliders overlap. It is also 1.4 times deeper than the deck.
                col.AddComponent<BoxCollider>().size = new Vector3(deckR * (a1 - a0) * 1.06f, deckWidth, deckDepth * 1.4f);
            }

            Plugin.Log.LogInfo("[空间站] 行星 " + planetId + " 甲板已生成: 半径 " + deckR.ToString("0") + " m 宽 " + deckWidth.ToString("0.0") + " m 碰撞段 " + deckSegments + " 层=" + deck.layer);
            return deck;
        }

        /// <summary>
        /// The plaza's local frame has x across, y along world up, and z pointing radially outward.
        /// The top face of the slab sits at standR, just outside the deck surface.
        /// </summary>
        private static GameObject BuildPlaza(Transform root, float deckR, float bandW, int planetId, out Vector3 center, out Quaternion rot, out float size)
        {
            // This must match plazaSize in BuildDeck, or the railing gap will not fit the plaza.
            // For example, bandW 10 gives 72, while bandW 5 clamps up to 56.
            size = Mathf.Clamp(bandW * 7.2f, 56f, 96f);
            // Example with bandW 10: clamp(2.2, 1.6, 3.2) gives a slab 2.2 thick.
            float slab = Mathf.Clamp(bandW * 0.22f, 1.6f, 3.2f);
            float standR = deckR + 0.1f;
            // The slab is centered half its thickness below standR, so its outer face lies exactly
            // at standR = deckR + 0.1.
            float slabMidR = standR - slab * 0.5f;
            Vector3 outward = new Vector3(0f, 0f, 1f);
            // LookRotation with +Z forward and world up gives the identity rotation. Even so,
            // every local offset below is still passed through rot.
            rot = Quaternion.LookRotation(outward, Vector3.up);
            center = outward * slabMidR;
            var mb = new MeshBuilder();

            mb.Box(5, center, new Vector3(size, size, slab), rot);
            // This is a thin inset skin 0.02 above the slab's top face, covering 94% of the width.
            mb.Box(5, center + rot * new Vector3(0f, 0f, slab * 0.5f + 0.02f), new Vector3(size * 0.94f, size * 0.94f, 0.08f), rot);

            for (int line = 1; line <= 7; line++)
            {
                float r = -0.5f + line / 8f;
                mb.Box(0, center + rot * new Vector3(size * r, 0f, slab * 0.5f + 0.07f), new Vector3(0.22f, size * 0.94f, 0.04f), rot);
                mb.Box(0, center + rot * new Vector3(0f, size * r, slab * 0.5f + 0.07f), new Vector3(size * 0.94f, 0.22f, 0.04f), rot);
            }

            // Edge fences: edges 0/1 lie on ±x, edges 2/3 on ±y.
            for (int edge = 0; edge < 4; edge++)
            {
                float sx = edge == 0 ? 1f : edge == 1 ? -1f : 0f;
                float sy = edge == 2 ? 1f : edge == 3 ? -1f : 0f;
                Vector3 edgePos = new Vector3(sx * (size * 0.5f - 0.4f), sy * (size * 0.5f - 0.4f), slab * 0.5f);
                // Example: size 72 gives round(12) = 12 intervals. The loop runs from 0 to
                // postCount inclusive, so there are 13 posts, including both corners.
                int postCount = Mathf.Max(4, Mathf.RoundToInt(size / 6f));
                for (int post = 0; post <= postCount; post++)
                {
                    // along runs from -0.5 to 0.5, so the posts reach both ends of the edge.
                    float along = -0.5f + (float)post / postCount;
                    Vector3 pos = sx != 0f
                        ? new Vector3(sx * (size * 0.5f - 0.4f), size * along, slab * 0.5f)
                        : new Vector3(size * along, sy * (size * 0.5f - 0.4f), slab * 0.5f);
                    mb.Box(2, center + rot * pos, new Vector3(0.26f, 0.26f, 1.35f), rot);
                }
                for (int rail = 0; rail < 2; rail++)
                {
                    // The two rails sit 0.55 and 1.10 above the top face. Only the x and y of
                    // edgePos are used here.
                    float railHeight = 0.55f + rail * 0.55f;
                    mb.Box(2, center + rot * new Vector3(edgePos.x, edgePos.y, slab * 0.5f + railHeight),
                        sx != 0f ? new Vector3(0.16f, size * 0.94f, 0.16f) : new Vector3(size * 0.94f, 0.16f, 0.16f), rot);
                }
            }

            for (int corner = 0; corner < 4; corner++)
            {
                // The corners go (1,1), (-1,1), (-1,-1), (1,-1), which walks once around the
                // square.
                float cx = (corner == 0 || corner == 3) ? 1f : -1f;
                float cy = corner < 2 ? 1f : -1f;
                Vector3 cornerPos = center + rot * new Vector3(cx * size * 0.46f, cy * size * 0.46f, slab * 0.5f);
                // The pillar is 3.4 tall and centered 1.6 above the surface, and its sphere sits
                // at 3.6.
                mb.Box(2, cornerPos + rot * new Vector3(0f, 0f, 1.6f), new Vector3(0.9f, 0.9f, 3.4f), rot);
                mb.Sphere(1, cornerPos + rot * new Vector3(0f, 0f, 3.6f), 0.42f, 4, 8);
            }

            float surfaceZ = slab * 0.5f + 0.1f;
            // Example: size 72 gives a stripe 34.5 from the center. The tiles, lamps and pads
            // below are placed relative to this offset.
            float stripeOffset = size * 0.5f - 1.5f;
            for (int stripe = 0; stripe < 4; stripe++)
            {
                // Stripes 0 and 1 sit at ±x and run along y. Stripes 2 and 3 sit at ±y and run
                // along x.
                bool alongX = stripe < 2;
                float side = stripe % 2 == 0 ? 1f : -1f;
                Vector3 pos = alongX ? new Vector3(side * stripeOffset, 0f, surfaceZ) : new Vector3(0f, side * stripeOffset, surfaceZ);
                Vector3 scale = alongX ? new Vector3(0.16f, size * 0.96f, 0.1f) : new Vector3(size * 0.96f, 0.16f, 0.1f);
                mb.Box(1, center + rot * pos, scale, rot);
            }

            // Example: 72 / 5.5 ≈ 13.1, which gives 13 tiles per edge.
            int tileCount = Mathf.Max(6, Mathf.RoundToInt(size / 5.5f));
            for (int edge = 0; edge < 4; edge++)
            {
                for (int tile = 0; tile < tileCount; tile++)
                {
                    // Adding 0.5 centers each tile in its cell. With 13 tiles, the first center is
                    // at -0.5 + 0.5 / 13 ≈ -0.462.
                    float along = -0.5f + (tile + 0.5f) / tileCount;
                    bool alongX = edge < 2;
                    float side = edge % 2 == 0 ? 1f : -1f;
                    Vector3 pos = alongX
                        ? new Vector3(side * (stripeOffset - 1.1f), size * along, surfaceZ)
                        : new Vector3(size * along, side * (stripeOffset - 1.1f), surfaceZ);
                    Vector3 scale = alongX ? new Vector3(0.9f, 1.6f, 0.09f) : new Vector3(1.6f, 0.9f, 0.09f);
                    // Alternating the first argument by tile parity gives a two-tone pattern along
                    // each edge.
                    mb.Box((tile & 1) == 0 ? 1 : 2, center + rot * pos, scale, rot);
                }
            }

            for (int lamp = 0; lamp < 4; lamp++)
            {
                bool alongX = lamp < 2;
                float side = lamp % 2 == 0 ? 1f : -1f;
                // The lamp bases sit 2.6 inside the stripes (31.9 for size 72). Each one shares
                // its position with a pad ring below.
                Vector3 basePos = alongX
                    ? new Vector3(side * (stripeOffset - 2.6f), 0f, slab * 0.5f)
                    : new Vector3(0f, side * (stripeOffset - 2.6f), slab * 0.5f);
                Vector3 top = basePos + new Vector3(0f, 0f, 6f);
                mb.Tube(2, center + rot * basePos, center + rot * top, 0.2f, 5);
                // The lamps on ±x turn their crossbar 90 degrees about z, so it runs along y. This
                // matches the y offsets of their bulbs.
                mb.Box(2, center + rot * top, new Vector3(1.5f, 0.5f, 0.5f), rot * Quaternion.Euler(0f, 0f, alongX ? 90f : 0f));
                for (int bulbSide = -1; bulbSide <= 1; bulbSide += 2)
                {
                    Vector3 bulb = top + (alongX ? new Vector3(0f, bulbSide * 0.45f, 0.55f) : new Vector3(bulbSide * 0.45f, 0f, 0.55f));
                    mb.Sphere(1, center + rot * bulb, 0.3f, 4, 8);
                }
            }

            float markZ = slab * 0.5f + 0.075f;
            // Example: size 72 gives circleR 28.8, so the two rings have radii 30.8 and 31.7.
            float circleR = size * 0.4f;
            RingAt(mb, rot, center, circleR + 2f, markZ, 0.16f, 1, 5);
            RingAt(mb, rot, center, circleR + 2.9f, markZ, 0.07f, 1, 4);
            for (int tick = 0; tick < 8; tick++)
            {
                float ang = Mathf.PI * 0.25f * tick;
                Vector3 pos = center + rot * new Vector3(Mathf.Cos(ang) * (circleR + 1.15f), Mathf.Sin(ang) * (circleR + 1.15f), markZ);
                // Rotating by ang - 90 degrees turns each tick's local y axis into the radial
                // direction, so each 1 m tick points outward at radius circleR + 1.15.
                mb.Box(1, pos, new Vector3(0.1f, 1f, 0.06f), rot * Quaternion.Euler(0f, 0f, ang * Mathf.Rad2Deg - 90f));
            }

            for (int arrow = 0; arrow < 4; arrow++)
            {
                bool alongX = arrow < 2;
                float side = arrow % 2 == 0 ? 1f : -1f;
                Vector3 pos = alongX ? new Vector3(side * (stripeOffset - 2.2f), 0f, markZ) : new Vector3(0f, side * (stripeOffset - 2.2f), markZ);
                Vector3 scale = alongX ? new Vector3(0.55f, 4.4f, 0.06f) : new Vector3(4.4f, 0.55f, 0.06f);
                mb.Box(1, center + rot * pos, scale, rot);
            }

            for (int pad = 0; pad < 4; pad++)
            {
                bool alongX = pad < 2;
                float side = pad % 2 == 0 ? 1f : -1f;
                // This offset equals the lamp base offset, so each pair of rings circles a lamp
                // pole. The ring height comes from markZ, not from this offset.
                Vector3 offset = alongX ? new Vector3(side * (stripeOffset - 2.6f), 0f, 0f) : new Vector3(0f, side * (stripeOffset - 2.6f), 0f);
                Vector3 padCenter = center + rot * offset;
                RingAt(mb, rot, padCenter, 2.6f, markZ, 0.1f, 1, 5);
                RingAt(mb, rot, padCenter, 1.65f, markZ, 0.06f, 1, 4);
            }

            float underZ = slab * 0.5f;
            // The beams hang under the slab at 47% of the half-size and extend 1.8 below its
            // bottom face.
            for (int edge = 0; edge < 4; edge++)
            {
                float sx = edge == 0 ? 1f : edge == 1 ? -1f : 0f;
                float sy = edge == 2 ? 1f : edge == 3 ? -1f : 0f;
                mb.Box(2, center + rot * new Vector3(sx * size * 0.47f, sy * size * 0.47f, -underZ - 0.9f),
                    sx != 0f ? new Vector3(0.7f, size * 0.94f, 1.8f) : new Vector3(size * 0.94f, 0.7f, 1.8f), rot);
            }

            for (int corner = 0; corner < 4; corner++)
            {
                float cx = (corner == 0 || corner == 3) ? 1f : -1f;
                float cy = corner < 2 ? 1f : -1f;
                Vector3 from = center + rot * new Vector3(cx * size * 0.47f, cy * size * 0.47f, -underZ);
                // Each brace runs from a corner beam, past the center, to a point 30% toward the
                // opposite corner, slab * 2.2 below the bottom face.
                Vector3 to = center + rot * new Vector3(-cx * size * 0.3f, -cy * size * 0.3f, -underZ - slab * 2.2f);
                mb.Tube(2, from, to, 0.34f, 4);
            }

            for (int strip = 0; strip < 4; strip++)
            {
                bool alongX = strip < 2;
                float side = strip % 2 == 0 ? 1f : -1f;
                Vector3 pos = alongX ? new Vector3(side * (size * 0.47f), 0f, -underZ - 1.72f) : new Vector3(0f, side * (size * 0.47f), -underZ - 1.72f);
                Vector3 scale = alongX ? new Vector3(0.12f, size * 0.88f, 0.06f) : new Vector3(size * 0.88f, 0.12f, 0.06f);
                mb.Box(1, center + rot * pos, scale, rot);
            }

            GameObject plaza = MakePart(root, "plaza-" + planetId, mb.ToMesh("resonance-plaza-" + planetId));
            GameObject slabCol = new GameObject("plaza-col-" + planetId) { layer = plaza.layer };
            slabCol.transform.SetParent(plaza.transform, false);
            slabCol.transform.localPosition = center;
            slabCol.transform.localRotation = rot;
            // The slab collider is 1.25 times the slab's thickness, so it extends 0.125 slab past
            // each face.
            slabCol.AddComponent<BoxCollider>().size = new Vector3(size, size, slab * 1.25f);

            for (int edge = 0; edge < 4; edge++)
            {
                float sx = edge == 0 ? 1f : edge == 1 ? -1f : 0f;
                float sy = edge == 2 ? 1f : edge == 3 ? -1f : 0f;
                GameObject railCol = new GameObject("plaza-rail-" + edge) { layer = plaza.layer };
                railCol.transform.SetParent(plaza.transform, false);
                railCol.transform.localPosition = center + rot * new Vector3(sx * size * 0.49f, sy * size * 0.49f, slab * 0.5f + 0.9f);
                railCol.transform.localRotation = rot;
                // Each rail collider spans about 0.05 below the top face to 1.85 above it. This
                // covers both rail heights (0.55 and 1.10).
                railCol.AddComponent<BoxCollider>().size = sx != 0f ? new Vector3(0.6f, size, 1.9f) : new Vector3(size, 0.6f, 1.9f);
            }

            Plugin.Log.LogInfo("[空间站] 行星 " + planetId + " 广场已生成: " + size.ToString("0") + " x " + size.ToString("0") + " m 板厚 " + slab.ToString("0.0") + " m 离地 " + (standR - 1f).ToString("0") + "… 站立面半径 " + standR.ToString("0.0") + " m");
            return plaza;
        }

        /// <summary>
        /// Geometry is built around the origin with every offset multiplied by rot, then placed by
        /// setting the tower's position to center; the tower itself is not turned again.
        /// </summary>
        private static GameObject BuildHubTower(Transform root, Vector3 center, Quaternion rot, float plazaSize, int planetId)
        {
            // Example: plazaSize 72 gives outerR 28.44, innerR 19.44, coreR 16.2 and midR 23.94.
            float outerR = plazaSize * 0.395f;
            float innerR = plazaSize * 0.27f;
            float coreR = plazaSize * 0.225f;
            float midR = (innerR + outerR) * 0.5f;
            var mb = new MeshBuilder();

            // The arguments -0.715 and 1.55 satisfy -0.715 + 1.55 / 2 = 0.06, the same height that
            // spires are based at and that the log reports for the deck surface.
            RingSlab(mb, rot, innerR, outerR, -0.715f, 1.55f, 24, 5);
            RingSlab(mb, rot, innerR + 0.7f, outerR - 0.7f, 0f, 0.16f, 24, 5);

            for (int rib = 0; rib < 48; rib++)
            {
                float ang = Mathf.PI * 2f * rib / 48f;
                Vector3 pos = rot * new Vector3(Mathf.Cos(ang) * midR, Mathf.Sin(ang) * midR, 0.07f);
                // Rotating by ang turns local x radial, so each rib is 0.16 wide radially and
                // outerR - innerR - 1.4 long along the tangent.
                mb.Box(2, pos, new Vector3(0.16f, outerR - innerR - 1.4f, 0.05f), rot * Quaternion.Euler(0f, 0f, ang * Mathf.Rad2Deg));
            }

            RingAt(mb, rot, Vector3.zero, outerR + 0.03f, -0.24000001f, 0.26f, 2, 5);
            RingAt(mb, rot, Vector3.zero, outerR + 0.06f, -0.79f, 0.11f, 1, 5);
            RingAt(mb, rot, Vector3.zero, innerR - 0.04f, -0.24000001f, 0.24f, 2, 5);

            for (int bay = 0; bay < 10; bay++)
            {
                // Ten bays sit every 36 degrees, offset by 0.13 rad, at z = -2.79. Their boxes use
                // rotation ang, so their long x side is radial.
                float ang = Mathf.PI * 2f * bay / 10f + 0.13f;
                Vector3 pos = rot * new Vector3(Mathf.Cos(ang) * midR, Mathf.Sin(ang) * midR, -2.79f);
                Quaternion bayRot = rot * Quaternion.Euler(0f, 0f, ang * Mathf.Rad2Deg);
                mb.Box(2, pos, new Vector3(outerR - innerR - 2.4f, 3.4f, 2.6f), bayRot);
                Vector3 inner = rot * new Vector3(Mathf.Cos(ang) * (midR - 4.2f), Mathf.Sin(ang) * (midR - 4.2f), -1.49f);
                // Each tube starts 1.2 further along -z from the bay center and ends 4.2 inward of
                // midR at z = -1.49.
                mb.Tube(2, pos - rot * new Vector3(0f, 0f, 1.2f), inner, 0.26f, 4);
            }

            RingAt(mb, rot, Vector3.zero, outerR - 1.6f, -3.89f, 0.2f, 1, 5);
            RingAt(mb, rot, Vector3.zero, innerR + 1.4f, -3.69f, 0.16f, 1, 5);
            RingAt(mb, rot, Vector3.zero, coreR, 0.17999999f, 0.2f, 1, 5);
            RingAt(mb, rot, Vector3.zero, coreR - 0.8f, 0.4f, 0.09f, 1, 5);
            RingAt(mb, rot, Vector3.zero, innerR + 2.2f, 0.089999996f, 0.09f, 1, 4);
            RingAt(mb, rot, Vector3.zero, midR, 0.089999996f, 0.07f, 1, 4);
            RingAt(mb, rot, Vector3.zero, outerR - 2.2f, 0.089999996f, 0.09f, 1, 4);

            for (int tick = 0; tick < 8; tick++)
            {
                float ang = Mathf.PI * 0.25f * tick + Mathf.PI * 0.125f;
                Vector3 pos = rot * new Vector3(Mathf.Cos(ang) * midR, Mathf.Sin(ang) * midR, 0.089999996f);
                mb.Box(1, pos, new Vector3(0.1f, 4.8f, 0.05f), rot * Quaternion.Euler(0f, 0f, ang * Mathf.Rad2Deg - 90f));
            }

            float[] spireAngles = new float[] { 30f, 120f, 210f, 300f };
            // The heights pair with spireAngles by index. The collider loop reuses both arrays,
            // and the log's fixed 34~52 range is the minimum and maximum of this array.
            float[] spireHeights = new float[] { 46f, 34f, 52f, 40f };
            for (int spire = 0; spire < 4; spire++)
            {
                float ang = spireAngles[spire] * Mathf.Deg2Rad;
                Vector3 pos = rot * new Vector3(Mathf.Cos(ang) * midR, Mathf.Sin(ang) * midR, 0.06f);
                Quaternion spireRot = rot * Quaternion.Euler(0f, 0f, spireAngles[spire]);
                BuildSpire(mb, pos, spireRot, spireHeights[spire], spire);
            }

            // Example: plazaSize 72 gives gateDepth 4.68.
            float gateDepth = plazaSize * 0.065f;
            for (int gate = 0; gate < 4; gate++)
            {
                // The gates sit at 75, 165, 255 and 345 degrees, each midway between two
                // neighbouring spires.
                float ang = (75f + 90f * gate) * Mathf.Deg2Rad;
                Vector3 dir = new Vector3(Mathf.Cos(ang), Mathf.Sin(ang), 0f);
                Quaternion gateRot = rot * Quaternion.Euler(0f, 0f, ang * Mathf.Rad2Deg - 90f);
                // Rotating by ang - 90 makes the gate's local y radial. The bridge, gateDepth
                // long, is centered so that it spans from 0.4 inside outerR to gateDepth - 0.4
                // beyond it.
                Vector3 bridge = rot * new Vector3(dir.x * (outerR + gateDepth * 0.5f - 0.4f), dir.y * (outerR + gateDepth * 0.5f - 0.4f), -0.56f);
                mb.Box(0, bridge, new Vector3(plazaSize * 0.058f, gateDepth, 1.15f), gateRot);
                mb.Box(2, bridge - rot * new Vector3(dir.x * (gateDepth * 0.3f), dir.y * (gateDepth * 0.3f), 0f), new Vector3(plazaSize * 0.05f, 0.7f, 1.9f), gateRot);
                Vector3 gatePos = rot * new Vector3(dir.x * (outerR + gateDepth), dir.y * (outerR + gateDepth), -0.56f);
                mb.Box(0, gatePos, new Vector3(plazaSize * 0.07f, 3.2f, 1f), gateRot);
                mb.Box(2, gatePos + rot * new Vector3(0f, 0f, -0.85f), new Vector3(plazaSize * 0.04f, 2.4f, 1.5f), gateRot);
                RingAt(mb, rot, gatePos + rot * new Vector3(0f, 0f, 0.3f), 1.05f, 0f, 0.1f, 1, 5);
                mb.Sphere(1, gatePos + rot * new Vector3(0f, 0f, 1.55f), 0.4f, 4, 8);
                mb.Tube(2, gatePos + rot * new Vector3(0f, 0f, 0.9f), gatePos + rot * new Vector3(0f, 0f, 1.4f), 0.1f, 4);
            }

            for (int light = 0; light < 24; light++)
            {
                float ang = Mathf.PI * 2f * light / 24f;
                Vector3 dir = new Vector3(Mathf.Cos(ang), Mathf.Sin(ang), 0f);
                // There are 24 lights, one every 15 degrees, 0.18 outside outerR.
                mb.Sphere(1, rot * (dir * (outerR + 0.18f) + new Vector3(0f, 0f, -0.099999994f)), 0.24f, 3, 6);
            }

            GameObject tower = MakePart(root, "hub-tower-" + planetId, mb.ToMesh("resonance-hub-" + planetId));
            tower.transform.localPosition = center;
            tower.transform.localRotation = Quaternion.identity;
            tower.transform.localScale = Vector3.one;

            GameObject colRoot = new GameObject("hub-col-" + planetId);
            colRoot.layer = tower.layer;
            colRoot.transform.SetParent(tower.transform, false);
            colRoot.transform.localPosition = Vector3.zero;
            colRoot.transform.localRotation = Quaternion.identity;
            // Only the four spires get colliders in this method. The ring surface, bays and gates
            // have none here.
            for (int spire = 0; spire < 4; spire++)
            {
                float ang = spireAngles[spire] * Mathf.Deg2Rad;
                GameObject col = new GameObject("hub-col-" + spire) { layer = tower.layer };
                col.transform.SetParent(colRoot.transform, false);
                col.transform.localPosition = rot * new Vector3(Mathf.Cos(ang) * midR, Mathf.Sin(ang) * midR, 0.06f + spireHeights[spire] * 0.5f);
                col.transform.localRotation = rot * Quaternion.Euler(0f, 0f, spireAngles[spire]);
                // Each box is centered at half the spire's height, with a square cross-section 16%
                // of that height. For example, a 52 m spire gives an 8.32 by 8.32 by 52 box.
                col.AddComponent<BoxCollider>().size = new Vector3(spireHeights[spire] * 0.16f, spireHeights[spire] * 0.16f, spireHeights[spire]);
            }

            Plugin.Log.LogInfo("[空间站] 行星 " + planetId + " 轨道枢纽要塞已生成: 外径 " + (outerR * 2f).ToString("0") + " m 内径 " + (innerR * 2f).ToString("0") + " m 塔高 34~52 m 甲板面 +" + 0.06f.ToString("0.00") + " m（与广场同面，可站立走动）");
            return tower;
        }
    }
}
