// Stand-in for UnityEngine's Texture, Texture2D, Sprite, Material, ImageConversion and their enums: images hold
// their size and pixels; LoadImage reads a PNG's size from its header (no decoding) and refuses data that isn't PNG.
using System;

namespace UnityEngine;

public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
public enum FilterMode { Point, Bilinear, Trilinear }
public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }

public class Texture : Object
{
    internal int m_width, m_height;
    public int width => m_width;
    public int height => m_height;
    public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
    public TextureWrapMode wrapMode { get; set; }
}

public sealed class Texture2D : Texture
{
    private Color[] m_pixels;

    public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) => Reinitialize(width, height);

    internal bool Reinitialize(int width, int height)
    {
        m_width = width;
        m_height = height;
        m_pixels = new Color[width * height];
        return true;
    }

    public void SetPixels(Color[] colors)
    {
        if (colors == null || colors.Length != m_pixels.Length) throw new ArgumentException("SetPixels called with invalid number of pixels in the array");
        Array.Copy(colors, m_pixels, colors.Length);
    }

    public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }
}

public sealed class Sprite : Object
{
    public Texture2D texture { get; private set; }
    public Rect rect { get; private set; }
    public Rect textureRect => rect;
    public Vector2 textureRectOffset => Vector2.zero;
    public float pixelsPerUnit { get; private set; }
    /// <summary>Left, bottom, right, top, in pixels.</summary>
    public Vector4 border { get; private set; }

    public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) =>
        new Sprite { texture = texture, rect = rect, pixelsPerUnit = pixelsPerUnit };
}

/// <summary>Only carried from one graphic to another.</summary>
public class Material : Object
{
    public Material(Material source) { name = source.name; }
}

public static class ImageConversion
{
    private static readonly byte[] s_signature = { 137, 80, 78, 71, 13, 10, 26, 10 };

    /// <summary>Sizes the texture from the PNG's IHDR chunk; false (texture untouched) for anything else.</summary>
    public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable = false)
    {
        if (tex == null || data == null || data.Length < 24) return false;
        for (int i = 0; i < 8; i++) if (data[i] != s_signature[i]) return false;
        if (data[12] != 'I' || data[13] != 'H' || data[14] != 'D' || data[15] != 'R') return false;
        int width = data[16] << 24 | data[17] << 16 | data[18] << 8 | data[19];
        int height = data[20] << 24 | data[21] << 16 | data[22] << 8 | data[23];
        if (width <= 0 || height <= 0) return false;
        return tex.Reinitialize(width, height);
    }
}
