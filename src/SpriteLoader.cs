/*
 * Finds an image embedded in the plugin assembly, decodes it into a texture and wraps the whole
 * texture in a centred sprite. It logs an error and returns null when the resource is missing or
 * cannot be decoded.
 */
using System.IO;
using System.Reflection;
using UnityEngine;

namespace VanillaInventoryPlus
{
    // Helper class for loading embedded sprite resources.
    internal static class SpriteLoader
    {
        // Loads a sprite from this plugin's embedded manifest resources.
        internal static Sprite Load(string fileName)
        {
            // The resource name is the namespace prefix plus the file name, so "icon.png" becomes
            // "VanillaInventoryPlus.Resources.icon.png", and it must match the embedded name
            // exactly.
            string resourcePath = $"VanillaInventoryPlus.Resources.{fileName}";
            Assembly assembly = Assembly.GetExecutingAssembly();

            using Stream stream = assembly.GetManifestResourceStream(resourcePath);
            if (stream == null)
            {
                Plugin.Log.LogError($"Icon resource not found: {resourcePath}");
                return null;
            }

            byte[] data;
            using (BinaryReader reader = new BinaryReader(stream))
            {
                data = reader.ReadBytes((int)stream.Length);
            }

            // The 2x2 size is only a starting size, because LoadImage resizes the texture to the
            // decoded image; false means no mipmaps.
            Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            texture.name = fileName;
            bool loaded = ImageConversion.LoadImage(texture, data, false);
            if (!loaded)
            {
                Plugin.Log.LogError($"Failed to load icon: {fileName}");
                // The unused texture is destroyed on failure so it does not stay in memory.
                Object.Destroy(texture);
                return null;
            }

            texture.filterMode = FilterMode.Bilinear;
            texture.wrapMode = TextureWrapMode.Clamp;

            // The pivot is at the centre and 100 pixels map to one unit, so a 64-pixel icon is
            // 0.64 units wide.
            Sprite sprite = Sprite.Create(
                texture,
                new Rect(0, 0, texture.width, texture.height),
                new Vector2(0.5f, 0.5f),
                100f);
            sprite.name = fileName;

            return sprite;
        }
    }
}
