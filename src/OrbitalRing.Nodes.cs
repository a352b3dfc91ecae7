/*
 * Generates low-poly ring decoration geometry entirely in code, scaled from the size, radius and
 * band-width arguments. The Append methods add boxes, tubes, spheres and tori into a MeshBuilder
 * the caller owns, so several parts can merge into one mesh. AppendLogisticsCenter finishes with
 * AppendLogiDeck, which places two ships through AppendDockedShip. The Build methods instead make
 * their own MeshBuilder and bake it with ToMesh under a name carrying the planet id. They attach
 * the result to a new GameObject parented under the given transform on that parent's layer, with
 * shadows and light and reflection probes turned off.
 */
using UnityEngine;

namespace ResonanceCore {
    internal static partial class OrbitalRing
    {
        // Weld flash: a glowing point with eight radial spokes, hidden until activated.
        private static GameObject BuildWeldFlash(Transform parent, float size, int planetId)
        {
            MeshBuilder b = new MeshBuilder();
            b.Sphere(4, Vector3.zero, size * 0.16f, 5, 8);       // molten glow point

            for (int i = 0; i < 8; i++) // centre hub + 8 radial spokes, so it reads as a weld node
            {
                // Spokes are spaced 45° apart: i = 2 gives a = π/2 and dir = (0, 0, 1).
                float a = Mathf.PI * 2f * i / 8f;
                Vector3 dir = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                // Each spoke starts at 0.1·size, inside the 0.16·size glow sphere, so it emerges
                // from the glow without a gap, and reaches out to 0.44·size.
                b.Tube(4, dir * (size * 0.1f), dir * (size * 0.44f), size * 0.022f, 3);
            }

            GameObject go = new GameObject("weld-" + planetId);
            go.layer = parent.gameObject.layer;
            // With worldPositionStays false, the local values set below are relative to the
            // parent, so the flash sits at the parent's origin.
            go.transform.SetParent(parent, false);
            go.transform.localPosition = Vector3.zero;
            go.transform.localRotation = Quaternion.identity;
            go.transform.localScale = Vector3.one;
            go.AddComponent<MeshFilter>().sharedMesh = b.ToMesh("resonance-weld-" + planetId);
            MeshRenderer r = go.AddComponent<MeshRenderer>();
            // Unity draws submesh i with sharedMaterials[i], so the order of this array matters;
            // every MeshBuilder call above passes 4.
            r.sharedMaterials = new Material[] { HullMat(), GlowMat(), TrussMat(), SolarMat(), WeldMat(), DeckMat() };
            // The flash neither casts nor receives shadows and ignores light and reflection
            // probes.
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            r.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            r.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
            // Returned inactive: it stays hidden until SetActive(true) is called on it.
            go.SetActive(false);
            return go;
        }

