// Stand-in for the Unity engine (UnityEngine): meshes, shaders, materials, renderers, lines, lights, cameras and primitives, kept as data (nothing is drawn).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        // Replaced, never changed in place: the mesh collider knows a new vertex array by its reference.
        internal Vector3[] m_Vertices = new Vector3[0];
        internal int[] m_Triangles = new int[0];
        Vector3[] m_Normals = new Vector3[0];
        Vector2[] m_Uv = new Vector2[0], m_Uv2 = new Vector2[0];
        Color[] m_Colors = new Color[0];
        Vector4[] m_Tangents = new Vector4[0];
        internal bool m_Dynamic;

        public Bounds bounds { get; set; }
        public int vertexCount => m_Vertices.Length;

        // The getters return copies; the per-vertex arrays must be empty or vertexCount long.
        public Vector3[] vertices
        {
            get => Copy(m_Vertices);
            set
            {
                // The triangles fit the current vertices, so only fewer vertices can leave one pointing past the end.
                if (value.Length < m_Vertices.Length && m_Triangles.Any(i => i >= value.Length)) throw new ArgumentException("Mesh.vertices: the triangles reference vertices beyond the new array");
                if (value.Length != m_Vertices.Length) { Fit(ref m_Normals, value.Length); Fit(ref m_Uv, value.Length); Fit(ref m_Uv2, value.Length); Fit(ref m_Colors, value.Length); Fit(ref m_Tangents, value.Length); }
                m_Vertices = Copy(value);
            }
        }
        public Vector3[] normals { get => Copy(m_Normals); set => m_Normals = Attribute(value); }
        public Vector2[] uv { get => Copy(m_Uv); set => m_Uv = Attribute(value); }
        public Vector2[] uv2 { get => Copy(m_Uv2); set => m_Uv2 = Attribute(value); }
        public Color[] colors { get => Copy(m_Colors); set => m_Colors = Attribute(value); }
        public int[] triangles { get => Copy(m_Triangles); set => SetTriangles(value, 0, true); }

        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds)
        {
            // Only submesh 0 exists here; a Unity mesh can hold several submeshes (subMeshCount).
            if (submesh != 0) throw new ArgumentOutOfRangeException(nameof(submesh), "The mesh has one submesh");
            if (triangles.Length % 3 != 0 || triangles.Any(i => i < 0 || i >= vertexCount)) throw new ArgumentException("Mesh.triangles: the count must be a multiple of 3 and every index must fall inside the vertices");
            m_Triangles = Copy(triangles);
            if (calculateBounds) RecalculateBounds();
        }

        public void MarkDynamic() => m_Dynamic = true;

        public void RecalculateBounds() => bounds = Bounds.Enclosing(m_Vertices, Vector3.zero);

        // Each vertex gets the sum of the (area-weighted) normals of the triangles using it; front faces wind clockwise.
        public void RecalculateNormals()
        {
            var n = new Vector3[vertexCount];
            for (int i = 0; i < m_Triangles.Length; i += 3)
            {
                int a = m_Triangles[i], b = m_Triangles[i + 1], c = m_Triangles[i + 2];
                var face = Vector3.Cross(m_Vertices[b] - m_Vertices[a], m_Vertices[c] - m_Vertices[a]);
                n[a] += face; n[b] += face; n[c] += face;
            }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            m_Normals = n;
        }

        // Tangents follow the direction of increasing u, orthogonal to the normal; w = ±1 gives the bitangent's side.
        public void RecalculateTangents()
        {
            int count = vertexCount;
            var uvs = m_Uv.Length == count ? m_Uv : new Vector2[count];
            var tan = new Vector3[count];
            var bit = new Vector3[count];
            for (int i = 0; i < m_Triangles.Length; i += 3)
            {
                int a = m_Triangles[i], b = m_Triangles[i + 1], c = m_Triangles[i + 2];
                Vector3 e1 = m_Vertices[b] - m_Vertices[a], e2 = m_Vertices[c] - m_Vertices[a];
                Vector2 d1 = uvs[b] - uvs[a], d2 = uvs[c] - uvs[a];
                float r = d1.x * d2.y - d2.x * d1.y;
                if (Math.Abs(r) < 1e-12f) continue;
                Vector3 t = (e1 * d2.y - e2 * d1.y) / r, s = (e2 * d1.x - e1 * d2.x) / r;
                foreach (int v in new[] { a, b, c }) { tan[v] += t; bit[v] += s; }
            }
            m_Tangents = new Vector4[count];
            for (int i = 0; i < count; i++)
            {
                var n = m_Normals.Length == count ? m_Normals[i] : Vector3.zero;
                var t = (tan[i] - n * Vector3.Dot(n, tan[i])).normalized;
                m_Tangents[i] = new Vector4(t.x, t.y, t.z, Vector3.Dot(Vector3.Cross(n, t), bit[i]) < 0f ? -1f : 1f);
            }
        }

        T[] Attribute<T>(T[] value)
        {
            if (value != null && value.Length != 0 && value.Length != vertexCount) throw new ArgumentException($"Mesh: the array has {value.Length} entries but the mesh has {vertexCount} vertices");
            return Copy(value) ?? new T[0];
        }
        static T[] Copy<T>(T[] a) => (T[])a?.Clone();
        static void Fit<T>(ref T[] a, int n) { if (a.Length != 0) Array.Resize(ref a, n); }
    }

    public sealed class Shader : Object
    {
        // The known shaders: name → render queue and property names (as the mod and the game stand-in use them).
        static readonly Dictionary<string, (int queue, string properties)> Known = new Dictionary<string, (int, string)>
        {
            ["Hopoo Games/FX/Cloud Remap"] = (3000, "_TintColor _MainTex _SrcBlend _DstBlend _ZWrite _Cull _ZTest _InvFade _Boost _AlphaBoost _AlphaBias _ExternalAlpha _DisableRemapOn _VertexColorOn _VertexAlphaOn _CloudsOn _FadeCloseOn"),
            ["Game/Standard"] = (2000, "_Color _MainTex _EmColor _EmTex _EmPower _Smoothness"),
            ["Legacy Shaders/Particles/Alpha Blended"] = (3000, "_TintColor _MainTex _InvFade"),
            ["Sprites/Default"] = (3000, "_Color _MainTex"),
            ["Standard"] = (2000, "_Color _MainTex _EmissionColor _EmissionMap"),
        };
        static readonly Dictionary<string, Shader> Loaded = new Dictionary<string, Shader>();
        internal string[] m_Properties;
        internal int m_Queue;

        Shader() { }

        public bool isSupported => SystemInfo.graphicsDeviceType != Rendering.GraphicsDeviceType.Null;

        public static Shader Find(string name)
        {
            if (Loaded.TryGetValue(name, out var s) && s) return s;
            // Only the names in Known are found here; any other name gives null, even one that
            // Unity would find.
            if (!Known.TryGetValue(name, out var k)) return null;
            return Loaded[name] = new Shader { m_Name = name, m_Queue = k.queue, m_Properties = k.properties.Split(' ') };
        }
    }

    public class Material : Object
    {
        internal Dictionary<string, object> m_Values = new Dictionary<string, object>();
        internal List<string> m_Keywords = new List<string>();
        int m_Queue = -1;

        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source)
        {
            shader = source.shader; m_Name = source.m_Name; m_Queue = source.m_Queue;
            m_Values = new Dictionary<string, object>(source.m_Values);
            m_Keywords = new List<string>(source.m_Keywords);
        }

        public Shader shader { get; set; }
        // -1 (the default) means the shader's own queue.
        public int renderQueue { get => m_Queue >= 0 ? m_Queue : shader ? shader.m_Queue : 2000; set => m_Queue = value; }
        public Texture mainTexture { get => m_Values.TryGetValue("_MainTex", out var v) ? v as Texture : null; set => SetTexture("_MainTex", value); }

        public bool HasProperty(string name) => shader && Array.IndexOf(shader.m_Properties, name) >= 0;
        // Values for names the shader lacks are kept but have no effect, as in the engine.
        public void SetFloat(string name, float value) => m_Values[name] = value;
        public void SetColor(string name, Color value) => m_Values[name] = value;
        public void SetTexture(string name, Texture value) => m_Values[name] = value;

        public void EnableKeyword(string keyword) { if (!m_Keywords.Contains(keyword)) m_Keywords.Add(keyword); }
        public void DisableKeyword(string keyword) => m_Keywords.Remove(keyword);
    }

    public sealed class MaterialPropertyBlock
    {
        internal Dictionary<string, object> m_Values = new Dictionary<string, object>();
        public void SetColor(string name, Color value) => m_Values[name] = value;
        public void SetVector(string name, Vector4 value) => m_Values[name] = value;
        public void Clear() => m_Values.Clear();
    }

    public class Renderer : Component
    {
        Dictionary<string, object> m_Block = new Dictionary<string, object>();

        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public int sortingOrder { get; set; }

        public Material sharedMaterial { get; set; }

        // The block is copied at the call, so one block can serve several renderers.
        public void SetPropertyBlock(MaterialPropertyBlock properties) => m_Block = new Dictionary<string, object>(properties?.m_Values ?? new Dictionary<string, object>());
    }

    public class MeshRenderer : Renderer { }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public sealed class LineRenderer : Renderer
    {
        Vector3[] m_Positions = new Vector3[2];
        Gradient m_Colors = new Gradient();
        AnimationCurve m_Width = new AnimationCurve(new Keyframe(0f, 1f));

        public bool loop { get; set; }
        public bool useWorldSpace { get; set; } = true;
        public int numCapVertices { get; set; }

        public int positionCount { get => m_Positions.Length; set => Array.Resize(ref m_Positions, Math.Max(0, value)); }
        public void SetPosition(int index, Vector3 position) => m_Positions[index] = position;
        public Vector3 GetPosition(int index) => m_Positions[index];

        // The width along the line is widthCurve × widthMultiplier; start/endWidth read and write its two ends.
        public AnimationCurve widthCurve { get => m_Width; set => m_Width = value; }
        public float widthMultiplier { get; set; } = 1f;
        public float startWidth { get => m_Width.Evaluate(0f) * widthMultiplier; set => Widths(value, endWidth); }
        public float endWidth { get => m_Width.Evaluate(1f) * widthMultiplier; set => Widths(startWidth, value); }
        void Widths(float start, float end) { m_Width = AnimationCurve.Linear(0f, start, 1f, end); widthMultiplier = 1f; }

        // The colour along the line is colorGradient; start/endColor read and write its two ends.
        public Gradient colorGradient { get => m_Colors; set => m_Colors = value; }
        public Color startColor { get => m_Colors.Evaluate(0f); set => Colors(value, endColor); }
        public Color endColor { get => m_Colors.Evaluate(1f); set => Colors(startColor, value); }
        void Colors(Color start, Color end)
        {
            m_Colors = new Gradient();
            m_Colors.SetKeys(new[] { new GradientColorKey(start, 0f), new GradientColorKey(end, 1f) }, new[] { new GradientAlphaKey(start.a, 0f), new GradientAlphaKey(end.a, 1f) });
        }
    }

    /// <summary>
    /// Only Point is defined here; Unity's LightType also has Spot and Directional, among others.
    /// </summary>
    public enum LightType { Point }
    /// <summary>
    /// Only None is defined here; Unity's LightShadows also has Hard and Soft.
    /// </summary>
    public enum LightShadows { None }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; }
        public LightShadows shadows { get; set; }
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
    }

    public sealed class RenderTexture : Texture { }

    public sealed class Camera : Behaviour
    {
        public float depth { get; set; }
        public RenderTexture targetTexture { get; set; }

        static IEnumerable<Camera> Enabled => World.All<Camera>();
        // The first enabled camera whose GameObject is tagged "MainCamera".
        public static Camera main => Enabled.FirstOrDefault(c => c.gameObject.tag == "MainCamera");
        public static int allCamerasCount => Enabled.Count();
        public static int GetAllCameras(Camera[] cameras)
        {
            int n = 0;
            foreach (var c in Enabled.Take(cameras.Length)) cameras[n++] = c;
            return n;
        }
    }

    /// <summary>
    /// Only Sphere is defined here; Unity's PrimitiveType also has Cube, Capsule, Cylinder, Plane
    /// and Quad.
    /// </summary>
    public enum PrimitiveType { Sphere }

    internal static class Primitives
    {
        static Mesh s_Sphere;
        static Material s_Default;

        // The renderer material that prefabs and primitives start with.
        internal static Material DefaultMaterial => s_Default ? s_Default : s_Default = new Material(Shader.Find("Standard")) { name = "Default-Material" };

        internal static GameObject Create(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = Sphere();
            go.AddComponent<MeshRenderer>().sharedMaterial = DefaultMaterial;
            go.AddComponent<SphereCollider>();
            return go;
        }

        // A UV sphere of radius 0.5 (24 segments around, 16 from pole to pole), shared like a built-in mesh.
        static Mesh Sphere()
        {
            if (s_Sphere) return s_Sphere;
            const int around = 24, down = 16;
            var v = new List<Vector3>();
            var uv = new List<Vector2>();
            var tris = new List<int>();
            for (int k = 0; k <= down; k++)
                for (int l = 0; l <= around; l++)
                {
                    float theta = Mathf.PI * k / down, phi = 2f * Mathf.PI * l / around;
                    v.Add(new Vector3(Mathf.Sin(theta) * Mathf.Cos(phi), Mathf.Cos(theta), Mathf.Sin(theta) * Mathf.Sin(phi)) * 0.5f);
                    uv.Add(new Vector2((float)l / around, 1f - (float)k / down));
                    if (k == down || l == around) continue;
                    int a = k * (around + 1) + l, b = a + 1, c = a + around + 1, d = c + 1;
                    if (k > 0) tris.AddRange(new[] { a, b, c });
                    if (k < down - 1) tris.AddRange(new[] { b, d, c });
                }
            s_Sphere = new Mesh { name = "Sphere", vertices = v.ToArray(), normals = v.Select(p => p * 2f).ToArray(), uv = uv.ToArray(), triangles = tris.ToArray() };
            return s_Sphere;
        }
    }
}
