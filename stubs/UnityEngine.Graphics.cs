// Stand-in for the Unity engine's graphics types (UnityEngine): colours, vectors, textures, materials, the camera.
// Nothing is drawn; textures keep their pixels in memory, with row 0 at the bottom as Unity orders them, and
// PNG files are read and written with SixLabors.ImageSharp.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace UnityEngine
{
    public struct Color
    {
        public float r, g, b, a;
        public static Color clear => new Color(0f, 0f, 0f, 0f);
        public static Color white => new Color(1f, 1f, 1f, 1f);

        public Color(float r, float g, float b, float a)
        {
            this.r = r; this.g = g; this.b = b; this.a = a;
        }
    }

    public struct Color32
    {
        public byte r, g, b, a;

        public Color32(byte r, byte g, byte b, byte a)
        {
            this.r = r; this.g = g; this.b = b; this.a = a;
        }

        public static implicit operator Color32(Color c) => new Color32(Byte(c.r), Byte(c.g), Byte(c.b), Byte(c.a));

        public static implicit operator Color(Color32 c) => new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);

        static byte Byte(float f) => (byte)Math.Round(Math.Clamp(f, 0f, 1f) * 255f);
    }

    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y)
        {
            this.x = x; this.y = y;
        }
    }

    public struct Vector3
    {
        public float x, y, z;
        public static Vector3 zero => new Vector3(0f, 0f, 0f);

        public Vector3(float x, float y, float z)
        {
            this.x = x; this.y = y; this.z = z;
        }
    }

    public enum TextureFormat { RGB24 = 3, ARGB32 = 5 }

    public enum FilterMode { Point, Bilinear }

    public class Texture : Object { }

    public class Texture2D : Texture
    {
        Color32[] pixels;
        readonly bool opaque;
        public int width { get; private set; }
        public int height { get; private set; }
        public FilterMode filterMode = FilterMode.Bilinear;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.ARGB32, true) { }

        /// <summary>RGB24 has no alpha: every pixel reads back opaque.</summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            opaque = textureFormat == TextureFormat.RGB24;
            pixels = new Color32[width * height];
        }

        /// <summary>Pixel i is (i % width, i / width), row 0 at the bottom.</summary>
        public Color32[] GetPixels32() => (Color32[])pixels.Clone();

        public void SetPixels32(Color32[] colors)
        {
            for (int i = 0; i < pixels.Length; i++) Set(i, colors[i]);
        }

        public void SetPixels(Color[] colors)
        {
            for (int i = 0; i < pixels.Length; i++) Set(i, colors[i]);
        }

        public void SetPixel(int x, int y, Color color) => Set(y * width + x, color);

        void Set(int i, Color32 color)
        {
            if (opaque) color.a = 255;
            pixels[i] = color;
        }

        /// <summary>
        /// Does nothing here; in Unity, Apply uploads the changed pixels to the GPU, which only
        /// matters for drawing.
        /// </summary>
        public void Apply() { }

        public byte[] EncodeToPNG()
        {
            using var image = ToImage(pixels, width, height);
            var stream = new MemoryStream();
            image.SaveAsPng(stream);
            return stream.ToArray();
        }

        public bool LoadImage(byte[] data)
        {
            // Here, data that is not an image makes ImageSharp throw, whereas Unity's LoadImage
            // returns false.
            using var image = Image.Load<Rgba32>(data);
            width = image.Width;
            height = image.Height;
            pixels = new Color32[width * height];
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    var p = image[x, height - 1 - y];
                    pixels[y * width + x] = new Color32(p.R, p.G, p.B, p.A);
                }
            return true;
        }

        /// <summary>An image file's top row is the texture's last row.</summary>
        internal static Image<Rgba32> ToImage(Color32[] pixels, int width, int height)
        {
            var image = new Image<Rgba32>(width, height);
            for (int i = 0; i < pixels.Length; i++)
                image[i % width, height - 1 - i / width] = new Rgba32(pixels[i].r, pixels[i].g, pixels[i].b, pixels[i].a);
            return image;
        }
    }

    public class Shader : Object
    {
        /// <summary>
        /// Here this always returns a shader with that name; Unity returns null when no shader has
        /// the name.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    public class Material : Object
    {
        public Shader shader;
        readonly Dictionary<string, Texture> textures = new Dictionary<string, Texture>();
        public Texture mainTexture => textures.GetValueOrDefault("_MainTex");

        public Material(Shader shader)
        {
            this.shader = shader;
        }

        public Material(Material source)
        {
            shader = source.shader;
            textures = new Dictionary<string, Texture>(source.textures);
        }

        public void SetTexture(string name, Texture value) => textures[name] = value;

        /// <summary>
        /// The scale is dropped here; Unity stores it on the material.
        /// </summary>
        public void SetTextureScale(string name, Vector2 value) { }
    }

    public class MeshRenderer : Component
    {
        public Material material;
    }

    public class Camera : Behaviour
    {
        public float orthographicSize;
        public Color backgroundColor;

        /// <summary>The first camera in the scene's active objects.</summary>
        public static Camera main => Engine.Objects().Select(go => go.GetComponent<Camera>()).FirstOrDefault(c => c != null);
    }

    public class CanvasGroup : Behaviour
    {
        public float alpha = 1f;
    }
}