        // Energy centre: two machine cabinets either side of a central core sphere, ringed by tori and struts,
        // with two short service bridges, a raised dock mast and an emitter plate underneath.
        private static void AppendEnergyCenter(MeshBuilder b, float radius, float len)
        {
            // Two square ribbed machine cabinets, one each side of the centre.
            Vector3 p = new Vector3(radius, 0f, 0f);
            // Everything scales with len; with len = 1 the cabinets are centred 0.56 either side
            // of p and span 0.10 to 1.02 from it.
            float cbw = len;                                      // cabinet width
            b.Box(0, p + new Vector3(cbw * 0.56f, 0f, 0f), new Vector3(cbw * 0.92f, cbw * 0.72f, cbw * 0.92f), Quaternion.identity);
            b.Box(0, p - new Vector3(cbw * 0.56f, 0f, 0f), new Vector3(cbw * 0.92f, cbw * 0.72f, cbw * 0.92f), Quaternion.identity);
            // Cabinet ribs, status lights and hatches.
            for (int side = -1; side <= 1; side += 2)
            {
                // Ribs sit at offsets 0.28, 0.56 and 0.84 per side and are 0.76 tall by 0.96 deep,
                // against the cabinet's 0.72 by 0.92, so they stand proud of its faces.
                for (int i = -1; i <= 1; i++) b.Box(2, p + new Vector3(side * cbw * 0.56f + i * cbw * 0.28f, 0f, 0f), new Vector3(cbw * 0.05f, cbw * 0.76f, cbw * 0.96f), Quaternion.identity);
                // Status lights are centred at y −0.37 with height 0.02, just under the cabinet
                // floor at −0.36.
                for (int i = -1; i <= 1; i++) b.Box(1, p + new Vector3(side * cbw * 0.56f + i * cbw * 0.22f, -cbw * 0.37f, 0f), new Vector3(cbw * 0.12f, cbw * 0.02f, cbw * 0.12f), Quaternion.identity);
                // The hatch at y 0.4 with height 0.1 spans 0.35 to 0.45, across the cabinet top at
                // 0.36.
                b.Box(2, p + new Vector3(side * cbw * 0.4f, cbw * 0.4f, cbw * 0.12f), new Vector3(cbw * 0.3f, cbw * 0.1f, cbw * 0.34f), Quaternion.identity);
            }
            // Two bars at y ±0.4, 1.12 wide, reach ±0.56 from p, which is cabinet centre to
            // cabinet centre.
            for (int edge = -1; edge <= 1; edge += 2)
                b.Box(2, p + Vector3.up * (edge * cbw * 0.4f), new Vector3(cbw * 1.12f, cbw * 0.1f, cbw * 0.26f), Quaternion.identity);
            // Central core sphere with its rings.
            b.Sphere(1, p, cbw * 0.34f, 10, 18);
            for (int i = 0; i < 4; i++)
            {
                // Even i roll the torus 90° about z and odd i leave it unrolled, while yaw steps
                // 45°, giving (0,0,90), (0,45,0), (0,90,90) and (0,135,0).
                Quaternion q = Quaternion.Euler(0f, i * 45f, i % 2 == 0 ? 90f : 0f);
                b.TorusAt(2, p, cbw * 0.52f, cbw * 0.042f, 0f, 0f, Mathf.PI * 2f, 5, q);
            }
            b.TorusAt(1, p, cbw * 0.44f, cbw * 0.026f, 0f, 0f, Mathf.PI * 2f, 4, null);
            for (int i = 0; i < 6; i++)
            {
                // Six fins sit every 60° around the core.
                float a = Mathf.PI / 3f * i;
                Vector3 outward = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                // LookRotation turns local +z onto outward, so with the boxes rotated by it their
                // z sizes (0.50, 0.52, 0.28) run radially.
                Quaternion rot = Quaternion.LookRotation(outward, Vector3.up);
                b.Box(0, p + outward * (cbw * 0.58f), new Vector3(cbw * 0.08f, cbw * 0.30f, cbw * 0.50f), rot);
                b.Box(2, p + outward * (cbw * 0.58f) + Vector3.up * (cbw * 0.16f), new Vector3(cbw * 0.10f, cbw * 0.04f, cbw * 0.52f), rot);
                b.Box(1, p + outward * (cbw * 0.80f), new Vector3(cbw * 0.045f, cbw * 0.09f, cbw * 0.28f), rot);
            }
            // Service bridges off both sides of the core, each ending in a small port.
            for (int e = -1; e <= 1; e += 2)
            {
                // Bridges run along ±z from 0.44·len to 1.04·len from the core, with a port block
                // and a light on top at the far end.
                Vector3 port = p + new Vector3(0f, 0f, e * cbw * 0.44f);
                Vector3 far = port + new Vector3(0f, 0f, e * cbw * 0.60f);
                b.Tube(2, port, far, cbw * 0.048f, 6);
                b.Box(0, far, new Vector3(cbw * 0.34f, cbw * 0.14f, cbw * 0.10f), Quaternion.identity);
                b.Box(1, far + Vector3.up * (cbw * 0.09f), new Vector3(cbw * 0.10f, cbw * 0.03f, cbw * 0.10f), Quaternion.identity);
            }
            // Raised dock mast.
            Vector3 dockMastBase = p + new Vector3(cbw * 0.34f, cbw * 0.46f, 0f);
            // The mast leans outward from above the +x cabinet: base (0.34, 0.46) to anchor (0.60,
            // 1.12) relative to p with len = 1.
            Vector3 dockMastTop = dockMastBase + new Vector3(cbw * 0.26f, cbw * 0.66f, 0f);
            b.Tube(2, dockMastBase, dockMastTop, cbw * 0.04f, 6);
            // Euler(90,0,0) tilts the ring 90° about x; the sphere and cube stack on the same
            // anchor.
            b.TorusAt(0, dockMastTop, cbw * 0.15f, cbw * 0.03f, 0f, 0f, Mathf.PI * 2f, 4, Quaternion.Euler(90f, 0f, 0f));
            b.Sphere(1, dockMastTop, cbw * 0.075f, 5, 10);
            b.Box(1, dockMastTop + Vector3.up * (cbw * 0.10f), new Vector3(cbw * 0.06f, cbw * 0.06f, cbw * 0.06f), Quaternion.identity);
            // Field emitter plate under the core.
            b.Box(1, p + new Vector3(0f, -cbw * 0.44f, 0f), new Vector3(cbw * 0.44f, cbw * 0.05f, cbw * 0.54f), Quaternion.identity);
            // The second plate is 0.03 lower, thinner and wider (0.52 by 0.62 against 0.44 by
            // 0.54), so it shows as a rim around the first.
            b.Box(2, p + new Vector3(0f, -cbw * 0.47f, 0f), new Vector3(cbw * 0.52f, cbw * 0.03f, cbw * 0.62f), Quaternion.identity);
        }

