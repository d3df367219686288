// Stand-in for UnityEngine.Sprites' DataUtility: a sprite's padding, the room between its rect and the part of it packed
// in the texture (left, bottom, right, top).
namespace UnityEngine.Sprites
{
    public static class DataUtility
    {
        public static Vector4 GetPadding(Sprite sprite)
        {
            if (sprite == null) return new Vector4(0f, 0f, 0f, 0f);
            Rect rect = sprite.rect, packed = sprite.textureRect;
            Vector2 offset = sprite.textureRectOffset;
            return new Vector4(offset.x, offset.y, rect.width - packed.width - offset.x, rect.height - packed.height - offset.y);
        }
    }
}
