// Stand-in for the engine's meshes, materials, textures, renderers, colliders and particle systems
// (UnityEngine). The renderer itself is not rebuilt: these keep what is set on them.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        readonly List<List<int>> triangles = new();

        public List<Vector3> vertices { get; } = new();
        public List<Vector2> uv { get; } = new();
        public List<Vector3> normals { get; } = new();

        public int subMeshCount
        {
            get => triangles.Count;
            set
            {
                while (triangles.Count < value) triangles.Add(new List<int>());
                triangles.RemoveRange(value, triangles.Count - value);
            }
        }

        public void SetVertices(List<Vector3> inVertices) { vertices.Clear(); vertices.AddRange(inVertices); }
        /// <summary>
        /// The channel is ignored and every call overwrites uv, whereas Unity keeps a separate UV
        /// set for each channel.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> uvs) { uv.Clear(); uv.AddRange(uvs); }
        public void SetNormals(List<Vector3> inNormals) { normals.Clear(); normals.AddRange(inNormals); }

        public void SetTriangles(List<int> inTriangles, int submesh)
        {
            // Only the index range is checked, whereas Unity also rejects an index count that is
            // not a multiple of three.
            foreach (var index in inTriangles)
                if (index < 0 || index >= vertices.Count) throw new ArgumentException("A triangle index is out of the vertex range.");
            triangles[submesh] = new List<int>(inTriangles);
        }

        public int[] GetTriangles(int submesh) => triangles[submesh].ToArray();

        // Tangents only serve the renderer, which is not rebuilt here.
        public void RecalculateTangents() { }
    }

    public enum TextureWrapMode { Repeat, Clamp }

    public class Texture : Object
    {
        public TextureWrapMode wrapMode { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
        }

        public int width { get; internal set; }
        public int height { get; internal set; }
    }

    public static class ImageConversion
    {
        // Reads the size of a PNG image into the texture; anything else is refused.
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            byte[] signature = { 137, 80, 78, 71, 13, 10, 26, 10 };
            // Reads only a PNG's size, whereas Unity also loads JPG data and decodes the pixels
            // themselves.
            if (data == null || data.Length < 24) return false;
            for (int i = 0; i < signature.Length; i++)
                if (data[i] != signature[i]) return false;
            static int BigEndian(byte[] bytes, int at) => bytes[at] << 24 | bytes[at + 1] << 16 | bytes[at + 2] << 8 | bytes[at + 3];
            tex.width = BigEndian(data, 16);
            tex.height = BigEndian(data, 20);
            return true;
        }
    }

    public class Material : Object
    {
        readonly Dictionary<string, Texture> textures = new();
        readonly Dictionary<string, Color> colors = new();

        public Material(Material source)
        {
            name = source.name;
            textures = new Dictionary<string, Texture>(source.textures);
            colors = new Dictionary<string, Color>(source.colors);
        }

        public Material() { }

        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }

        public void SetTexture(string property, Texture texture) => textures[property] = texture;
        public Texture GetTexture(string property) => textures.TryGetValue(property, out var texture) ? texture : null;
        public void SetColor(string property, Color color) => colors[property] = color;
        public Color GetColor(string property) => colors.TryGetValue(property, out var color) ? color : default;
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Material[] sharedMaterials { get; set; } = Array.Empty<Material>();
    }

    public sealed class MeshRenderer : Renderer { }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
    }

    public sealed class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
    }

    public sealed class ParticleSystem : Component
    {
        /// <summary>
        /// Starts with looping off and colour over lifetime on, whereas a new Unity particle system
        /// loops and has that module off.
        /// </summary>
        float lifetime = 5f;
        bool looping;
        bool fades = true;

        // Modules are views onto the system, so a change to a copy of one takes effect.
        public MainModule main => new(this);
        public ColorOverLifetimeModule colorOverLifetime => new(this);

        public struct MainModule
        {
            readonly ParticleSystem system;
            internal MainModule(ParticleSystem system) => this.system = system;
            public float startLifetime { get => system.lifetime; set => system.lifetime = value; }
            public bool loop { get => system.looping; set => system.looping = value; }
        }

        public struct ColorOverLifetimeModule
        {
            readonly ParticleSystem system;
            internal ColorOverLifetimeModule(ParticleSystem system) => this.system = system;
            public bool enabled { get => system.fades; set => system.fades = value; }
        }
    }
}