        // Logistics centre: a central column with side rails, two deck tiers, a grid of cargo pods above and
        // below, masts with dishes, a side pad, a downward sensor mast and the command deck on top.
        private static void AppendLogisticsCenter(MeshBuilder b, float radius, float len)
        {
            // This is the mirror of AppendEnergyCenter, which puts its centre at +radius on x;
            // both take len as their unit.
            Vector3 bp = new Vector3(-radius, 0f, 0f);            // hub centre in centre's frame
            float L = len;
            b.Box(0, bp, new Vector3(L * 1.62f, L * 0.5f, L * 0.76f), Quaternion.identity);  // central column
            for (int e = -1; e <= 1; e += 2)
            {
                // Side rails.
                b.Box(2, bp + new Vector3(0f, 0f, e * L * 0.38f), new Vector3(L * 1.46f, L * 0.07f, L * 0.05f), Quaternion.identity);
                // Inner rails at z ±0.30 lie along the column top at y 0.25, half its 0.5 height;
                // the outer rails at z ±0.38 lie on its front and back faces.
                b.Box(1, bp + new Vector3(0f, L * 0.25f, e * L * 0.30f), new Vector3(L * 1.30f, L * 0.02f, L * 0.04f), Quaternion.identity);
            }
            // Upper and lower deck tiers.
            for (int e = -1; e <= 1; e += 2)
            {
                // Tier decks sit at y ±0.44·L, each with edge rails at z ±0.34·L.
                Vector3 pylonBase = bp + Vector3.up * (e * L * 0.44f);
                b.Box(2, pylonBase, new Vector3(L * 1.46f, L * 0.06f, L * 0.70f), Quaternion.identity);
                for (int f = -1; f <= 1; f += 2)                      // deck external-edge rails
                    b.Box(2, pylonBase + new Vector3(0f, 0f, f * L * 0.34f), new Vector3(L * 1.48f, L * 0.09f, L * 0.04f), Quaternion.identity);
            }
            // Cargo pods: a 3x3 grid above and below the column, each with four small corner fittings.
            for (int e = -1; e <= 1; e += 2)
            {
                for (int i = -1; i <= 1; i++)
                {
                    for (int j = -1; j <= 1; j++)
                    {
                        // Two layers of 3 × 3 give 18 pods, spaced 0.44·L in x and 0.23·L in z at
                        // y ±0.3·L.
                        Vector3 pp = bp + new Vector3(i * L * 0.44f, e * L * 0.3f, j * L * 0.23f);
                        b.Box(0, pp, new Vector3(L * 0.34f, L * 0.25f, L * 0.19f), Quaternion.identity);
                        // Fittings sit at x ±0.16·L and z ±0.085·L on the pod face pointing away
                        // from the column (e·0.11·L in y).
                        for (int sgn = -1; sgn <= 1; sgn += 2)
                            for (int ar = -1; ar <= 1; ar += 2)
                                b.Box(2, pp + new Vector3(sgn * L * 0.16f, e * L * 0.11f, ar * L * 0.085f), new Vector3(L * 0.05f, L * 0.04f, L * 0.04f), Quaternion.identity);
                        // C# % keeps the sign, so this holds when i + j + e is −3, 0 or 3. For e =
                        // 1 that is (i, j) = (−1, 0), (0, −1), (1, 1); for e = −1 it is (1, 0),
                        // (0, 1), (−1, −1). Six pods get a light, placed 0.14·L above their centre
                        // in both layers.
                        if ((i + j + e) % 3 == 0)
                            b.Box(1, pp + Vector3.up * (L * 0.14f), new Vector3(L * 0.09f, L * 0.025f, L * 0.09f), Quaternion.identity);
                    }
                }
            }
            // A bar 1.52·L long crosses the top at y 0.6·L.
            b.Box(2, bp + new Vector3(0f, L * 0.6f, 0f), new Vector3(L * 1.52f, L * 0.05f, L * 0.05f), Quaternion.identity);
            // Small port mast: cap block, thin mast and a light.
            Vector3 portMast = bp + new Vector3(L * 0.30f, L * 0.55f, 0f);
            b.Box(2, portMast, new Vector3(L * 0.16f, L * 0.1f, L * 0.14f), Quaternion.identity);
            b.Tube(2, bp + new Vector3(L * 0.30f, L * 0.5f, 0f), bp + new Vector3(L * 0.30f, L * 0.2f, 0f), L * 0.012f, 4);
            b.Box(1, bp + new Vector3(L * 0.30f, L * 0.18f, 0f), new Vector3(L * 0.10f, L * 0.03f, L * 0.10f), Quaternion.identity);
            for (int e = -1; e <= 1; e += 2)
            {
                // For e = 1 the mast runs from y 0.6·L up to 0.9·L, and for e = −1 it mirrors
                // downward, with a ring and sphere at each tip.
                Vector3 mastTop = bp + Vector3.up * (e * L * 0.6f);
                Vector3 tip = mastTop + Vector3.up * (e * L * 0.3f);
                b.Tube(2, mastTop, tip, L * 0.045f, 6);
                b.TorusAt(1, tip, L * 0.09f, L * 0.022f, 0f, 0f, Mathf.PI * 2f, 4, Quaternion.Euler(90f, 0f, 0f));
                b.Sphere(1, tip, L * 0.06f, 5, 10);
            }
            // The side arm starts at x −0.84·L, just past the column's −0.81 face, and ends 0.3·L
            // further out at the sphere.
            Vector3 left = bp - new Vector3(L * 0.84f, 0f, 0f);
            Vector3 pad = left - new Vector3(L * 0.3f, 0f, 0f);
            b.Tube(2, left, pad, L * 0.045f, 6);
            b.Sphere(1, pad, L * 0.06f, 5, 10);
            Vector3 sensorMast = bp + new Vector3(L * 0.25f, -L * 0.56f, 0f);
            // The sensor mast slants down and out from (0.25, −0.56) to (0.55, −1.02) in units of
            // L.
            Vector3 sensorTip = sensorMast + new Vector3(L * 0.30f, -L * 0.46f, 0f);
            b.Tube(2, sensorMast, sensorTip, L * 0.032f, 5);                 // thinner sensor mast downward
            b.Box(0, sensorTip, new Vector3(L * 0.17f, L * 0.11f, L * 0.17f), Quaternion.identity);
            b.Box(1, sensorTip - new Vector3(0f, L * 0.09f, 0f), new Vector3(L * 0.09f, L * 0.03f, L * 0.09f), Quaternion.identity);
            b.Box(1, bp - new Vector3(0f, L * 0.36f, 0f), new Vector3(L * 1.34f, L * 0.045f, L * 0.1f), Quaternion.identity);
            // The deck is placed from bp, so moving the hub moves the deck, its braces and its
            // ships with it.
            AppendLogiDeck(b, bp, L);                                           // command deck
        }

