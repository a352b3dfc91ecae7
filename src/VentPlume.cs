/*
 * One plume of glowing blobs over each energy vent of a ring. Every blob climbs from its vent to
 * about ventH above it, swelling and fading on the way, and the vents' shared throb scales its
 * size and brightness. All blobs share one sphere mesh; each has its own copy of the plume
 * material with the blob texture, so its alpha can change alone. Release destroys the plume's
 * objects, materials and mesh.
 */
using UnityEngine;
using Object = UnityEngine.Object;

namespace ResonanceCore
{
    internal static partial class OrbitalRing
    {
        private sealed class VentPlume
        {
            // Blobs of one vent are spaced evenly over the climb, so the column never empties.
            private const int BlobsPerVent = 5;
            private const float RiseSeconds = 2.6f;

            private readonly GameObject _root;
            private readonly Mesh _mesh;
            private readonly Transform[] _blobs;
            private readonly Material[] _mats;
            private readonly Vector3[] _from;
            private readonly float _height;
            private float _t;

            public VentPlume(Transform parent, Vector3[] ventPos, float ventH, Texture2D blobTex, int planetId)
            {
                _height = ventH;
                _root = new GameObject("ring-plume-" + planetId);
                _root.layer = parent.gameObject.layer;
                _root.transform.SetParent(parent, false);
                var mb = new MeshBuilder();
                mb.Sphere(0, Vector3.zero, 0.5f, 6, 10);
                _mesh = mb.ToMesh("resonance-plume-blob-" + planetId);

                int n = ventPos.Length * BlobsPerVent;
                _blobs = new Transform[n];
                _mats = new Material[n];
                _from = new Vector3[n];
                for (int i = 0; i < n; i++)
                {
                    Material m = new Material(PlumeMat()) { name = "resonance-plume-blob-" + planetId };
                    m.renderQueue = PlumeMat().renderQueue;
                    if (m.HasProperty("_MainTex")) m.SetTexture("_MainTex", blobTex);
                    _blobs[i] = MakePart(_root.transform, "plume-blob-" + i, _mesh, new[] { m }).transform;
                    _mats[i] = m;
                    _from[i] = ventPos[i / BlobsPerVent];
                }
                Update(0f, 1f);
            }

            public void Update(float dt, float throb)
            {
                _t += dt / RiseSeconds;
                for (int i = 0; i < _blobs.Length; i++)
                {
                    if (_blobs[i] == null) continue;
                    // p runs 0 → 1 from the vent mouth to the top of the plume.
                    float p = Mathf.Repeat(_t + (i % BlobsPerVent) / (float)BlobsPerVent, 1f);
                    float sway = Mathf.Sin((p * 2f + i * 0.37f) * Mathf.PI) * _height * 0.05f;
                    _blobs[i].localPosition = _from[i] + new Vector3(sway, p * _height, -sway);
                    float size = _height * Mathf.Lerp(0.22f, 0.62f, p) * (0.8f + 0.2f * throb);
                    _blobs[i].localScale = new Vector3(size, size, size);
                    // Fades in over the first tenth of the climb and out towards the top.
                    float alpha = Mathf.Clamp(Mathf.Clamp01(p * 10f) * (1f - p) * 0.7f * throb, 0f, 0.6f);
                    Color c = new Color(0.62f, 0.94f, 1f, alpha);
                    if (_mats[i].HasProperty("_Color")) _mats[i].SetColor("_Color", c);
                    if (_mats[i].HasProperty("_TintColor")) _mats[i].SetColor("_TintColor", c);
                }
            }

            public void Release()
            {
                for (int i = 0; i < _mats.Length; i++) if (_mats[i] != null) Object.Destroy(_mats[i]);
                if (_mesh != null) Object.Destroy(_mesh);
                if (_root != null) Object.Destroy(_root);
            }
        }
    }
}
