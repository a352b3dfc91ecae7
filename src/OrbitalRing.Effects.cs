/*
 * Builds the glowing effect objects of a planet's ring and animates them every frame from time
 * kept on an Entry. Each Build method assembles meshes with MeshBuilder and creates child
 * GameObjects under the given parent. It returns their transforms and materials through the return
 * value and out parameters. AnimateRipples and AnimateVents read these back from Entry fields such
 * as Ripples, VentMats, LinkDots and MistMat. AnimateVents also moves the link dots, both mist
 * layers and the plume from one clock and one shared throb factor. HullMat builds a single opaque
 * hull material on first use and caches it.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using NebulaAPI;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace ResonanceCore;

internal static partial class OrbitalRing
{
    // ----------------------------------------------------------------------
    // Link dots
    // ----------------------------------------------------------------------

    private static Transform[] BuildLinkDots(Transform parent, Vector3[] a,
                                             Vector3[] b, float bandW,
                                             int planetId, out Material dotMat)
    {
        // Creates two dots per link index i, both starting at a[i]; AnimateVents later slides them
        // from LinkA to LinkB. They are stored at index i*2+j, and AnimateVents decodes that
        // layout with i>>1 and i&1.
        MeshBuilder dotMb = new MeshBuilder();
        // Dot thickness is 4.8% of the band width, with a floor of 0.3. For example, bandW 10
        // gives 0.48, and bandW 5 gives 0.24, which rises to 0.3.
        float dw = Mathf.Max(0.3f, bandW * 0.048f);
        // The box is 2.6 times longer along local z, so when AnimateVents points the dot's forward
        // axis along the link, the long side follows the link.
        dotMb.Box(4, Vector3.zero,
                  new Vector3(dw * 0.9f, dw * 0.9f, dw * 2.6f),
                  Quaternion.identity);
        // One mesh is shared by every dot of this planet.
        Mesh dotMesh = dotMb.ToMesh("resonance-link-dot-" + planetId);

        // All dots share this single material, and it is handed out so AnimateVents can recolour
        // every dot with one call. It uses queue value 3052, the same value the vent shock rings
        // use.
        dotMat = MakeAdditive("resonance-link-dot",
                              new Color(0.70f, 0.98f, 1.00f, 0.55f), 3052);

        // The array holds two slots per entry of a, so an empty a gives an empty array.
        Transform[] dots = new Transform[a.Length * 2];
        for (int i = 0; i < a.Length; i++)
        {
            for (int j = 0; j < 2; j++)
            {
                GameObject go = new GameObject("link-dot-" + planetId +
                                               "-" + i + "-" + j);
                // Each child copies the parent's layer, so layer-based camera culling treats it
                // like the parent.
                go.layer = parent.gameObject.layer;
                // Passing false keeps the local values, so the localPosition set below is measured
                // in the parent's space.
                go.transform.SetParent(parent, false);
                go.transform.localPosition = a[i];
                go.AddComponent<MeshFilter>().sharedMesh = dotMesh;
                MeshRenderer mr = go.AddComponent<MeshRenderer>();
                // The same material fills all six slots, so any submesh drawn by this renderer
                // uses it.
                mr.sharedMaterials = new[]
                {
                    dotMat, dotMat, dotMat, dotMat, dotMat, dotMat
                };
                // Shadows, light probes and reflection probes are switched off for these glow
                // objects.
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                mr.receiveShadows = false;
                mr.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
                mr.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
                dots[i * 2 + j] = go.transform;
            }
        }
        return dots;
    }

    // ----------------------------------------------------------------------
    // Shield ripples
    // ----------------------------------------------------------------------

    private static Transform[] BuildShieldRipples(Transform parent,
                                                  float ringR,
                                                  float bandW, float planetR,
                                                  float baseR,
                                                  int planetId,
                                                  out Material[] mats)
    {
        // A single mesh holds two concentric tori. The outer one has radius baseR and tube 3% of
        // baseR; the inner one has radius 0.66·baseR and tube 2%.
        MeshBuilder mb = new MeshBuilder();
        mb.TorusAt(4, Vector3.zero, baseR, baseR * 0.03f,
                   0f, 0f, Mathf.PI * 2f, 4);
        mb.TorusAt(4, Vector3.zero, baseR * 0.66f, baseR * 0.02f,
                   0f, 0f, Mathf.PI * 2f, 4);
        Mesh mesh = mb.ToMesh("resonance-ripple-" + planetId);

        // Every ripple sits at this distance from the parent's origin, 1.318 times the planet
        // radius.
        float altitude = planetR * 1.318f;
        // Sixteen slots hold eight positions with two layers each, stored at index i*2+j.
        Transform[] arr = new Transform[16];
        mats = new Material[16];

        // The prototype serves only as a template. Every ripple gets its own copy, so
        // AnimateRipples can give each one a different alpha.
        Material proto = MakeAdditive("resonance-ripple-" + planetId,
                                      new Color(0.55f, 0.92f, 1.00f, 0.22f),
                                      3048);

        for (int i = 0; i < 8; i++)
        {
            // The eight angles are 45° apart with a 0.17 rad offset, the same angles
            // BuildEnergyVents uses for the vents.
            float ang = Mathf.PI * 2f * i / 8f + 0.17f;
            // This points from the origin toward a spot on the ring raised 0.42·bandW. Normalising
            // it and then multiplying by altitude moves the ripple onto a sphere of that radius
            // instead of onto the ring.
            Vector3 dir = new Vector3(Mathf.Cos(ang) * ringR,
                                      bandW * 0.42f,
                                      Mathf.Sin(ang) * ringR).normalized;
            Vector3 pos = dir * altitude;
            // Turning local up onto dir makes the local XZ plane tangent to that sphere;
            // AnimateRipples scales only x and z.
            Quaternion rot = Quaternion.FromToRotation(Vector3.up, dir);
            // AnimateRipples uses the index parity to tell the layers apart: j=0 becomes the
            // expanding ripple and j=1 the smaller pulsing one.
            for (int j = 0; j < 2; j++)
            {
                GameObject go = new GameObject("ripple-" + planetId + "-" + i +
                                               "-" + j);
                go.layer = parent.gameObject.layer;
                go.transform.SetParent(parent, false);
                go.transform.localPosition = pos;
                go.transform.localRotation = rot;
                go.transform.localScale = Vector3.one;
                go.AddComponent<MeshFilter>().sharedMesh = mesh;

                Material m = new Material(proto);
                m.name = "resonance-ripple-" + planetId + "-" + i + "-" + j;
                // The queue value is copied over from the prototype explicitly.
                m.renderQueue = proto.renderQueue;
                mats[i * 2 + j] = m;

                MeshRenderer mr = go.AddComponent<MeshRenderer>();
                mr.sharedMaterials = new[] { m, m, m, m, m, m };
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                mr.receiveShadows = false;
                mr.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
                mr.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
                arr[i * 2 + j] = go.transform;
            }
        }
        return arr;
    }

    /// <summary>
    /// Advances RippleT, then animates each ripple by its index. pair = i&gt;&gt;1 picks the
    /// position, and the low bit chooses expanding or pulsing behaviour.
    /// </summary>
    private static void AnimateRipples(Entry e, float dt)
    {
        // When no ripples were built, the method returns early and RippleT does not advance.
        if (e.Ripples == null || e.Ripples.Length == 0)
        {
            return;
        }

        e.RippleT += dt;
        float t = e.RippleT;

        for (int i = 0; i < e.Ripples.Length; i++)
        {
            Transform go = e.Ripples[i];
            if (go == null)
            {
                continue;
            }
            int pair = i >> 1;
            bool sub = (i & 1) != 0;
            // A missing material only skips the recolouring; the transform is still scaled.
            Material m = e.RippleMats != null && i < e.RippleMats.Length
                             ? e.RippleMats[i] : null;
            if (!sub)
            {
                // The phase loops every 2.5 s (t*0.4), and each position is shifted by 0.13 so the
                // positions don't pulse together. At t=1 with pair 2, ph = 0.4+0.26 = 0.66.
                float ph = Mathf.Repeat(t * 0.4f + pair * 0.13f, 1f);
                // Scale grows from 0.45 to 2.35, and the power of 0.85 makes it grow a little
                // faster early in the cycle. At ph=0.66, 0.66^0.85≈0.70, so scale ≈ 0.45+1.9·0.70
                // ≈ 1.79.
                float scale = Mathf.Lerp(0.45f, 2.35f, Mathf.Pow(ph, 0.85f));
                go.localScale = new Vector3(scale, 1f, scale);
                // Alpha is zero at both ends of the cycle, so the snap from 2.35 back to 0.45
                // happens while the ripple is invisible. Alpha peaks at 0.26 when ph=0.5.
                float alpha = Mathf.Pow(Mathf.Sin(ph * Mathf.PI), 0.75f) * 0.26f;
                if (m != null)
                {
                    Color c = new Color(0.55f, 0.92f, 1.00f,
                                        Mathf.Clamp(alpha, 0f, 0.30f));
                    // Both colour properties are written when present, so the tint applies
                    // whichever one the shader uses.
                    if (m.HasProperty("_Color"))
                    {
                        m.SetColor("_Color", c);
                    }
                    if (m.HasProperty("_TintColor"))
                    {
                        m.SetColor("_TintColor", c);
                    }
                }
            }
            else
            {
                // The pulse swings between 0.70 and 1.00 with a period of about 2.42 s (2π/2.6),
                // which gives a scale between 0.385 and 0.55.
                float pulse = 0.85f + 0.15f *
                              Mathf.Sin(t * 2.6f + pair * 1.1f);
                float scale = pulse * 0.55f;
                go.localScale = new Vector3(scale, 1f, scale);
                // Alpha ranges from 0.07 to 0.17 and runs 0.8 rad ahead of the scale pulse.
                float alpha = 0.12f + 0.05f *
                              Mathf.Sin(t * 2.6f + pair * 1.1f + 0.8f);
                if (m != null)
                {
                    Color c = new Color(0.55f, 0.92f, 1.00f,
                                        Mathf.Clamp(alpha, 0f, 0.30f));
                    if (m.HasProperty("_Color"))
                    {
                        m.SetColor("_Color", c);
                    }
                    if (m.HasProperty("_TintColor"))
                    {
                        m.SetColor("_TintColor", c);
                    }
                }
            }
        }
    }

    // ----------------------------------------------------------------------
    // Band fog component
    // ----------------------------------------------------------------------

    private static Transform BuildRingMist(Transform parent,
                                           float ringR, float bandW,
                                           float thick, int planetId,
                                           out Material mistMat,
                                           out Transform mist2,
                                           out Material mist2Mat)
    {
        // The curtain span has a floor of 3.5 and the width a floor of 1.8. With bandW 10, span is
        // 10.5 and width is 4.6.
        float span = Mathf.Max(3.5f, bandW * 1.05f);
        float width = Mathf.Max(1.8f, bandW * 0.46f);

        MeshBuilder mb = new MeshBuilder();
        // Every step places two crossed curtains at radius ringR, raised 0.44·bandW, with angles
        // in steps of 2π/24.
        for (int i = 0; i < ChunkCount; i++)
        {
            float ang = Mathf.PI * 2f * i / 24f;
            Vector3 center = new Vector3(Mathf.Cos(ang) * ringR,
                                         bandW * 0.44f,
                                         Mathf.Sin(ang) * ringR);
            // Each curtain faces outward from the ring centre and is then tipped 22° about its
            // local x axis.
            Quaternion rot = Quaternion.LookRotation(
                                 new Vector3(Mathf.Cos(ang), 0f,
                                             Mathf.Sin(ang)),
                                 Vector3.up)
                             * Quaternion.Euler(22f, 0f, 0f);
            mb.Curtain(4, center, rot, width, span, 1f);
            // The second curtain is turned 70° about y and is 82% as wide and 84% as long, so the
            // two cross.
            mb.Curtain(4, center, rot * Quaternion.Euler(0f, 70f, 0f),
                       width * 0.82f, span * 0.84f, 1f);
        }
        // All the curtains are combined into one mesh, which both mist layers share.
        Mesh mesh = mb.ToMesh("resonance-mist-" + planetId);

        GameObject go = new GameObject("ring-mist-" + planetId);
        go.layer = parent.gameObject.layer;
        go.transform.SetParent(parent, false);
        go.transform.localPosition = Vector3.zero;
        go.transform.localRotation = Quaternion.identity;
        go.transform.localScale = Vector3.one;
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        // The mist gets its own copy of the plume material, so changing MistMat does not affect
        // the vents or the core.
        mistMat = new Material(PlumeMat());
        mistMat.name = "resonance-mist-" + planetId;
        mistMat.renderQueue = PlumeMat().renderQueue;
        MeshRenderer mr = go.AddComponent<MeshRenderer>();
        mr.sharedMaterials = new[]
        {
            mistMat, mistMat, mistMat, mistMat, mistMat, mistMat
        };
        mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        mr.receiveShadows = false;
        mr.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
        mr.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;

        // The second layer reuses the same mesh but is raised 0.10·bandW, turned 17° and scaled
        // 0.8% wider and 10% taller, so the two layers don't overlap exactly.
        GameObject go2 = new GameObject("ring-mist2-" + planetId);
        go2.layer = parent.gameObject.layer;
        go2.transform.SetParent(parent, false);
        go2.transform.localPosition = new Vector3(0f, bandW * 0.10f, 0f);
        go2.transform.localRotation = Quaternion.Euler(0f, 17f, 0f);
        go2.transform.localScale = new Vector3(1.008f, 1.10f, 1.008f);
        go2.AddComponent<MeshFilter>().sharedMesh = mesh;
        mist2Mat = new Material(PlumeMat());
        mist2Mat.name = "resonance-mist2-" + planetId;
        mist2Mat.renderQueue = PlumeMat().renderQueue;
        // Shifting the texture keeps the two layers' patterns out of line. AnimateVents keeps the
        // 0.61 in v but sets u back to 0.
        mist2Mat.SetTextureOffset("_MainTex", new Vector2(0.37f, 0.61f));
        MeshRenderer mr2 = go2.AddComponent<MeshRenderer>();
        mr2.sharedMaterials = new[]
        {
            mist2Mat, mist2Mat, mist2Mat, mist2Mat, mist2Mat, mist2Mat
        };
        mr2.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        mr2.receiveShadows = false;
        mr2.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
        mr2.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;

        mist2 = go2.transform;
        return go.transform;
    }

    // ----------------------------------------------------------------------
    // Energy vent component
    // ----------------------------------------------------------------------

    private static Transform[] BuildEnergyVents(Transform parent,
                                                float ringR,
                                                float bandW, float thick,
                                                float h, int planetId,
                                                out Material[] mats,
                                                out float ventY,
                                                out Transform[] cores,
                                                out Material[] coreMats,
                                                out Transform[] shocks,
                                                out Material[] shockMats)
    {
        // Vent meshes scale with bandW/11, with a floor of 0.45. bandW 11 gives 1.0, and bandW 3
        // gives 0.45.
        float scl = Mathf.Max(0.45f, bandW / 11f);
        MeshBuilder mb = new MeshBuilder();
        mb.Cone(4, Vector3.zero, Quaternion.identity,
                1.15f * scl, 2.45f * scl, 4.6f * scl, h, 9, 14, 3f);
        // The second cone is turned 24° and is 74% as tall, layered inside the first within the
        // same mesh.
        mb.Cone(4, Vector3.zero, Quaternion.Euler(0f, 24f, 0f),
                0.85f * scl, 1.8f * scl, 3.4f * scl, h * 0.74f, 7, 12, 2f);
        Mesh mesh = mb.ToMesh("resonance-vent-" + planetId);

        // The core mesh is a smaller cone plus two stacked tubes, one from 0 to 0.42·h and a
        // thinner one from 0.42·h to 0.66·h.
        MeshBuilder cb = new MeshBuilder();
        cb.Cone(4, Vector3.zero, Quaternion.identity,
                0.5f * scl, 1.05f * scl, 2f * scl, h * 0.52f, 6, 10, 2f);
        cb.Tube(4, Vector3.zero,
                new Vector3(0f, h * 0.42f, 0f),
                Mathf.Max(0.1f, 0.3f * scl), 6);
        cb.Tube(4, new Vector3(0f, h * 0.42f, 0f),
                new Vector3(0f, h * 0.66f, 0f),
                Mathf.Max(0.05f, 0.16f * scl), 6);
        Mesh coreMesh = cb.ToMesh("resonance-vent-core-" + planetId);

        MeshBuilder sb = new MeshBuilder();
        // The shock mesh has two tori with radii of 0.30·bandW and 0.15·bandW, each with its own
        // minimum size.
        sb.TorusAt(4, Vector3.zero,
                   Mathf.Max(1.2f, bandW * 0.30f),
                   Mathf.Max(0.05f, bandW * 0.016f),
                   0f, 0f, Mathf.PI * 2f, 4);
        sb.TorusAt(4, Vector3.zero,
                   Mathf.Max(0.6f, bandW * 0.15f),
                   Mathf.Max(0.04f, bandW * 0.011f),
                   0f, 0f, Mathf.PI * 2f, 4);
        Mesh shockMesh = sb.ToMesh("resonance-vent-shock-" + planetId);

        // ventY is handed back so AnimateVents can bob the vents around this height (as e.VentY).
        ventY = bandW * 0.66f;
        // There are eight vents, and each has a core and a shock ring that share its index i
        // across all six arrays.
        Transform[] arr = new Transform[VentCount];
        mats = new Material[VentCount];
        cores = new Transform[VentCount];
        coreMats = new Material[VentCount];
        shocks = new Transform[VentCount];
        shockMats = new Material[VentCount];

        // Every shock ring gets its own copy of this prototype, so their alphas can fade
        // independently.
        Material shockProto = MakeAdditive("resonance-vent-shock-" + planetId,
                                            new Color(0.62f, 0.95f, 1.00f, 0.55f),
                                            3052);

        for (int i = 0; i < VentCount; i++)
        {
            // The angles match the ripples, and each vent sits on the ring circle itself at height
            // ventY.
            float ang = Mathf.PI * 2f * i / VentCount + 0.17f;
            Vector3 pos = new Vector3(Mathf.Cos(ang) * ringR,
                                      ventY,
                                      Mathf.Sin(ang) * ringR);
            GameObject go = new GameObject("vent-" + planetId + "-" + i);
            go.layer = parent.gameObject.layer;
            go.transform.SetParent(parent, false);
            go.transform.localPosition = pos;
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            // Every vent and every core gets its own copy of the plume material, so its texture
            // scroll and alpha can be set separately.
            Material m = new Material(PlumeMat());
            m.name = "resonance-vent-" + planetId + "-" + i;
            m.renderQueue = PlumeMat().renderQueue;
            mats[i] = m;
            MeshRenderer mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterials = new[] { m, m, m, m, m, m };
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            mr.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            mr.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
            arr[i] = go.transform;

            GameObject core = new GameObject("vent-core-" + planetId + "-" + i);
            core.layer = parent.gameObject.layer;
            core.transform.SetParent(parent, false);
            core.transform.localPosition = pos;
            core.AddComponent<MeshFilter>().sharedMesh = coreMesh;
            Material cm = new Material(PlumeMat());
            cm.name = "resonance-vent-core-" + planetId + "-" + i;
            cm.renderQueue = PlumeMat().renderQueue;
            // This sets a starting tint for the core. AnimateVents overwrites it every frame.
            if (cm.HasProperty("_Color"))
            {
                cm.SetColor("_Color", new Color(0.82f, 0.99f, 1.00f, 0.8f));
            }
            if (cm.HasProperty("_TintColor"))
            {
                cm.SetColor("_TintColor", new Color(0.82f, 0.99f, 1.00f, 0.8f));
            }
            coreMats[i] = cm;
            MeshRenderer cmr = core.AddComponent<MeshRenderer>();
            cmr.sharedMaterials = new[] { cm, cm, cm, cm, cm, cm };
            cmr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            cmr.receiveShadows = false;
            cmr.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            cmr.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
            cores[i] = core.transform;

            GameObject shock = new GameObject("vent-shock-" + planetId + "-" + i);
            shock.layer = parent.gameObject.layer;
            shock.transform.SetParent(parent, false);
            shock.transform.localPosition = pos;
            shock.AddComponent<MeshFilter>().sharedMesh = shockMesh;
            Material sm = new Material(shockProto);
            sm.name = "resonance-vent-shock-" + planetId + "-" + i;
            sm.renderQueue = shockProto.renderQueue;
            shockMats[i] = sm;
            MeshRenderer smr = shock.AddComponent<MeshRenderer>();
            smr.sharedMaterials = new[] { sm, sm, sm, sm, sm, sm };
            smr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            smr.receiveShadows = false;
            smr.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            smr.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
            shocks[i] = shock.transform;
        }
        return arr;
    }

    /// <summary>
    /// Every effect here runs on VentT. If no vents exist, the method returns before advancing the
    /// clock, so the link dots, both mist layers and the plume stop as well.
    /// </summary>
    private static void AnimateVents(Entry e, float dt)
    {
        if (e.Vents == null || e.Vents.Length == 0)
        {
            return;
        }

        e.VentT += dt;
        float t = e.VentT;

        // The shared throb mixes a slow wave with a faster small one and stays roughly between
        // 0.50 and 1.06. It scales the vent heights, vent alpha, core height and alpha, shock
        // alpha and the plume.
        float throb = 0.78f + 0.22f * Mathf.Sin(t * 0.73f) +
                      0.06f * Mathf.Sin(t * 2.9f);
        throb = Mathf.Clamp(throb, 0.38f, 1.12f);

        for (int i = 0; i < e.Vents.Length; i++)
        {
            Transform go = e.Vents[i];
            if (go == null)
            {
                continue;
            }
            // Each vent's phase is offset by 1.63 rad, so the vents move out of step.
            float phase = i * 1.63f;
            // Vents spin at 9°/s, and each one starts 47° further on.
            go.localRotation = Quaternion.Euler(0f, t * 9f + i * 47f, 0f);

            // Width wobbles about 0.86–1.04, while height wobbles 0.68–1.00 and is then multiplied
            // by throb.
            float sclX = 0.9f + 0.1f * Mathf.Sin(t * 1.15f + phase) +
                         0.04f * Mathf.Sin(t * 3.1f + phase * 2f);
            float sclY = (0.84f + 0.16f *
                          Mathf.Sin(t * 0.89f + phase * 1.7f)) * throb;
            go.localScale = new Vector3(sclX, sclY, sclX);

            // The vent bobs ±3.5% of the band width around VentY. The core and shock reuse yOff,
            // so they move with the vent.
            float yOff = e.VentY + e.BandW * 0.035f *
                         Mathf.Sin(t * 1.35f + phase * 0.7f);
            // Only y changes; x and z stay at the ring positions set at build time.
            go.localPosition = new Vector3(go.localPosition.x, yOff,
                                           go.localPosition.z);

            Material m = e.VentMats != null && i < e.VentMats.Length
                             ? e.VentMats[i] : null;
            if (m != null)
            {
                if (m.HasProperty("_MainTex"))
                {
                    // The texture scrolls in negative v at 0.62 per second, and each vent gets its
                    // own fixed u offset.
                    m.SetTextureOffset("_MainTex",
                                       new Vector2(i * 0.171f,
                                                   -(t * 0.62f + i * 0.23f)));
                }
                // The raw alpha spans about 0.08–0.60. It is then multiplied by throb and clamped
                // to 0.1–0.6.
                float aC = 0.34f + 0.16f * Mathf.Sin(t * 2.6f + phase) +
                           0.10f * Mathf.Sin(t * 6.9f + phase * 2.1f);
                Color c = new Color(0.66f, 0.95f, 1.00f,
                                    Mathf.Clamp(aC * throb, 0.1f, 0.6f));
                if (m.HasProperty("_Color"))
                {
                    m.SetColor("_Color", c);
                }
                if (m.HasProperty("_TintColor"))
                {
                    m.SetColor("_TintColor", c);
                }
            }

            // The core and shock arrays are each checked separately, so a missing core or shock
            // does not stop the vent.
            if (e.VentCores != null && i < e.VentCores.Length &&
                e.VentCores[i] != null)
            {
                Transform core = e.VentCores[i];
                float cphase = phase + 0.9f;
                // The core rides 0.02·bandW above the vent.
                core.localPosition = new Vector3(core.localPosition.x,
                                                 yOff + e.BandW * 0.02f,
                                                 core.localPosition.z);
                // The core turns the opposite way at 54°/s, against the vent's 9°/s.
                core.localRotation = Quaternion.Euler(0f,
                                                     -(t * 54f + i * 31f), 0f);
                float cScale = 0.94f + 0.08f * Mathf.Sin(t * 3.2f + cphase);
                core.localScale = new Vector3(cScale,
                                              (0.92f + 0.14f *
                                               Mathf.Sin(t * 2.1f + cphase)) *
                                              throb,
                                              cScale);
                Material cm = e.VentCoreMats != null &&
                              i < e.VentCoreMats.Length
                                  ? e.VentCoreMats[i] : null;
                if (cm != null)
                {
                    if (cm.HasProperty("_MainTex"))
                    {
                        cm.SetTextureOffset("_MainTex",
                                            new Vector2(0f,
                                                        -(t * 1.55f + i * 0.37f)));
                    }
                    // Core alpha flickers around 0.62 with two waves and is then clamped to
                    // 0.30–0.95 after the throb is applied.
                    float cAlpha = 0.62f + 0.2f * Mathf.Sin(t * 4.3f + cphase) +
                                   0.1f * Mathf.Sin(t * 9.1f + cphase * 1.7f);
                    Color cc = new Color(0.90f, 1.00f, 1.00f,
                                          Mathf.Clamp(cAlpha * throb,
                                                      0.30f, 0.95f));
                    if (cm.HasProperty("_Color"))
                    {
                        cm.SetColor("_Color", cc);
                    }
                    if (cm.HasProperty("_TintColor"))
                    {
                        cm.SetColor("_TintColor", cc);
                    }
                }
            }

            if (e.VentShocks != null && i < e.VentShocks.Length &&
                e.VentShocks[i] != null)
            {
                Transform shk = e.VentShocks[i];
                // This sawtooth runs from 0 to 1 about every 1.61 s (1/0.62). Each ring is shifted
                // by 0.37.
                float p = Mathf.Repeat(t * 0.62f + i * 0.37f, 1f);
                // The ring rises from 0.14·bandW above the vent through 0.78·VentH. At p=0.5 it
                // sits 0.39·VentH up that path.
                shk.localPosition = new Vector3(shk.localPosition.x,
                                                yOff + e.BandW * 0.14f +
                                                p * e.VentH * 0.78f,
                                                shk.localPosition.z);
                // The ring widens from 0.55 to 2.15 as it rises.
                float ss = 0.55f + p * 1.6f;
                shk.localScale = new Vector3(ss, 1f, ss);
                shk.localRotation = Quaternion.Euler(0f, t * 12f + i * 23f, 0f);
                Material sm = e.VentShockMats != null && i < e.VentShockMats.Length
                                  ? e.VentShockMats[i] : null;
                if (sm != null)
                {
                    // Squaring the sine fades the ring in and out, and alpha is zero at the moment
                    // p wraps back to the bottom.
                    float curve = Mathf.Sin(p * Mathf.PI);
                    float alpha = Mathf.Clamp(0.30f * curve * curve * throb,
                                              0f, 0.34f);
                    Color c = new Color(0.62f, 0.95f, 1.00f, alpha);
                    if (sm.HasProperty("_Color"))
                    {
                        sm.SetColor("_Color", c);
                    }
                    if (sm.HasProperty("_TintColor"))
                    {
                        sm.SetColor("_TintColor", c);
                    }
                }
            }
        }

        if (e.Plume != null)
        {
            // The plume receives the same throb, so it pulses in step with the vents.
            e.Plume.Update(dt, throb);
        }

        // Each link carries two dots. The second dot runs half a cycle behind the first, and the
        // cycle lasts about 1.82 s (1/0.55).
        if (e.LinkDots != null && e.LinkA != null && e.LinkB != null)
        {
            for (int i = 0; i < e.LinkDots.Length; i++)
            {
                Transform dot = e.LinkDots[i];
                if (dot == null)
                {
                    continue;
                }
                int pair = i >> 1;
                // Dots with no matching link pair are skipped.
                if (pair >= e.LinkA.Length || pair >= e.LinkB.Length)
                {
                    continue;
                }
                float phase = Mathf.Repeat(t * 0.55f + (i & 1) * 0.5f +
                                           pair * 0.13f, 1f);
                Vector3 a = e.LinkA[pair];
                Vector3 b = e.LinkB[pair];
                dot.localPosition = Vector3.Lerp(a, b, phase);
                Vector3 dir = b - a;
                // When the endpoints nearly coincide, the direction is too short to point along,
                // so the dot keeps its previous rotation.
                if (dir.sqrMagnitude > 0.001f)
                {
                    dot.localRotation = Quaternion.LookRotation(dir,
                                                                Vector3.up);
                }
                // Dots are smallest (0.35) at the ends of a link and largest (1.45) halfway along.
                float curve = Mathf.Sin(phase * Mathf.PI);
                dot.localScale = Vector3.one * (0.35f + curve * 1.10f);
            }
            if (e.LinkDotMat != null)
            {
                // Because the material is shared, every dot blinks together, with alpha between
                // 0.13 and 0.33.
                float aD = 0.23f + 0.10f * Mathf.Sin(t * 3.4f);
                Color c = new Color(0.72f, 0.98f, 1.00f,
                                    Mathf.Clamp(aD, 0.1f, 0.36f));
                if (e.LinkDotMat.HasProperty("_Color"))
                {
                    e.LinkDotMat.SetColor("_Color", c);
                }
                if (e.LinkDotMat.HasProperty("_TintColor"))
                {
                    e.LinkDotMat.SetColor("_TintColor", c);
                }
            }
        }

        if (e.Mist != null)
        {
            // The first mist layer turns at 3.4°/s and bobs ±5% of the band width.
            e.Mist.localRotation = Quaternion.Euler(0f, t * 3.4f, 0f);
            e.Mist.localPosition = new Vector3(0f,
                                               e.BandW * 0.05f *
                                               Mathf.Sin(t * 0.9f),
                                               0f);
        }
        if (e.MistMat != null)
        {
            // The raw alpha is clamped to 0.22–0.95 and then multiplied by 0.55, so the mist never
            // exceeds about 0.52.
            float aM = 0.55f + 0.3f * Mathf.Sin(t * 1.25f) +
                       0.12f * Mathf.Sin(t * 3.9f);
            Color c = new Color(0.62f, 0.94f, 1.00f,
                                 Mathf.Clamp(aM, 0.22f, 0.95f) * 0.55f);
            if (e.MistMat.HasProperty("_MainTex"))
            {
                e.MistMat.SetTextureOffset("_MainTex", new Vector2(0f, -t * 0.3f));
            }
            if (e.MistMat.HasProperty("_Color"))
            {
                e.MistMat.SetColor("_Color", c);
            }
            if (e.MistMat.HasProperty("_TintColor"))
            {
                e.MistMat.SetColor("_TintColor", c);
            }
        }
        if (e.Mist2 != null)
        {
            // The second layer turns the other way at 2.1°/s and starts at the 17° set at build
            // time.
            e.Mist2.localRotation = Quaternion.Euler(0f, -t * 2.1f + 17f, 0f);
            e.Mist2.localPosition = new Vector3(0f,
                                                e.BandW * 0.10f +
                                                e.BandW * 0.07f *
                                                Mathf.Sin(t * 0.7f + 1.1f),
                                                0f);
        }
        if (e.Mist2Mat != null)
        {
            float aF = 0.48f + 0.32f * Mathf.Sin(t * 1.7f + 2.3f) +
                       0.10f * Mathf.Sin(t * 5.1f);
            Color c = new Color(0.58f, 0.90f, 1.00f,
                                 Mathf.Clamp(aF, 0.18f, 0.85f) * 0.42f);
            if (e.Mist2Mat.HasProperty("_MainTex"))
            {
                // The 0.61 in v keeps the offset set at build time, while u is set back to 0.
                e.Mist2Mat.SetTextureOffset("_MainTex",
                                             new Vector2(0f, -t * 0.44f + 0.61f));
            }
            if (e.Mist2Mat.HasProperty("_Color"))
            {
                e.Mist2Mat.SetColor("_Color", c);
            }
            if (e.Mist2Mat.HasProperty("_TintColor"))
            {
                e.Mist2Mat.SetColor("_TintColor", c);
            }
        }
    }

    private static string ShaderName(Material m)
    {
        // The method returns the shader's name, or a fixed placeholder string when the material or
        // its shader is null.
        return m == null || m.shader == null ? "无" : m.shader.name;
    }

    // ----------------------------------------------------------------------
    // Painted hull helpers
    // ----------------------------------------------------------------------

    private static Material HullMat()
    {
        // The hull material is built only once and cached in _hull, so every caller shares it and
        // any change to it shows on every hull that uses it.
        if (_hull != null)
        {
            return _hull;
        }
        _hull = new Material(PickOpaque());
        _hull.name = "resonance-ring-hull";
        Color bright = Color.white;
        // A white base colour leaves the panel texture's own colours unchanged.
        if (_hull.HasProperty("_Color"))
        {
            _hull.SetColor("_Color", bright);
        }
        if (_hull.HasProperty("_MainTex"))
        {
            _hull.SetTexture("_MainTex", PanelTex());
        }
        // Panel detail, surface values and the emission map are applied in turn, after the main
        // texture has been set.
        ApplyPanelDetail(_hull, 1.35f);
        ApplySurface(_hull, 0.32f, 0.42f);
        ApplyEmissionMap(_hull, PanelEmissionTex(),
                         new Color(0.075f, 0.087f, 0.114f), new Color(0.055f, 0.064f, 0.084f),
                         "hull");
        return _hull;
    }
}