        // Command deck: deck body with rails and slats, four landing pads with two docked ships, a dish mast,
        // diagonal braces down to the hub and two side light panels.
        private static void AppendLogiDeck(MeshBuilder b, Vector3 at, float L)
        {
            // Deck centre c sits 0.92·L above the hub; pads, ships and the dish mast are
            // positioned from c, while braces and side panels use at.
            float dy = L * 0.92f;
            Vector3 c = at + Vector3.up * dy;
            b.Box(0, c, new Vector3(L * 2.35f, L * 0.14f, L * 1.7f), Quaternion.identity);            // roomier command-hub body
            for (int e = -1; e <= 1; e += 2)
            {
                // Edge rails at z ±0.86 and x ±1.19 lie just beyond the body's half sizes of 0.85
                // and 1.175.
                b.Box(2, c + new Vector3(0f, L * 0.09f, e * L * 0.86f), new Vector3(L * 2.4f, L * 0.1f, L * 0.08f), Quaternion.identity);
                b.Box(2, c + new Vector3(e * L * 1.19f, L * 0.09f, 0f), new Vector3(L * 0.08f, L * 0.1f, L * 1.74f), Quaternion.identity);
                b.Box(1, c + new Vector3(0f, L * 0.10f, e * L * 0.8f), new Vector3(L * 2.2f, L * 0.018f, L * 0.03f), Quaternion.identity);
            }
            // Nine slats, i = −4..4 at 0.24·L spacing, span ±0.96·L in x.
            for (int i = -4; i <= 4; i++) b.Box(2, c + new Vector3(i * L * 0.24f, L * 0.075f, 0f), new Vector3(L * 0.028f, L * 0.012f, L * 1.56f), Quaternion.identity);
            // Four landing pads.
            float[,] rows = new float[,] { { -0.6f, -0.4f }, { 0.34f, -0.4f }, { -0.6f, 0.4f }, { 0.34f, 0.4f } };
            // rows holds (x, z) in units of L for four pads: two at x −0.6 and two at 0.34, each
            // at z ±0.4.
            for (int i = 0; i < 4; i++)
            {
                Vector3 p = c + new Vector3(rows[i, 0] * L, L * 0.075f, rows[i, 1] * L);
                // Each pad has an outer ring of radius s = 0.34·L, an inner ring at 0.86·s, a
                // cross of strips and corner blocks at ±0.95·s.
                float s = L * 0.34f;
                b.TorusAt(1, p, s, L * 0.012f, 0f, 0f, Mathf.PI * 2f, 4, null);
                b.TorusAt(2, p, s * 0.86f, L * 0.018f, 0f, 0f, Mathf.PI * 2f, 4, null);
                for (int f = -1; f <= 1; f += 2)
                    b.Box(1, p + new Vector3(f * s * 0.26f, L * 0.004f, 0f), new Vector3(L * 0.03f, L * 0.008f, s * 0.8f), Quaternion.identity);
                b.Box(1, p + new Vector3(0f, L * 0.004f, 0f), new Vector3(s * 0.52f, L * 0.008f, L * 0.03f), Quaternion.identity);
                for (int xm = -1; xm <= 1; xm += 2)
                    for (int zm = -1; zm <= 1; zm += 2)
                        b.Box(1, p + new Vector3(xm * s * 0.95f, L * 0.012f, zm * s * 0.95f), new Vector3(L * 0.045f, L * 0.045f, L * 0.045f), Quaternion.identity);
            }
            // Two ships docked on opposite pads, facing opposite ways.
            AppendDockedShip(b, c + new Vector3(-0.6f * L, L * 0.13f, -0.4f * L), L, Quaternion.identity);
            // The ship positions repeat rows[0] and rows[3] by value, so editing the pad table
            // needs these edited too; the 180° yaw turns the second ship's +x to face −x.
            AppendDockedShip(b, c + new Vector3(0.34f * L, L * 0.13f, 0.4f * L), L, Quaternion.Euler(0f, 180f, 0f));
            // Dish mast: tower + fins + mast + tilted dish + beacon.
            Vector3 mastBase = c + new Vector3(-L * 1.02f, L * 0.07f, L * 0.68f);
            // The mast base at (−1.02, 0.07, 0.68)·L from c is in the deck's −x, +z corner, inside
            // the rails at −1.19 and 0.86; the tower is 0.6·L tall and centred 0.3·L up.
            b.Box(0, mastBase + Vector3.up * (L * 0.3f), new Vector3(L * 0.3f, L * 0.6f, L * 0.3f), Quaternion.identity);
            b.Box(1, mastBase + Vector3.up * (L * 0.52f), new Vector3(L * 0.33f, L * 0.05f, L * 0.33f), Quaternion.identity);
            for (int e = -1; e <= 1; e += 2)
                b.Box(1, mastBase + Vector3.up * (L * 0.34f) + new Vector3(0f, 0f, e * L * 0.152f), new Vector3(L * 0.2f, L * 0.06f, L * 0.012f), Quaternion.identity);
            // Fins sit on the ±z and −x faces of the tower, 0.152·L from its axis and just outside
            // its 0.15·L half width.
            b.Box(1, mastBase + Vector3.up * (L * 0.34f) + new Vector3(-L * 0.152f, 0f, 0f), new Vector3(L * 0.012f, L * 0.06f, L * 0.2f), Quaternion.identity);
            b.Tube(2, mastBase + Vector3.up * (L * 0.6f), mastBase + Vector3.up * (L * 1.05f), L * 0.018f, 5);
            // Both dish rings share this −64° tilt about x and are centred 0.96·L up the mast.
            Quaternion dishRot = Quaternion.Euler(-64f, 0f, 0f);
            b.TorusAt(0, mastBase + Vector3.up * (L * 0.96f), L * 0.11f, L * 0.028f, 0f, 0f, Mathf.PI * 2f, 4, dishRot);    // spin dish
            b.TorusAt(2, mastBase + Vector3.up * (L * 0.96f), L * 0.06f, L * 0.02f, 0f, 0f, Mathf.PI * 2f, 4, dishRot);
            b.Box(1, mastBase + Vector3.up * (L * 0.96f), new Vector3(L * 0.035f, L * 0.035f, L * 0.035f), Quaternion.identity);
            b.Box(1, mastBase + Vector3.up * (L * 1.09f), new Vector3(L * 0.05f, L * 0.05f, L * 0.05f), Quaternion.identity); // torch ball
            // Diagonal braces from the hub up to the deck corners.
            for (int xm = -1; xm <= 1; xm += 2)
                for (int zm = -1; zm <= 1; zm += 2)
                {
                    // Brace tops are at (±0.95, 0.06, ±0.62)·L from c and feet at (±0.7, 0.26,
                    // ±0.4)·L from at; with c 0.92·L above at, each brace climbs 0.72·L.
                    Vector3 v = c + new Vector3(xm * L * 0.95f, L * 0.06f, zm * L * 0.62f);
                    Vector3 u = at + new Vector3(xm * L * 0.7f, L * 0.26f, zm * L * 0.4f);
                    b.Tube(2, u, v, L * 0.022f, 5);
                }
            // A pair of light panels on the hub's side.
            for (int e = -1; e <= 1; e += 2)
                b.Box(1, at + new Vector3(-L * 0.83f, L * 0.58f, e * L * 0.24f), new Vector3(L * 0.02f, L * 0.13f, L * 0.34f), Quaternion.identity);
        }

