// Stands in for the host editor: scenes, game objects, cameras, materials and textures. Nothing is
// rendered; textures know their size, LoadImage reads a PNG's size and EncodeToPNG writes a blank
// PNG of the texture's size.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }
    public enum RenderingPath { UsePlayerSettings = -1, VertexLit = 0, Forward = 1, DeferredShading = 3 }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2 }
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new Vector3(0, 0, 0);
        public static Vector3 one => new Vector3(1, 1, 1);
        public static Vector3 forward => new Vector3(0, 0, 1);
        public float magnitude => (float)Math.Sqrt(x * x + y * y + z * z);
        public Vector3 normalized { get { var m = magnitude; return m > 1e-5f ? this * (1 / m) : zero; } }
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => a * d;
        public override string ToString() => $"({x}, {y}, {z})";
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color green => new Color(0, 1, 0);
    }

    public class Object
    {
        public string name { get; set; } = "";
        public override string ToString() => name;
        /// <summary>Nothing is held for an object, so there is nothing to release.</summary>
        public static void DestroyImmediate(Object obj) { }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();
    }

    public class Transform : Component
    {
        public Vector3 position { get; set; }
        public Vector3 localScale { get; set; } = Vector3.one;
        /// <summary>The rotation as Euler angles added up by Rotate.</summary>
        public Vector3 eulerAngles { get; set; }
        public Vector3 forward { get; set; } = Vector3.forward;

        /// <summary>
        /// Only forward changes here, while Unity turns the whole rotation toward the target, which
        /// also changes eulerAngles.
        /// </summary>
        public void LookAt(Transform target)
        {
            var dir = (target.position - position).normalized;
            if (dir.magnitude > 0)
                forward = dir;
        }

        /// <summary>
        /// Adds the angles to eulerAngles and leaves forward as it was, while Unity rotates the
        /// transform's orientation, so its forward turns too.
        /// </summary>
        public void Rotate(float xAngle, float yAngle, float zAngle) => eulerAngles += new Vector3(xAngle, yAngle, zAngle);
    }

    public class Renderer : Component
    {
        public Material material { get; set; }
    }

    public class MeshRenderer : Renderer { }

    public class Camera : Component
    {
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; }
        public RenderingPath renderingPath { get; set; } = RenderingPath.UsePlayerSettings;
        public Scene scene { get; set; }
        public RenderTexture targetTexture { get; set; }
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5;
        public float nearClipPlane { get; set; } = 0.3f;
        /// <summary>How many times Render was called; nothing is drawn.</summary>
        public int renderCount { get; private set; }
        public void Render() => renderCount++;
    }

    public class TextMesh : Component
    {
        public string text { get; set; } = "";
        public float characterSize { get; set; } = 1;
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
    }

    public class GameObject : Object
    {
        readonly List<Component> m_Components = new List<Component>();

        public Transform transform { get; }
        public Scene scene { get; internal set; }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = (Transform)AddComponent(typeof(Transform));
            foreach (var type in components)
                AddComponent(type);
        }

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type);
            component.gameObject = this;
            m_Components.Add(component);
            return component;
        }

        public T GetComponent<T>() where T : Component => m_Components.OfType<T>().FirstOrDefault();

        /// <summary>
        /// The primitive gets only a MeshRenderer with no material, while Unity's also has a
        /// MeshFilter holding the mesh, a collider and a default material.
        /// </summary>
        public static GameObject CreatePrimitive(PrimitiveType type) => new GameObject(type.ToString(), typeof(MeshRenderer));
    }

    public class Shader : Object
    {
        /// <summary>
        /// Always gives a new shader with that name, while Unity returns null when no such shader
        /// exists.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    public class Material : Object
    {
        public Shader shader { get; set; }
        public Texture mainTexture { get; set; }
        public Material(Shader shader) { this.shader = shader; }
    }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }
        public int depth { get; }
        public RenderTextureFormat format { get; }

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            this.width = width;
            this.height = height;
            this.depth = depth;
            this.format = format;
        }
    }

    public class Texture2D : Texture
    {
        public TextureFormat format { get; }

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            format = textureFormat;
        }

        static readonly byte[] k_Signature = { 137, 80, 78, 71, 13, 10, 26, 10 };

        /// <summary>Takes the size from the PNG's IHDR header; false when the data is not a PNG.</summary>
        public bool LoadImage(byte[] data)
        {
            if (data == null || data.Length < 24 || !data.Take(8).SequenceEqual(k_Signature) || Encoding.ASCII.GetString(data, 12, 4) != "IHDR")
                return false;
            // Unity also decodes JPG and loads the pixels, but this stub keeps no pixels and reads
            // the size as big-endian ints, so header bytes 0, 0, 1, 0 at offset 16 give width 256.
            width = ReadInt(data, 16);
            height = ReadInt(data, 20);
            return true;
        }

        /// <summary>
        /// Does nothing, while Unity copies the region from RenderTexture.active into the texture.
        /// </summary>
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps) { }

        /// <summary>
        /// Does nothing, while Unity uploads the changed pixels to the GPU.
        /// </summary>
        public void Apply() { }

        /// <summary>A valid PNG (8-bit RGBA, every pixel blank) of the texture's size.</summary>
        public byte[] EncodeToPNG()
        {
            var png = new MemoryStream();
            png.Write(k_Signature, 0, 8);
            var ihdr = new byte[13];
            WriteInt(ihdr, 0, width);
            WriteInt(ihdr, 4, height);
            ihdr[8] = 8; // bit depth
            ihdr[9] = 6; // RGBA
            WriteChunk(png, "IHDR", ihdr);
            var pixels = new MemoryStream();
            using (var z = new ZLibStream(pixels, CompressionLevel.Fastest, true))
            {
                var row = new byte[1 + width * 4]; // filter byte 0, then blank pixels
                for (int y = 0; y < height; y++)
                    z.Write(row, 0, row.Length);
            }
            WriteChunk(png, "IDAT", pixels.ToArray());
            WriteChunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }

        static int ReadInt(byte[] b, int o) => (b[o] << 24) | (b[o + 1] << 16) | (b[o + 2] << 8) | b[o + 3];

        static void WriteInt(byte[] b, int o, int v)
        {
            b[o] = (byte)(v >> 24); b[o + 1] = (byte)(v >> 16); b[o + 2] = (byte)(v >> 8); b[o + 3] = (byte)v;
        }

        static void WriteChunk(Stream s, string type, byte[] data)
        {
            var head = new byte[8];
            WriteInt(head, 0, data.Length);
            Encoding.ASCII.GetBytes(type, 0, 4, head, 4);
            s.Write(head, 0, 8);
            s.Write(data, 0, data.Length);
            var crc = Crc32(Crc32(0xFFFFFFFFu, head, 4, 4), data, 0, data.Length) ^ 0xFFFFFFFFu;
            var tail = new byte[4];
            WriteInt(tail, 0, (int)crc);
            s.Write(tail, 0, 4);
        }

        static uint[] s_CrcTable;

        static uint Crc32(uint crc, byte[] data, int offset, int count)
        {
            if (s_CrcTable == null)
            {
                var table = new uint[256];
                for (uint n = 0; n < 256; n++)
                {
                    uint c = n;
                    for (int k = 0; k < 8; k++)
                        c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                    table[n] = c;
                }
                s_CrcTable = table;
            }
            for (int i = offset; i < offset + count; i++)
                crc = s_CrcTable[(crc ^ data[i]) & 0xFF] ^ (crc >> 8);
            return crc;
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        internal int handle;
        public string name { get; internal set; }
        public bool IsValid() => handle != 0;
    }

    public static class SceneManager
    {
        public static void MoveGameObjectToScene(GameObject go, Scene scene)
        {
            if (!scene.IsValid())
                throw new ArgumentException("The scene is not valid.");
            go.scene = scene;
        }
    }
}

namespace UnityEditor.SceneManagement
{
    public enum NewSceneSetup { EmptyScene, DefaultGameObjects }
    public enum NewSceneMode { Single, Additive }

    public static class EditorSceneManager
    {
        static int s_NextHandle;

        /// <summary>
        /// setup and mode are ignored, so no default camera or light is added and Single mode
        /// closes no open scene, unlike Unity.
        /// </summary>
        public static Scene NewScene(NewSceneSetup setup, NewSceneMode mode) =>
            new Scene { handle = ++s_NextHandle, name = "Untitled" };
    }
}
