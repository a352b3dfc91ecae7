// Stand-in for the Unity engine (UnityEngine, UnityEngine.Rendering): a plain object tree, real
// vector math and data holders for meshes, materials and textures that draw nothing. The host
// drives MonoBehaviour Awake/Update through UnityEngine.Scene.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;
        public string name;
        /// <summary>
        /// Takes effect at once: the flags are set, the component leaves its list and OnDestroy
        /// runs during the call, whereas Unity defers destruction to the end of the frame.
        /// </summary>
        public static void Destroy(Object o)
        {
            if (o is null || o.destroyed) return;
            o.destroyed = true;
            if (o is GameObject go) go.DestroyTree();
            else if (o is Component c && !(c is Transform)) { c.gameObject.components.Remove(c); (c as MonoBehaviour)?.Call("OnDestroy"); }
        }
        public static void DestroyImmediate(Object o) => Destroy(o);
        public static void DontDestroyOnLoad(Object o) { }
        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null, false);
        /// <summary>
        /// The clone keeps the source's name, whereas Unity appends "(Clone)". worldPositionStays
        /// is ignored, and cloned behaviours get no Awake. Their fields are shallow copies, so
        /// references into the source tree are not remapped to the copy as Unity does.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            var src = original is Component c ? c.gameObject : original as GameObject;
            var copy = src.Clone(parent);
            if (original is GameObject) return copy as T;
            return copy.components.FirstOrDefault(x => x.GetType() == original.GetType()) as T;
        }
        public static bool operator ==(Object a, Object b)
        {
            bool an = a is null || a.destroyed, bn = b is null || b.destroyed;
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !(o is null) && !o.destroyed;
        public override bool Equals(object o) => ReferenceEquals(this, o);
        public override int GetHashCode() => base.GetHashCode();
    }

    /// <summary>The host's frame clock and the list of live behaviours.</summary>
    public static class Scene
    {
        internal static readonly List<GameObject> Roots = new List<GameObject>();
        public static IEnumerable<GameObject> All()
        {
            foreach (var r in Roots.ToArray()) foreach (var g in r.SelfAndDescendants()) yield return g;
        }
        /// <summary>One frame: every enabled behaviour in an active object gets Update.</summary>
        public static void Frame(float dt)
        {
            Time.deltaTime = dt; Time.time += dt; Time.unscaledTime += dt; Time.frameCount++;
            foreach (var g in All().ToList())
                if (g.activeInHierarchy)
                    foreach (var b in g.components.OfType<MonoBehaviour>().ToList())
                        if (b.enabled && !b.destroyed) b.RunUpdate();
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        bool _active = true;
        public int layer;
        public GameObject(string name = "New Game Object", params Type[] comps)
        {
            this.name = name;
            bool rect = comps.Contains(typeof(RectTransform));
            var t = rect ? new RectTransform() : new Transform();
            t.gameObject = this; components.Add(t);
            Scene.Roots.Add(this);
            foreach (var c in comps) if (c != typeof(RectTransform) && c != typeof(Transform)) AddComponent(c);
        }
        public Transform transform => (Transform)components[0];
        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool v) => _active = v;
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type t)
        {
            if (t == typeof(RectTransform) && !(transform is RectTransform))
            {
                var r = new RectTransform { gameObject = this };
                transform.CopyTo(r); components[0] = r; return r;
            }
            var c = (Component)Activator.CreateInstance(t, true);
            c.gameObject = this; components.Add(c);
            // Awake runs even when the object is inactive, whereas Unity waits until the object
            // becomes active.
            if (c is MonoBehaviour mb) mb.RunAwake();
            return c;
        }
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
            SelfAndDescendants().Where(g => includeInactive || g.activeInHierarchy).SelectMany(g => g.components.OfType<T>()).ToArray();
        internal IEnumerable<GameObject> SelfAndDescendants()
        {
            yield return this;
            foreach (var ch in transform.children.ToArray()) foreach (var g in ch.gameObject.SelfAndDescendants()) yield return g;
        }
        internal void DestroyTree()
        {
            foreach (var g in SelfAndDescendants().ToList()) { g.destroyed = true; foreach (var c in g.components) { c.destroyed = true; (c as MonoBehaviour)?.Call("OnDestroy"); } }
            transform.SetParent(null); Scene.Roots.Remove(this);
        }
        internal GameObject Clone(Transform parent)
        {
            var g = new GameObject(name) { _active = _active, layer = layer };
            if (transform is RectTransform) g.AddComponent(typeof(RectTransform));
            transform.CopyTo(g.transform);
            foreach (var c in components.Skip(1))
            {
                var n = (Component)c.MemberwiseCopy(); n.gameObject = g; g.components.Add(n);
            }
            g.transform.SetParent(parent, false);
            foreach (var ch in transform.children.ToArray()) ch.gameObject.Clone(g.transform);
            return g;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        internal object MemberwiseCopy() => MemberwiseClone();
    }

    public class Behaviour : Component { public bool enabled = true; }

    public class MonoBehaviour : Behaviour
    {
        internal void RunAwake() => Call("Awake");
        internal void RunUpdate() => Call("Update");
        internal void Call(string method) =>
            GetType().GetMethod(method, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic)?.Invoke(this, null);
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        Transform _parent;
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;
        internal void CopyTo(Transform t) { t.localPosition = localPosition; t.localRotation = localRotation; t.localScale = localScale; }
        public Transform parent { get => _parent; set => SetParent(value, true); }
        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 wp = position; Quaternion wr = rotation;
            _parent?.children.Remove(this);
            _parent = p;
            if (p != null) { p.children.Add(this); Scene.Roots.Remove(gameObject); }
            else if (!gameObject.destroyed && !Scene.Roots.Contains(gameObject)) Scene.Roots.Add(gameObject);
            if (worldPositionStays) { position = wp; rotation = wr; }
        }
        public int childCount => children.Count;
        public Transform GetChild(int i) => children[i];
        public Transform Find(string path)
        {
            Transform t = this;
            foreach (var part in path.Split('/')) { t = t.children.FirstOrDefault(c => c.gameObject.name == part); if (t == null) return null; }
            return t;
        }
        public void SetSiblingIndex(int i) { if (_parent != null) { _parent.children.Remove(this); _parent.children.Insert(Math.Min(i, _parent.children.Count), this); } }
        public void SetAsLastSibling() { if (_parent != null) { _parent.children.Remove(this); _parent.children.Add(this); } }
        public void SetAsFirstSibling() { if (_parent != null) { _parent.children.Remove(this); _parent.children.Insert(0, this); } }
        public int GetSiblingIndex() => _parent == null ? 0 : _parent.children.IndexOf(this);
        public Quaternion rotation
        {
            get => _parent == null ? localRotation : _parent.rotation * localRotation;
            set => localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }
        public Vector3 position
        {
            get => _parent == null ? localPosition : _parent.TransformPoint(localPosition);
            set => localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
        }
        /// <summary>
        /// Only this transform's own localScale is applied, not the parents' scales that Unity's
        /// full local-to-world matrix includes.
        /// </summary>
        public Vector3 TransformPoint(Vector3 p) => position + rotation * Vector3.Scale(localScale, p);
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            var v = Quaternion.Inverse(rotation) * (p - position);
            return new Vector3(v.x / localScale.x, v.y / localScale.y, v.z / localScale.z);
        }
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 localEulerAngles { get => localRotation.eulerAngles; set => localRotation = Quaternion.Euler(value); }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 lossyScale => _parent == null ? localScale : Vector3.Scale(_parent.lossyScale, localScale);
        public void LookAt(Vector3 target, Vector3 up) => rotation = Quaternion.LookRotation(target - position, up);
        public void Rotate(Vector3 axis, float angle) => localRotation = localRotation * Quaternion.AngleAxis(angle, axis);
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin, anchorMax, pivot = new Vector2(0.5f, 0.5f), sizeDelta, anchoredPosition;
        public Vector2 offsetMin, offsetMax;
        public Rect rect => new Rect(0, 0, sizeDelta.x, sizeDelta.y);
    }

    public static class Time
    {
        public static float deltaTime = 1f / 60f, time, unscaledTime;
        public static int frameCount;
    }

    public static class Random
    {
        /// <summary>
        /// The fixed seed makes every run draw the same sequence, unlike Unity, which seeds
        /// differently each session.
        /// </summary>
        static System.Random _r = new System.Random(1);
        public static float value => (float)_r.NextDouble();
        public static float Range(float a, float b) => a + (b - a) * value;
        public static int Range(int a, int b) => _r.Next(a, b);
        public static Vector3 onUnitSphere { get { var v = insideUnitSphere; return v.sqrMagnitude < 1e-8f ? Vector3.up : v.normalized; } }
        public static Vector3 insideUnitSphere
        {
            get { Vector3 v; do v = new Vector3(Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f)); while (v.sqrMagnitude > 1f); return v; }
        }
    }

    public static class Application { public static string version = "0.10"; }

    public class Camera : Behaviour
    {
        /// <summary>
        /// A plain field that stays null until assigned; Unity's Camera.main looks up the enabled
        /// camera tagged MainCamera.
        /// </summary>
        public static Camera main;
        public int cullingMask = -1;
    }

    public static class Resources
    {
        /// <summary>
        /// Makes a new object on every call with only its name set, while Unity returns the
        /// existing built-in asset.
        /// </summary>
        public static T GetBuiltinResource<T>(string path) where T : Object, new() => new T { name = path };
    }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum HorizontalWrapMode { Wrap, Overflow }
    public enum VerticalWrapMode { Truncate, Overflow }
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }
    public enum TextureFormat { RGBA32 = 4, ARGB32 = 5 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror }
    public enum LineTextureMode { Stretch, Tile }
    public enum LineAlignment { View, TransformZ }

    public class Font : Object
    {
        public static Font CreateDynamicFontFromOSFont(string name, int size) => new Font { name = name };
    }

    public class Shader : Object
    {
        /// <summary>Shaders the game has loaded; the stand-in knows Unity's built-in ones by name.</summary>
        public static Shader Find(string name) => name.StartsWith("Hidden/") ? null : new Shader { name = name };
        static readonly string[] Props = { "_Color", "_MainTex", "_TintColor" };
        public int GetPropertyCount() => Props.Length;
        public string GetPropertyName(int i) => Props[i];
    }

    public class Texture : Object
    {
        public int width, height;
        public FilterMode filterMode;
        public TextureWrapMode wrapModeU, wrapModeV;
        public int anisoLevel;
        public TextureWrapMode wrapMode { get => wrapModeU; set => wrapModeU = wrapModeV = value; }
    }

    public class Texture2D : Texture
    {
        Color[] _px;
        public Texture2D(int w, int h, TextureFormat format = TextureFormat.RGBA32, bool mipChain = true) { width = w; height = h; _px = new Color[w * h]; }
        public Texture2D(int w, int h, TextureFormat format, bool mipChain, bool linear) : this(w, h, format, mipChain) { }
        public void SetPixel(int x, int y, Color c) => _px[y * width + x] = c;
        /// <summary>
        /// Out-of-range coordinates index the array directly here, while Unity clamps or repeats
        /// them by the wrap mode.
        /// </summary>
        public Color GetPixel(int x, int y) => _px[y * width + x];
        public Color32[] GetPixels32() => _px.Select(c => (Color32)c).ToArray();
        public void SetPixels(Color[] c) => Array.Copy(c, _px, Math.Min(c.Length, _px.Length));
        public void SetPixels32(Color32[] c) { for (int i = 0; i < Math.Min(c.Length, _px.Length); i++) _px[i] = c[i]; }
        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public class Sprite : Object
    {
        public Texture2D texture;
        public Rect rect;
        public Vector4 border;
        public static Sprite Create(Texture2D tex, Rect rect, Vector2 pivot, float pixelsPerUnit) => new Sprite { texture = tex, rect = rect };
        public static Sprite Create(Texture2D tex, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border) =>
            new Sprite { texture = tex, rect = rect, border = border };
    }
    public enum SpriteMeshType { FullRect, Tight }

    public class Material : Object
    {
        readonly Dictionary<string, object> _props = new Dictionary<string, object>();
        public Shader shader;
        public int renderQueue;
        public Material(Shader s) { shader = s; name = s?.name; }
        public Material(Material m) { shader = m.shader; renderQueue = m.renderQueue; foreach (var kv in m._props) _props[kv.Key] = kv.Value; }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        /// <summary>
        /// Always true here whatever the shader, while Unity checks the shader for the property.
        /// </summary>
        public bool HasProperty(string n) => true;
        public void SetColor(string n, Color c) => _props[n] = c;
        public Color GetColor(string n) => _props.TryGetValue(n, out var v) && v is Color c ? c : Color.white;
        public void SetFloat(string n, float f) => _props[n] = f;
        public float GetFloat(string n) => _props.TryGetValue(n, out var v) && v is float f ? f : 0f;
        public void SetInt(string n, int i) => _props[n] = (float)i;
        public void SetTexture(string n, Texture t) => _props[n] = t;
        public Texture GetTexture(string n) => _props.TryGetValue(n, out var v) ? v as Texture : null;
        public void SetVector(string n, Vector4 v) => _props[n] = v;
        public void SetTextureOffset(string n, Vector2 v) => _props[n + "_ST"] = v;
        public void EnableKeyword(string k) => _props["#" + k] = true;
        public void DisableKeyword(string k) => _props.Remove("#" + k);
        public void SetOverrideTag(string tag, string val) => _props["tag:" + tag] = val;
    }

    public struct Bounds
    {
        public Vector3 center, size;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; this.size = size; }
    }

    public class Mesh : Object
    {
        /// <summary>
        /// These arrays are shared by reference, whereas Unity's vertices and triangles getters
        /// return copies.
        /// </summary>
        public Vector3[] vertices = new Vector3[0], normals;
        public Vector2[] uv;
        public Color32[] colors32;
        public Color[] colors;
        public int[] triangles = new int[0];
        public Rendering.IndexFormat indexFormat;
        public Bounds bounds;
        public int subMeshCount = 1;
        public int vertexCount => vertices.Length;
        public void Clear() { vertices = new Vector3[0]; triangles = new int[0]; normals = null; uv = null; colors = null; colors32 = null; }
        public void SetVertices(List<Vector3> v) => vertices = v.ToArray();
        public void SetTriangles(List<int> t, int sub) => triangles = t.ToArray();
        public void SetTriangles(int[] t, int sub) => triangles = t;
        public void SetUVs(int ch, List<Vector2> u) => uv = u.ToArray();
        public void SetColors(List<Color> c) => colors = c.ToArray();
        public void SetNormals(List<Vector3> n) => normals = n.ToArray();
        public void SetTriangles(List<int> t, int sub, bool calculateBounds) => SetTriangles(t, sub);
        public void RecalculateTangents() { }
        /// <summary>
        /// Leaves every normal at zero, while Unity computes them from the triangles.
        /// </summary>
        public void RecalculateNormals() { normals = new Vector3[vertices.Length]; }
        public void RecalculateBounds()
        {
            if (vertices.Length == 0) { bounds = default; return; }
            Vector3 lo = vertices[0], hi = vertices[0];
            foreach (var v in vertices) { lo = Vector3.Min(lo, v); hi = Vector3.Max(hi, v); }
            bounds = new Bounds((lo + hi) * 0.5f, hi - lo);
        }
    }

    /// <summary>
    /// Two independent fields here; in Unity, reading mesh makes and assigns a copy of sharedMesh.
    /// </summary>
    public class MeshFilter : Component { public Mesh sharedMesh, mesh; }

    public class Renderer : Component
    {
        public bool enabled = true;
        /// <summary>
        /// Independent fields here; Unity's material getter instantiates a copy of sharedMaterial
        /// on first access.
        /// </summary>
        public Material sharedMaterial, material;
        /// <summary>
        /// Holds at most one material: the getter wraps sharedMaterial in a one-element array, and
        /// the setter keeps only the first entry.
        /// </summary>
        public Material[] sharedMaterials { get => new[] { sharedMaterial }; set => sharedMaterial = value.Length > 0 ? value[0] : null; }
        public Rendering.ShadowCastingMode shadowCastingMode;
        public bool receiveShadows = true;
        public Rendering.LightProbeUsage lightProbeUsage;
        public Rendering.ReflectionProbeUsage reflectionProbeUsage;
        public int sortingOrder;
    }
    public class MeshRenderer : Renderer { }

    public class LineRenderer : Renderer
    {
        Vector3[] _pts = new Vector3[0];
        public bool useWorldSpace = true, loop;
        public float startWidth, endWidth, widthMultiplier = 1f;
        public AnimationCurve widthCurve;
        public Color startColor, endColor;
        public LineTextureMode textureMode;
        public LineAlignment alignment;
        public int numCapVertices, numCornerVertices;
        public int positionCount { get => _pts.Length; set => Array.Resize(ref _pts, value); }
        public void SetPosition(int i, Vector3 p) => _pts[i] = p;
        public Vector3 GetPosition(int i) => _pts[i];
        public void SetPositions(Vector3[] p) { positionCount = p.Length; Array.Copy(p, _pts, p.Length); }
    }

    public class Collider : Component { public bool enabled = true, isTrigger; }
    public class BoxCollider : Collider { public Vector3 size, center; }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode;
        public int sortingOrder, sortingLayerID;
        public string sortingLayerName = "Default";
        public static void ForceUpdateCanvases() { }
        public bool overrideSorting;
        public Camera worldCamera;
        public float planeDistance = 100f;
    }
    public class CanvasGroup : Behaviour { public float alpha = 1f; public bool interactable = true, blocksRaycasts = true; }

    public class AnimationCurve
    {
        readonly List<Keyframe> _keys = new List<Keyframe>();
        /// <summary>
        /// Returns the last index rather than where the key landed after sorting, while Unity
        /// returns the new key's index.
        /// </summary>
        public int AddKey(float time, float value) { _keys.Add(new Keyframe(time, value)); _keys.Sort((a, b) => a.time.CompareTo(b.time)); return _keys.Count - 1; }
        /// <summary>
        /// Interpolates linearly between keys and ignores tangents, while Unity evaluates a Hermite
        /// curve.
        /// </summary>
        public float Evaluate(float t)
        {
            if (_keys.Count == 0) return 0f;
            if (t <= _keys[0].time) return _keys[0].value;
            for (int i = 1; i < _keys.Count; i++)
                if (t <= _keys[i].time) return Mathf.Lerp(_keys[i - 1].value, _keys[i].value, Mathf.InverseLerp(_keys[i - 1].time, _keys[i].time, t));
            return _keys[_keys.Count - 1].value;
        }
    }
    public struct Keyframe { public float time, value; public Keyframe(float t, float v) { time = t; value = v; } }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
    public enum LightProbeUsage { Off, BlendProbes }
    public enum ReflectionProbeUsage { Off, BlendProbes }
    public enum IndexFormat { UInt16, UInt32 }
    public enum BlendMode { Zero = 0, One = 1, SrcAlpha = 5, OneMinusSrcAlpha = 10 }
    public enum CompareFunction { Always = 8, LessEqual = 4 }
    public enum CullMode { Off, Front, Back }
}