        // Small docked ship: keel + pilot cab + two side pontoons with window strips, extending along its +x.
        private static void AppendDockedShip(MeshBuilder b, Vector3 at, float nodeLen, Quaternion rot)
        {
            // Ship scale S is 0.62 of the node length passed in; AppendLogiDeck passes its L.
            float S = nodeLen * 0.62f;
            // Each offset is turned by rot before adding to at, and each box also gets rot, so the
            // whole ship pivots about at; with Euler(0,180,0) the cab offset (0.44·S, …) lands at
            // (−0.44·S, …).
            b.Box(0, at + rot * new Vector3(0f, S * 0.16f, 0f), new Vector3(S * 0.72f, S * 0.18f, S * 0.26f), rot);   // keel wedge
            b.Box(0, at + rot * new Vector3(S * 0.44f, S * 0.15f, 0f), new Vector3(S * 0.2f, S * 0.13f, S * 0.18f), rot);  // pilot cab
            b.Box(1, at + rot * new Vector3(S * 0.3f, S * 0.26f, 0f), new Vector3(S * 0.14f, S * 0.05f, S * 0.15f), rot);   // sensor mast
            for (int e = -1; e <= 1; e += 2)
            {
                // Pontoons sit at z ±0.32·S, with window strips further out at ±0.46·S and rear
                // struts at x −0.41·S.
                b.Box(2, at + rot * new Vector3(-S * 0.04f, S * 0.16f, e * S * 0.32f), new Vector3(S * 0.38f, S * 0.05f, S * 0.32f), rot);  // pontoon
                b.Box(3, at + rot * new Vector3(-S * 0.16f, S * 0.17f, e * S * 0.46f), new Vector3(S * 0.26f, S * 0.02f, S * 0.22f), rot);  // window strip
                b.Box(1, at + rot * new Vector3(-S * 0.41f, S * 0.16f, e * S * 0.1f), new Vector3(S * 0.05f, S * 0.09f, S * 0.09f), rot);  // pontoon rear strut
            }
            // Three cross braces sit at x −0.22·S, 0 and 0.22·S.
            for (int i = -1; i <= 1; i++)
                b.Box(2, at + rot * new Vector3(i * S * 0.22f, S * 0.16f, 0f), new Vector3(S * 0.03f, S * 0.2f, S * 0.28f), rot);    // cross braces
            // Two exhaust vents below the hull.
            for (int e = -1; e <= 1; e += 2)
                b.Tube(2, at + rot * new Vector3(0f, S * 0.07f, e * S * 0.16f), at + rot * new Vector3(0f, 0f, e * S * 0.18f), S * 0.014f, 4);
        }

