/*
 * Generates the meshes for a planet's orbital ring as a flat circle in the XZ plane, with the
 * band's width running along world Y. AppendBand works by segment index, while AppendRails,
 * AppendRimLights and AppendSpokes take an angle range, and all four add geometry to a MeshBuilder
 * the caller supplies, so one slice of the ring can be built into a mesh at a time. BuildDrones
 * and BuildGuideRail instead bake their own builders into meshes and create GameObjects under the
 * given parent. Those objects copy the parent's layer, and their renderers get six-entry material
 * arrays with shadows and probes switched off. Each part is tagged with a Layer value when it is
 * added.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace ResonanceCore
{
internal static partial class OrbitalRing
{
// --- ring-construction helpers ------------------------------------------

/// <summary>Submesh slots, in the order of the sharedMaterials arrays.</summary>
private enum Layer { Hull, Glow, Truss, Solar, Beam }

/// <summary>Floor band + parapets for a chunk SPAN of ring segments.</summary>
private static void AppendBand(MeshBuilder b, float radius, float width, float thick,
                                 int segFrom, int segTo)
{
    float h = width * 0.5f;
    // Trims the requested range to 0..BandSeg so that a span past either end is cut off rather
    // than wrapped; an empty or inverted range leaves the loop with nothing to draw.
    if (segFrom < 0) segFrom = 0; if (segTo > BandSeg) segTo = BandSeg;
    const float gap = 0.045f;   // sector gap -- each segment is its own module
    for (int k = segFrom; k < segTo; k++)
    {
        // Each segment keeps 1 - gap = 95.5% of its 2π/BandSeg slice, trimmed by half the gap at
        // each end, and arcLen is that trimmed arc, so boxes sized from it stop short of their
        // neighbours.
        float a0 = (k + 0.5f * gap) * Mathf.PI * 2f / BandSeg;
        float a1 = (k + 1f - 0.5f * gap) * Mathf.PI * 2f / BandSeg;
        float am = (a0 + a1) * 0.5f;
        float arcLen = radius * (a1 - a0);
        // Despite its name, tan is the outward radial direction at the segment's mid-angle.
        // LookRotation points each box's local Z outward, so a box's X size runs along the arc, Y
        // across the band width and Z through its thickness. Because tan is horizontal, up comes
        // out equal to world up.
        Vector3 tan = new Vector3(Mathf.Cos(am), 0f, Mathf.Sin(am));
        Quaternion rot = Quaternion.LookRotation(tan, Vector3.up);
        Vector3 up = rot * Vector3.up;
        Vector3 p = tan * radius;
        // The two hull plates are centred at ±0.335 width and are 0.32 width tall, so each covers
        // 0.175 to 0.495 of the width on its side of the centre line; the recessed plate behind
        // them and the glow strip fill the middle.
        b.Box((int)Layer.Hull, p + up * (width * 0.335f),
              new Vector3(arcLen * 0.94f, width * 0.32f, thick), rot);
        b.Box((int)Layer.Hull, p - up * (width * 0.335f),
              new Vector3(arcLen * 0.94f, width * 0.32f, thick), rot);
        b.Box((int)Layer.Hull, p - tan * (thick * 0.24f),
              new Vector3(arcLen * 0.9f, width * 0.3f, thick * 0.66f), rot);
        b.Box((int)Layer.Glow, p + tan * (thick * 0.06f),
              new Vector3(arcLen * 0.7f, width * 0.042f, thick * 0.1f), rot);
        // Parapet rails and sparse inner bracing.
        for (int side = -1; side <= 1; side += 2)
        {
            // The parapet rails follow the top and bottom edges (±h) from a0 to a1, so they break
            // at the same sector gaps as the plates.
            Vector3 a = RingP(radius, a0, side * h);
            Vector3 bb = RingP(radius, a1, side * h);
            b.Tube((int)Layer.Truss, a, bb, thick * 0.46f, 5);
            b.Box((int)Layer.Truss, p + up * (side * (h - width * 0.02f)) +
                  tan * (thick * 0.08f), new Vector3(arcLen * 0.9f, width * 0.055f,
                  thick * 1.3f), rot);
        }
        // These two diagonals reach from corner to corner at 90% of the half-width, crossing in an
        // X across each segment.
        b.Tube((int)Layer.Truss, RingP(radius, a0, -h * 0.9f), RingP(radius, a1, h * 0.9f),
               thick * 0.16f, 4);
        b.Tube((int)Layer.Truss, RingP(radius, a0, h * 0.9f), RingP(radius, a1, -h * 0.9f),
               thick * 0.16f, 4);
        // Outboard structural latticework struts.
        for (int rr = -2; rr <= 2; rr++)
        {
            // Skipping rr == 0 leaves four struts, at ±0.19 and ±0.38 width, with none on the
            // centre line.
            if (rr == 0) continue;
            b.Box((int)Layer.Truss,
                  p - tan * (thick * 0.55f) + up * (rr * width * 0.19f),
                  new Vector3(arcLen * 0.86f, thick * 0.18f, thick * 0.46f), rot);
        }
        // Every cadence test in this loop uses the global index k and not a chunk-local one, so a
        // feature lands on the same segments however the caller splits the ring into spans.
        if (k % 3 == 0)   // primary outboard support crossing
            b.Box((int)Layer.Truss, p - tan * (thick * 0.62f),
                  new Vector3(thick * 0.24f, width * 0.92f, thick * 0.46f), rot);
        // Thin rim strips.
        b.Box((int)Layer.Glow, p + tan * (thick * 0.56f),
              new Vector3(arcLen * 0.56f, width * 0.075f, thick * 0.1f), rot);
        b.Box((int)Layer.Glow, p - tan * (thick * 0.68f),
              new Vector3(arcLen * 0.52f, width * 0.085f, thick * 0.1f), rot);
        // On every fourth segment a frame rib 1.16 width tall is added, so it overhangs both band
        // edges by 0.08 width.
        if (k % 4 == 0)
        {
            b.Box((int)Layer.Hull, p, new Vector3(arcLen * 0.2f, width * 1.16f,
                  thick * 1.85f), rot);
            b.Box((int)Layer.Truss, p - tan * (thick * 0.9f),
                  new Vector3(thick * 0.22f, width * 1.1f, thick * 0.3f), rot);
        }
        // Service pod plus service gimbal on a coarse 12-segment cadence.
        if (k % 12 == 6)
        {
            // The pod stands outward from the band; its three hull slats and two glow lights sit
            // on the pod's outer face, and the gimbal mast rises from its top.
            Vector3 podc = p + tan * (thick * 1.16f);
            b.Box((int)Layer.Truss, podc, new Vector3(width * 0.34f, width * 0.44f, thick * 1.05f), rot);
            for (int cs = -1; cs <= 1; cs++)
                b.Box((int)Layer.Hull, podc + tan * (thick * 0.56f) + up * (cs * width * 0.11f),
                      new Vector3(width * 0.3f, width * 0.035f, thick * 0.05f), rot);
            for (int ss = -1; ss <= 1; ss += 2)
                b.Box((int)Layer.Glow, podc + tan * (thick * 0.5f) + up * (ss * width * 0.15f),
                      new Vector3(width * 0.1f, width * 0.05f, thick * 0.02f), rot);
            Vector3 gimbalPos = podc + up * (width * 0.26f);
            b.Tube((int)Layer.Truss, gimbalPos, gimbalPos + up * (width * 0.3f), thick * 0.1f, 5);
            b.Box((int)Layer.Glow, gimbalPos + up * (width * 0.33f),
                  new Vector3(width * 0.045f, width * 0.045f, width * 0.045f), rot);
        }
        // Emitter block with a bright emitter face.
        if (k % 16 == 3)
        {
            Vector3 ep = p + tan * (thick * 1.02f) + up * (-width * 0.18f);
            b.Box((int)Layer.Truss, ep, new Vector3(width * 0.14f, width * 0.14f, thick * 0.55f), rot);
            b.Box((int)Layer.Glow, ep + tan * (thick * 0.36f),
                  new Vector3(width * 0.075f, width * 0.075f, thick * 0.06f), rot);
        }
        // Sparse wide outer-hull nacelle segments.
        if (k % ChunkCount == 8)
        {
            // The k % ChunkCount == 8 test can match only when ChunkCount exceeds 8. Both nacelle
            // plates share a 17-degree tilt about the local X axis.
            b.Box((int)Layer.Truss, p + tan * (thick * 1.75f),
                  new Vector3(arcLen * 1.3f, width * 1.34f, thick * 0.11f),
                  rot * Quaternion.Euler(17f, 0f, 0f));
            b.Box((int)Layer.Hull, p + tan * (thick * 1.82f),
                  new Vector3(arcLen * 1.1f, width * 0.1f, thick * 0.06f),
                  rot * Quaternion.Euler(17f, 0f, 0f));
        }
        // Sparse modern solar wings with central spine and one trailing conductor rail.
        if (k % 36 == 0)
        {
            // On each side a boom runs from the band edge at 0.5 width out to 2.35 width. The
            // panels sit at 0.62, 1.10 and 1.58 width and tilt 12, 21 and 30 degrees, with side
            // flipping both distance and tilt so the two wings mirror each other.
            for (int side = -1; side <= 1; side += 2)
            {
                Vector3 edge = p + up * (side * h);
                b.Tube((int)Layer.Truss, edge, edge + up * (side * width * 1.85f), thick * 0.14f, 5);
                for (int panel = 0; panel < 3; panel++)
                {
                    float dist = side * width * (0.62f + panel * 0.48f);
                    float bend = side * (12f + panel * 9f);
                    var sq = rot * Quaternion.Euler(bend, 0, 0);
                    Vector3 ppos = p + up * dist;
                    b.Box((int)Layer.Solar, ppos,
                          new Vector3(width * 1.02f, width * 0.4f, thick * 0.075f), sq);
                    b.Box((int)Layer.Truss, ppos - tan * (thick * 0.06f),
                          new Vector3(width * 1.1f, width * 0.46f, thick * 0.03f), sq);
                    // Tiny conductor rail at outer edge
                    b.Box((int)Layer.Glow, ppos + up * (side * width * 0.22f) + tan * (thick * 0.03f),
                          new Vector3(width * 0.86f, width * 0.02f, thick * 0.02f), sq);
                }
                b.Box((int)Layer.Truss, p + up * (side * width * 0.88f),
                      new Vector3(width * 0.16f, width * 0.08f, thick * 0.16f), rot);
                b.Box((int)Layer.Glow, p + up * (side * width * 1.88f),
                      new Vector3(width * 0.05f, width * 0.05f, width * 0.05f), rot);
            }
        }
        // Sparse sensor/antenna booms.
        if (k % 48 == ChunkCount)
        {
            // Like the nacelle test, k % 48 == ChunkCount can match only when ChunkCount is below
            // 48. Three legs start 120 degrees apart, 0.16 width around the boom base, and meet at
            // mid, 1.32 width above it; the tip then reaches 0.34 width further outward.
            Vector3 boomBase = p + tan * (thick * 0.95f);
            Vector3 mid = boomBase + up * (width * 1.32f);
            for (int r = 0; r < 3; r++)
            {
                float ang = 2f * Mathf.PI * r / 3f;
                Vector3 off = rot * new Vector3(Mathf.Cos(ang) * width * 0.16f, 0,
                                                  Mathf.Sin(ang) * width * 0.16f);
                b.Tube((int)Layer.Truss, boomBase + off, mid, thick * 0.075f, 4);
            }
            b.Tube((int)Layer.Truss, boomBase, mid + up * (width * 0.16f), thick * 0.11f, 6);
            Vector3 tip = mid + tan * (width * 0.34f);
            b.Tube((int)Layer.Truss, mid, tip, thick * 0.07f, 5);
            var tipRot = rot * Quaternion.Euler(-90, 0, 0);
            b.TorusAt((int)Layer.Hull, tip, width * 0.2f, thick * 0.05f, 0, 0, Mathf.PI * 2, 4, tipRot);
            b.TorusAt((int)Layer.Truss, tip, width * 0.11f, thick * 0.04f, 0, 0, Mathf.PI * 2, 4, tipRot);
            b.Box((int)Layer.Glow, tip, new Vector3(width * 0.05f, width * 0.05f, width * 0.05f), rot);
            // Boom cap.
            b.Box((int)Layer.Glow, mid + up * (width * 0.22f),
                  new Vector3(width * 0.06f, width * 0.06f, width * 0.06f), rot);
        }
        // Axial conductor ridge on the top edge of every eighth segment.
        if (k % 8 == 2)
        {
            // The ridge sits 0.03 width above the band's top edge h, so it stands clear of the
            // parapet rail.
            b.Box((int)Layer.Glow, p + up * (h + width * 0.03f) + tan * (thick * 0.1f),
                  new Vector3(width * 0.05f, width * 0.03f, thick * 0.16f), rot);
        }
    }
}

/// <summary>Rails and a travel ramp for one angular span of the ring.</summary>
private static void AppendRails(MeshBuilder b, float radius, float width, float thick,
                                float aFrom, float aTo)
{
    // Each rail is a torus clipped to aFrom..aTo, so the spans from consecutive calls join into
    // continuous rings. The last two Truss tori differ only in the sign of their ±0.3 width
    // argument, which makes them a mirrored pair.
    b.Torus((int)Layer.Truss, radius - width * 0.62f, thick * 0.85f, 0, aFrom, aTo, 5);
    b.Torus((int)Layer.Hull, radius - width * 0.8f, thick * 0.3f, 0, aFrom, aTo, 4);
    b.Torus((int)Layer.Glow, radius - width * 0.78f, thick * 0.12f, 0, aFrom, aTo, 4);
    b.Torus((int)Layer.Truss, radius + width * 0.535f, thick * 0.095f, width * 0.3f, aFrom, aTo, 3);
    b.Torus((int)Layer.Truss, radius + width * 0.535f, thick * 0.095f, -width * 0.3f, aFrom, aTo, 3);
    // The ramp is placed at the span's mid-angle, so each call adds exactly one.
    float am = (aFrom + aTo) * 0.5f;
    Vector3 tan = new Vector3(Mathf.Cos(am), 0f, Mathf.Sin(am));
    Quaternion rot = Quaternion.LookRotation(tan, Vector3.up);
    // Boat-travel ramp, one per span.
    b.Box((int)Layer.Hull, tan * (radius + width * 0.545f),
          new Vector3(width * 0.055f, width * 0.74f, thick * 0.24f), rot);
}

/// <summary>Quiet modern steady rim light and sparse service beacons per span.</summary>
private static void AppendRimLights(MeshBuilder b, float radius, float width,
                                    float thick, float aFrom, float aTo)
{
    float h = width * 0.5f;
    // Continuous steady rim light on both inner and outer broad edges, thin.
    b.Torus((int)Layer.Glow, radius + thick * 0.52f, thick * 0.075f, 0, aFrom, aTo, 4);   // central line
    // The two side lines differ only by side, one at +0.88 and one at -0.88 of the half-width.
    for (int side = -1; side <= 1; side += 2)   // outer and inner rim lines both thin
        b.Torus((int)Layer.Glow, radius + thick * 0.44f, thick * 0.055f, side * h * 0.88f,
                aFrom, aTo, 3);
    // Two modest service beacons per span.
    float am = (aFrom + aTo) * 0.5f;
    // tan depends only on am, so it comes out the same for both sides; only the vertical offset
    // differs between the two beacons.
    for (int side = -1; side <= 1; side += 2)
    {
        Vector3 tan = new Vector3(Mathf.Cos(am), 0, Mathf.Sin(am));
        // Mathf.Max keeps the beacon radius at 0.28 or more on thin rings: thick 1 gives 0.2,
        // which is raised to 0.28, while thick 3 gives 0.6.
        b.Sphere((int)Layer.Glow, tan * (radius + thick * 0.58f) + Vector3.up * (side * h * 0.92f),
                 Mathf.Max(0.28f, thick * 0.2f), 3, 6);
        b.Box((int)Layer.Truss, tan * (radius + thick * 0.5f) + Vector3.up * (side * h * 0.92f),
              new Vector3(thick * 0.22f, thick * 0.12f, thick * 0.12f),
              Quaternion.LookRotation(tan, Vector3.up));
    }
}

/// <summary>Four streamlined radial arms per ring plus covered service trays.</summary>
private static void AppendSpokes(MeshBuilder b, float ringR, float planetR, float width,
                                 float thick, float aFrom, float aTo)
{
    // Spokes run from the ring down to just above the planet surface.
    float innerR = planetR * 1.06f;
    // When the ring radius is not above 1.06 planet radii, a spoke would have no length or would
    // point outward, so nothing is drawn.
    if (ringR <= innerR) return;
    float span = aTo - aFrom;
    for (int s = 0; s < 4; s++)
    {
        // The four spokes sit at fixed angles of 45, 135, 225 and 315 degrees, whatever the span
        // boundaries are.
        float ang = 2f * Mathf.PI * s / 4 + Mathf.PI * 0.25f;
        // The angle is measured forward from aFrom and wrapped into 0..2π, so spans that cross
        // angle zero still work. For example, with aFrom 6.0 and span 1.2, the spoke at 0.785
        // gives 0.785 - 6.0 + 6.283 = 1.068 < 1.1995 and is drawn. A spoke exactly at aTo is left
        // to the span that starts there.
        if (Mathf.Repeat(ang - aFrom, Mathf.PI * 2f) >= span - 0.0005f) continue;
        Vector3 tan = new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang));
        // tan2 is the horizontal direction along the ring at the spoke's angle, used to spread
        // each spoke's chords sideways.
        Vector3 tan2 = Quaternion.LookRotation(tan, Vector3.up) * Vector3.right;   // within-ring tangent
        Vector3 a = tan * ringR, c = tan * innerR;
        // Each side gets an upper and a lower chord. The chords narrow from ±0.34 width and ±0.16
        // height at the ring to ±0.14 width and ±0.06 height at the inner end, giving a tapering
        // box truss.
        for (int side = -1; side <= 1; side += 2)
        {
            b.Tube((int)Layer.Truss, a + tan2 * (side * width * 0.34f) + Vector3.up * (width * 0.16f),
                   c + tan2 * (side * width * 0.14f) + Vector3.up * (width * 0.06f), thick * 0.24f, 5);
            b.Tube((int)Layer.Truss, a + tan2 * (side * width * 0.34f) - Vector3.up * (width * 0.16f),
                   c + tan2 * (side * width * 0.14f) - Vector3.up * (width * 0.06f), thick * 0.24f, 5);
        }
        // The lacing splits the spoke into 11 equal bays, each bay ending where the next begins.
        const int steps = 11;
        for (int st = 0; st < steps; st++)
        {
            Vector3 pp = Vector3.Lerp(a, c, st / (float)steps);
            Vector3 qq = Vector3.Lerp(a, c, (st + 1) / (float)steps);
            // The half-width narrows linearly along the spoke: bay 0 starts at 0.34 width, and bay
            // 10 ends at st + 1 = 11, which is 0.14 width.
            float wp = Mathf.Lerp(width * 0.34f, width * 0.14f, st / (float)steps);
            float wq = Mathf.Lerp(width * 0.34f, width * 0.14f, (st + 1) / (float)steps);
            // The upper diagonal crosses from the +tan2 chord to the -tan2 chord at the next
            // station, and the lower one runs the other way, so the two faces are laced in
            // opposite directions.
            b.Tube((int)Layer.Truss, pp + tan2 * wp + Vector3.up * (width * 0.16f),
                   qq - tan2 * wq + Vector3.up * (width * 0.1f), thick * 0.09f, 4);
            b.Tube((int)Layer.Truss, pp - tan2 * wp - Vector3.up * (width * 0.16f),
                   qq + tan2 * wq - Vector3.up * (width * 0.1f), thick * 0.09f, 4);
        }
        // The service tray sits 45% of the way in from the ring, with its forward axis along the
        // spoke toward the planet.
        Vector3 part = Vector3.Lerp(a, c, 0.45f);
        var partRot = Quaternion.LookRotation((c - a).normalized, tan);
        b.Box((int)Layer.Hull, part, new Vector3(width * 0.62f, width * 0.34f,
              width * 0.34f), partRot);
        b.Box((int)Layer.Glow, part + tan2 * (width * 0.3f),
              new Vector3(width * 0.3f, width * 0.05f, width * 0.05f), partRot);
        // Inner station mount.
        var mountRot = Quaternion.LookRotation(tan, Vector3.up);
        // The mount sits 0.26 width outward from the spoke's inner end c, and its lights sit
        // further out at 0.6 width.
        Vector3 m = c + tan * (width * 0.26f);
        b.Box((int)Layer.Hull, m, new Vector3(width * 0.52f, width * 0.4f, width * 0.72f), mountRot);
        b.TorusAt((int)Layer.Glow, m, width * 0.15f, thick * 0.1f, 0, 0, Mathf.PI * 2, 4,
                  mountRot * Quaternion.Euler(90f, 0, 0));
        for (int s2 = -1; s2 <= 1; s2 += 2)
            b.Box((int)Layer.Glow, c + tan * (width * 0.6f) + tan2 * (s2 * width * 0.18f),
                  new Vector3(width * 0.05f, width * 0.05f, width * 0.05f), mountRot);
    }
}

/// <summary>Four identical construction drones under a shared root, each with a
/// capture beam child. Returns the four drone transforms for the deploy timeline.</summary>
private static Transform[] BuildDrones(Transform parent, float S, int planetId)
{
    // Every drone coordinate is a multiple of r, so S alone sets the drone's size in the parent's
    // units; the nose points along local +Z.
    float r = S;
    var b = new MeshBuilder();
    // --- Streamlined electric fuselage: body, cockpit, glazing, nose grip ----
    b.Tube((int)Layer.Hull, new Vector3(0, 0, -0.40f * r), new Vector3(0, 0, 0.14f * r), 0.215f * r, 8);   // main
    b.Tube((int)Layer.Hull, new Vector3(0, 0, 0.14f * r), new Vector3(0, 0, 0.38f * r), 0.150f * r, 8);   // cockpit
    b.Tube((int)Layer.Truss, new Vector3(0, 0, 0.38f * r), new Vector3(0, 0, 0.49f * r), 0.098f * r, 8);   // nose neck
    b.Sphere((int)Layer.Hull, new Vector3(0, 0, 0.51f * r), 0.095f * r, 5, 8);                             // nose grip
    // --- Four propulsor groups ------
    // One engine panel and one short forward standoff per 90-degree group.
    for (int i = 0; i < 4; i++)
    {
        // Euler(0, ang, 0) * forward gives horizontal directions at 45, 135, 225 and 315 degrees;
        // each panel is rolled 11 degrees about its own axis.
        float ang = 45f + i * 90f;
        Vector3 tan = Quaternion.Euler(0, ang, 0) * Vector3.forward;   // outward radial
        var prot = Quaternion.LookRotation(tan, Vector3.up) * Quaternion.Euler(0, 0, 11);
        b.Box((int)Layer.Hull, tan * (0.205f * r) + new Vector3(0, 0, -0.09f * r),
              new Vector3(0.285f * r, 0.052f * r, 0.330f * r), prot);   // engine panel
        b.Box((int)Layer.Truss,
              tan * (0.232f * r) + new Vector3(0, 0, -0.25f * r),
              new Vector3(0.25f * r, 0.028f * r, 0.03f * r), prot);     // forward standoff
    }
    // --- Four simple side docking claws at (+45+i*90 deg). --------
    for (int i = 0; i < 4; i++)
    {
        // The claws use the same four angles as the propulsor groups but sit at the tail, at z =
        // -0.44r.
        float ang = 45f + i * 90f;
        Vector3 tan = Quaternion.Euler(0, ang, 0) * Vector3.forward;
        b.Box((int)Layer.Solar, tan * (0.15f * r) + new Vector3(0, 0.01f * r, -0.44f * r),
              new Vector3(0.032f * r, 0.155f * r, 0.175f * r),
              Quaternion.LookRotation(tan, Vector3.up) * Quaternion.Euler(0, 0, 14));
    }
    // Rear engine bell + bright nozzle light.
    Vector3 tail = new Vector3(0, 0, -0.460f * r);
    b.Tube((int)Layer.Truss, tail, tail + Vector3.back * (0.07f * r), r * 0.115f, 8);
    b.Sphere((int)Layer.Glow, tail + Vector3.back * (0.045f * r), r * 0.078f, 4, 8);
    // Four ducted rotors on short outrigger arms.
    for (int sx = -1; sx <= 1; sx += 2)
    {
        for (int sz = -1; sz <= 1; sz += 2)
        {
            // The four rotor hubs sit at the corners (±0.345r, ±0.305r), and each arm starts at
            // the body, near (±0.16r, ±0.15r).
            Vector3 armRoot = new Vector3(sx * 0.16f * r, 0.01f * r, sz * 0.15f * r);
            Vector3 hub = new Vector3(sx * 0.345f * r, 0.03f * r, sz * 0.305f * r);
            b.Tube((int)Layer.Truss, armRoot, hub, 0.052f * r, 6);
            b.Tube((int)Layer.Truss, armRoot + Vector3.down * (0.03f * r),
                   hub + Vector3.down * (0.03f * r), 0.016f * r, 4);
            b.TorusAt((int)Layer.Hull, hub, 0.175f * r, 0.041f * r, 0, 0, Mathf.PI * 2, 12,
                      Quaternion.identity);   // duct
            b.TorusAt((int)Layer.Truss, hub + Vector3.up * (0.012f * r), 0.132f * r, 0.018f * r,
                      0, 0, Mathf.PI * 2, 10, Quaternion.identity);
            for (int q = 0; q < 4; q++)   // duct struts
            {
                // The struts run at the four 45-degree diagonals, from the inner ring at 0.125r
                // out to 0.185r, just beyond the duct's 0.175r centre line.
                float sa = Mathf.PI * 0.25f + q * Mathf.PI * 0.5f;
                Vector3 sd = new Vector3(Mathf.Cos(sa), 0, Mathf.Sin(sa));
                b.Tube((int)Layer.Truss, hub + sd * (0.125f * r) + Vector3.up * (0.012f * r),
                       hub + sd * (0.185f * r), 0.015f * r, 4);
            }
            for (int bl = 0; bl < 3; bl++)   // rotor blades
            {
                // The three blades are 120 degrees apart, offset by 0.5 rad and pitched 26 degrees
                // about their length.
                float ba = bl * Mathf.PI * 2f / 3f + 0.5f;
                Vector3 bd = new Vector3(Mathf.Cos(ba), 0, Mathf.Sin(ba));
                b.Box((int)Layer.Truss, hub + bd * (0.065f * r) + Vector3.up * (0.012f * r),
                      new Vector3(0.115f * r, 0.01f * r, 0.038f * r),
                      Quaternion.LookRotation(bd, Vector3.up) * Quaternion.Euler(26f, 0, 0));
            }
            b.TorusAt((int)Layer.Glow, hub + Vector3.up * (0.046f * r), 0.088f * r, 0.01f * r,
                      0, 0, Mathf.PI * 2, 10, Quaternion.identity);
            b.Sphere((int)Layer.Glow, hub + Vector3.up * (0.05f * r), 0.03f * r, 4, 6);
        }
    }
    // Central nav mast with a single beacon.
    Vector3 mastFoot = new Vector3(0, 0.205f * r, 0.020f * r);
    b.Sphere((int)Layer.Truss, mastFoot, 0.072f * r, 5, 8);
    b.Box((int)Layer.Glow, mastFoot + Vector3.up * (0.067f * r), new Vector3(
        0.032f * r, 0.028f * r, 0.032f * r), Quaternion.identity);
    // Collector fin astern of the cockpit, one slender foil with a lit ring.
    Vector3 col = new Vector3(-0.105f * r, 0.140f * r, -0.22f * r);
    Vector3 colTop = col + new Vector3(0, 0.27f * r, -0.05f * r);
    b.Tube((int)Layer.Truss, col, colTop, r * 0.011f, 4);
    b.TorusAt((int)Layer.Glow, colTop, r * 0.048f, r * 0.008f, 0, 0, Mathf.PI * 2, 8, Quaternion.Euler(68f, 0, 0));
    // Camera/laser window glowing LED strip inset.
    b.Box((int)Layer.Glow, new Vector3(0, 0, 0.50f * r), new Vector3(0.105f * r, 0.046f * r, 0.075f * r), Quaternion.identity);
    for (int side = -1; side <= 1; side += 2)
        b.Box((int)Layer.Glow, new Vector3(side * 0.215f * r, 0.020f * r, 0.10f * r),
              new Vector3(0.018f * r, 0.028f * r, 0.070f * r), Quaternion.identity);
    // Small underside sensor bulb on a short pedestal.
    Vector3 pedBase = new Vector3(0, -0.16f * r, 0.08f * r), pedLow = new Vector3(0, -0.30f * r, 0.21f * r);
    Vector3 pod = new Vector3(0, -0.34f * r, 0.35f * r);
    b.Tube((int)Layer.Truss, pedBase, pedLow, 0.034f * r, 6);
    b.Sphere((int)Layer.Truss, pedLow, 0.042f * r, 4, 8);
    b.Tube((int)Layer.Truss, pedLow, pod, 0.029f * r, 6);
    Vector3 sensorNose = pod + new Vector3(0, -0.02f * r, 0.11f * r);
    b.Tube((int)Layer.Hull, pod, sensorNose, 0.030f * r, 6);
    b.Sphere((int)Layer.Glow, sensorNose, 0.034f * r, 4, 8);
    // Simple axial hub straps only.
    for (int s = -1; s <= 1; s += 2)
        b.Tube((int)Layer.Truss, pedLow + Vector3.right * (s * 0.036f * r), pedBase + Vector3.right * (s * 0.105f * r),
               r * 0.010f, 3);
    // Tiny hinge legs.
    for (int i = 0; i < 3; i++)
    {
        float ad = Mathf.PI * 0.5f + i * 2f * Mathf.PI / 3f;
        Vector3 tan = new Vector3(Mathf.Cos(ad), 0, Mathf.Sin(ad));
        Vector3 at = tan * (0.19f * r) + new Vector3(0, -0.255f * r, 0.02f * r);
        b.Tube((int)Layer.Truss, new Vector3(0, -0.13f * r, 0.020f * r) +
               tan * (0.060f * r), at, r * 0.013f, 4);
        b.Box((int)Layer.Truss, at, new Vector3(
            0.048f * r, 0.012f * r, 0.048f * r), Quaternion.identity);   // plug hinge
    }
    // All the geometry above is baked once into droneMesh, which all four drones share through
    // sharedMesh; planetId in the name tells the meshes of different planets apart.
    var droneMesh = b.ToMesh("resonance-drone-" + planetId);
    // --- Capture beam: two crossed curtains in their own mesh.
    var beamMb = new MeshBuilder();
    // The second curtain is the first turned 90 degrees about Y, so the beam shows width from any
    // horizontal viewing direction.
    beamMb.Curtain((int)Layer.Beam, Vector3.zero, Quaternion.Euler(0, 0, 180),
                   0.17f * r, 1.00f, 1.00f);   // carrier plane
    beamMb.Curtain((int)Layer.Beam, Vector3.zero, Quaternion.Euler(0, 0, 180) * Quaternion.Euler(0, 90, 0),
                   0.17f * r, 1.00f, 1.00f);   // orthogonal carrier plane
    var beamMesh = beamMb.ToMesh("resonance-drone-beam-" + planetId);
    var root = new GameObject("drones-" + planetId).transform;
    // A new GameObject starts on layer 0, so the root, each drone and each beam copy the parent's
    // layer explicitly.
    root.gameObject.layer = parent.gameObject.layer;
    root.SetParent(parent, false);
    // SetParent with false keeps local values, and the local transform is then reset explicitly to
    // identity under the parent.
    root.localPosition = Vector3.zero; root.localRotation = Quaternion.identity;
    root.localScale = Vector3.one;
    var drones = new Transform[DroneCount];
    // All four drones start at the root's origin with identity rotation, so they overlap until
    // something moves the returned transforms.
    for (int i = 0; i < DroneCount; i++)
    {
        var go = new GameObject("drone-" + i) { layer = parent.gameObject.layer };
        var tr = go.transform;
        tr.SetParent(root, false); tr.localScale = Vector3.one;
        var mf = go.AddComponent<MeshFilter>(); mf.sharedMesh = droneMesh;
        var mr = go.AddComponent<MeshRenderer>();
        // This array has six entries; the beam and guide arrays match it except for the fifth,
        // which is FxMat here, BeamMat for the beam and GuideMat for the guide.
        mr.sharedMaterials = new Material[] { HullMat(), GlowMat(), TrussMat(), SolarMat(),
                                              FxMat(), DeckMat() };
        // Shadows and light and reflection probes are switched off for the drone, and the same
        // four settings are applied to its beam.
        mr.shadowCastingMode = ShadowCastingMode.Off;
        mr.receiveShadows = false;
        mr.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
        mr.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;

        // Capture beam child, carried with the drone frame.
        var bgo = new GameObject("beam") { layer = parent.gameObject.layer };
        var bt = bgo.transform;
        bt.SetParent(tr, false);
        // The beam's origin sits below and ahead of the drone's centre, close to the underside
        // sensor pod at (0, -0.34r, 0.35r). Because the beam is a child of tr, it moves with its
        // drone.
        bt.localPosition = new Vector3(0, -0.36f * r, 0.46f * r);
        bt.localRotation = Quaternion.Euler(0, 0, 180);
        bgo.AddComponent<MeshFilter>().sharedMesh = beamMesh;
        var bmr = bgo.AddComponent<MeshRenderer>();
        bmr.sharedMaterials = new Material[] { HullMat(), GlowMat(), TrussMat(),
                                               SolarMat(), BeamMat(), DeckMat() };
        bmr.shadowCastingMode = ShadowCastingMode.Off;
        bmr.receiveShadows = false;
        bmr.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
        bmr.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
        drones[i] = tr;
    }
    return drones;
}

/// <summary>Guide ring around the orbital ring, drawn with the guide material.
/// Created inactive.</summary>
private static GameObject BuildGuideRail(Transform parent, float ringR, float thick, int planetId)
{
    var b = new MeshBuilder();

    // Two thin guide tori.
    b.Torus((int)Layer.Beam, ringR, Mathf.Max(0.35f, thick * 0.16f), 0, 0,
            Mathf.PI * 2, 96);
    b.Torus((int)Layer.Beam, ringR, Mathf.Max(0.22f, thick * 0.1f),
            thick * 1.1f, 0, Mathf.PI * 2, 96);

    // Low-profile ribs, one per chunk.
    for (int i = 0; i < ChunkCount; i++)
    {
        // Adding 0.5 puts each rib at the centre of a chunk's angular slice and not on a chunk
        // boundary.
        float ad = Mathf.PI * 2f * (i + 0.5f) / ChunkCount;
        Vector3 tan = new Vector3(Mathf.Cos(ad), 0, Mathf.Sin(ad));
        var rot = Quaternion.LookRotation(tan, Vector3.up);
        b.Box((int)Layer.Beam, tan * ringR + Vector3.up * (thick * 0.55f),
              new Vector3(thick * 0.42f, thick * 1.5f, thick * 0.3f), rot);
    }

    var go = new GameObject("guide-" + planetId);
    go.layer = parent.gameObject.layer;
    go.transform.SetParent(parent, false);
    go.transform.localPosition = Vector3.zero;
    go.transform.localRotation = Quaternion.identity;
    go.transform.localScale = Vector3.one;
    // The guide bakes its own mesh, named with planetId like the drone meshes.
    go.AddComponent<MeshFilter>().sharedMesh = b.ToMesh("resonance-guide-" + planetId);
    var mr = go.AddComponent<MeshRenderer>();
    mr.sharedMaterials = new Material[] { HullMat(), GlowMat(), TrussMat(),
                                          SolarMat(), GuideMat(), DeckMat() };
    mr.shadowCastingMode = ShadowCastingMode.Off;
    mr.receiveShadows = false;
    mr.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
    mr.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
    // The object is fully built and then deactivated, so the caller decides when the guide
    // appears.
    go.SetActive(false);
    return go;
}
}
}