        // Field beams: three glowing tubes from the ring's inner side down to the planet surface, each ending
        // in a plate on the surface.
        private static void AppendFieldBeams(MeshBuilder b, float ringR, float planetR, float nodeLen)
        {
            // Beam starts are stacked in y at −0.34, 0 and 0.34·nodeLen, on +x and 0.6·nodeLen
            // inside ringR.
            float[] by = new float[] { -nodeLen * 0.34f, 0f, nodeLen * 0.34f };
            float[] lockZ = new float[] { -planetR * 0.44f, 0f, planetR * 0.44f };
            for (int i = 0; i < by.Length; i++)
            {
                Vector3 a = new Vector3(ringR - nodeLen * 0.6f, by[i], 0f);
                // End points lie at x = 0.998·planetR, with the lockZ values as their y, and every
                // beam stays in the z = 0 plane: planetR 200 gives ends at x 199.6 and y −88, 0
                // and 88.
                Vector3 c = new Vector3(planetR * 0.998f, lockZ[i], 0f);
                b.Tube(4, a, c, nodeLen * 0.04f, 6);
            }
            // Plates are centred at 1.004·planetR, just outside where the tubes stop, with each
            // beam's y; for planetR 200 that is x 200.8.
            for (int i = 0; i < lockZ.Length; i++)      // surface plates at the beam ends
                b.Box(4, new Vector3(planetR * 1.004f, lockZ[i], 0f), new Vector3(nodeLen * 0.06f, nodeLen * 0.30f, nodeLen * 0.30f), Quaternion.identity);
        }

        // ---- Pulse markers: six glowing tapered packets sharing one mesh ----------------------------------
        private static Transform[] BuildPulses(Transform parent, float ringR, float thick, int planetId)
        {
            // Packet unit L never drops below 0.55: thick 0.5 gives 0.55, thick 4 gives 2.2.
            float L = Mathf.Max(0.55f, thick * 0.55f);
            MeshBuilder b = new MeshBuilder();
            // Three boxes run back along −z with shrinking cross-sections: head z −1.2..1.2·L,
            // middle −3.6..−0.6·L, tail −5.3..−3.3·L, so the pieces overlap and taper.
            b.Box(1, Vector3.zero, new Vector3(L * 0.55f, L * 1.0f, L * 2.4f), Quaternion.identity);
            b.Box(1, new Vector3(0f, 0f, -L * 2.1f), new Vector3(L * 0.34f, L * 0.55f, L * 3.0f), Quaternion.identity);
            b.Box(1, new Vector3(0f, 0f, -L * 4.3f), new Vector3(L * 0.22f, L * 0.30f, L * 2.0f), Quaternion.identity);
            // One mesh is built once and shared through sharedMesh by all six renderers.
            Mesh mesh = b.ToMesh("resonance-pulse-" + planetId);
            Transform[] packages = new Transform[6];
            // The holder groups the six packets under parent, on parent's layer.
            Transform holder = new GameObject("pulses-" + planetId).transform;
            holder.gameObject.layer = parent.gameObject.layer;
            holder.SetParent(parent, false);
            for (int i = 0; i < packages.Length; i++)
            {
                GameObject go = new GameObject("pulse-" + i);
                go.layer = parent.gameObject.layer;
                // Children keep their default local position and rotation, so all six start
                // stacked at the holder's origin; placing them is left to whoever uses the
                // returned array.
                go.transform.SetParent(holder, false);
                go.AddComponent<MeshFilter>().sharedMesh = mesh;
                MeshRenderer r = go.AddComponent<MeshRenderer>();
                // Every slot holds GlowMat, so whichever submesh a box lands in, the packet draws
                // with the glow material.
                r.sharedMaterials = new Material[] { GlowMat(), GlowMat(), GlowMat(), GlowMat(), GlowMat(), GlowMat() };
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                r.receiveShadows = false;
                r.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
                r.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
                packages[i] = go.transform;
            }
            return packages;
        }

        // Core halo: two thin glowing rings, one flat and one tilted, placed at the ring radius.
        private static Transform BuildCoreHalo(Transform parent, float ringR, float nodeLen, int planetId)
        {
            // The halo is sized from nodeLen: rings of radius 0.62 and 0.74·nodeLen with tube
            // radii 0.02 and 0.014·nodeLen.
            float radius = nodeLen;
            MeshBuilder b = new MeshBuilder();
            b.TorusAt(1, Vector3.zero, radius * 0.62f, radius * 0.02f, 0f, 0f, Mathf.PI * 2f, 4, null);
            // The outer ring is tilted 58° about x, so the two rings cross instead of lying flat
            // together.
            b.TorusAt(1, Vector3.zero, radius * 0.74f, radius * 0.014f, 0f, 0f, Mathf.PI * 2f, 4, Quaternion.Euler(58f, 0f, 0f));
            Mesh mesh = b.ToMesh("resonance-halo-" + planetId);
            GameObject go = new GameObject("core-halo-" + planetId);
            go.layer = parent.gameObject.layer;
            go.transform.SetParent(parent, false);
            // The mesh is built around the origin and the object is moved to ringR on x, so
            // rotating the returned transform turns the rings about that point.
            go.transform.localPosition = new Vector3(ringR, 0f, 0f);
            go.transform.localRotation = Quaternion.identity;
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer r = go.AddComponent<MeshRenderer>();
            r.sharedMaterials = new Material[] { GlowMat(), GlowMat(), GlowMat(), GlowMat(), GlowMat(), GlowMat() };
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            r.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            r.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
            return go.transform;
        }

        // ---- Shield links: eight glowing tethers from the ring down towards the planet ---------------------
        // Each link runs from a point on the ring to an anchor above the planet surface along the same
        // direction, with a small collar at the ring end. The endpoints are returned in linkA/linkB.
        private static void AppendShieldLinks(MeshBuilder b, float ringR, float bandW, float planetR, float thick,
            out Vector3[] linkA, out Vector3[] linkB)
        {
            // Anchors sit 1.315·planetR from the origin; if that exceeds the ring point's
            // distance, the tether points outward instead.
            float anchorR = planetR * 1.315f;
            // Tether radius floors at 0.22: bandW 20 gives 0.9, bandW 4 gives 0.22.
            float tW = Mathf.Max(0.22f, bandW * 0.045f);
            linkA = new Vector3[8];
            linkB = new Vector3[8];
            for (int i = 0; i < 8; i++)
            {
                // Eight links sit 45° apart, offset by 0.17 rad; AppendVentNozzles uses the same
                // angles.
                float a = Mathf.PI * 2f * i / 8f + 0.17f;
                Vector3 from = new Vector3(Mathf.Cos(a) * ringR, bandW * 0.42f, Mathf.Sin(a) * ringR);
                // u includes the 0.42·bandW lift, so the anchor sits slightly above the ring
                // plane: ringR 300, bandW 20 and planetR 200 give |from| ≈ 300.12, anchorR 263, to
                // ≈ 0.876·from and y ≈ 7.36.
                Vector3 u = from.normalized;
                Vector3 to = u * anchorR;
                // linkA[i] and linkB[i] share the tube's index, giving each link's two endpoints;
                // both arrays are new on each call.
                linkA[i] = from;
                linkB[i] = to;
                b.Tube(4, from, to, tW, 5);
                // FromToRotation maps local up onto u, orienting the collar by the link direction;
                // its radius is 0.19·bandW.
                b.TorusAt(4, from, bandW * 0.19f, tW * 0.55f, 0f, 0f, Mathf.PI * 2f, 4,
                    Quaternion.FromToRotation(Vector3.up, u));
            }
        }

        // Eight vent nozzles on top of the band, at the same angles as the shield links: a base plate, a
        // block, a coil torus and three angled fins each.
        private static void AppendVentNozzles(MeshBuilder b, float ringR, float bandW)
        {
            for (int i = 0; i < VentCount; i++)
            {
                // These are the shield links' angles, so each nozzle sits over a link's ring end:
                // nozzle centre at 0.5·bandW high, link start at 0.42·bandW.
                float a = Mathf.PI * 2f * i / VentCount + 0.17f, ca = Mathf.Cos(a), sa = Mathf.Sin(a);
                Vector3 ang = new Vector3(ca, 0f, sa), cen = ang * ringR + Vector3.up * (bandW * 0.5f);
                // LookRotation points local +z outward, and every offset below is turned by rot,
                // so each nozzle keeps the same layout at every angle.
                Quaternion rot = Quaternion.LookRotation(ang, Vector3.up);
                b.Box(2, cen, new Vector3(bandW * 0.56f, bandW * 0.1f, bandW * 0.56f), rot);
                b.Box(0, cen + rot * new Vector3(0f, bandW * 0.09f, 0f), new Vector3(bandW * 0.42f, bandW * 0.16f, bandW * 0.42f), rot);
                // Coil radius and tube radius are floored at 0.5 and 0.05: bandW 20 gives 3.4 and
                // 0.44, and bandW 2 gives 0.5 and 0.05.
                b.TorusAt(1, cen + rot * new Vector3(0f, bandW * 0.18f, 0f), Mathf.Max(0.5f, bandW * 0.17f), Mathf.Max(0.05f, bandW * 0.022f), 0f, 0f, Mathf.PI * 2f, 4, rot);
                for (int s = 0; s < 3; s++)
                {
                    // Fins yaw at 30°, 150° and 270° relative to the nozzle, each rolled 14°, and
                    // are pushed 0.20·bandW out along their own x at 0.3·bandW height.
                    Quaternion sr = rot * Quaternion.Euler(0f, s * 120f + 30f, 14f);
                    b.Box(2, cen + rot * new Vector3(0f, bandW * 0.3f, 0f) + sr * new Vector3(bandW * 0.20f, 0f, 0f),
                        new Vector3(bandW * 0.09f, bandW * 0.36f, bandW * 0.028f), sr);
                }
            }
        }
    }
}
