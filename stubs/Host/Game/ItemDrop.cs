// Stand-in for the game's ItemDrop: the item component, with ItemData (one stack of an item: count, quality, variant,
// grid position, custom data) and SharedData (what every stack of the same item shares: name, type, stack size, weight,
// value, armor, food values).
using System.Collections.Generic;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
        public enum ItemType
        {
            None, Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Ammo, Customization, Legs, Hands,
            Trophy, TwoHandedWeapon, Torch, Misc, Shoulder, Utility, Tool, Attach_Atgeir, Fish, TwoHandedWeaponLeft,
            AmmoNonEquipable, Trinket
        }

        public class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType = ItemType.Material;
            public int m_maxStackSize = 1;
            public float m_weight = 1f;
            public int m_value;
            public float m_armor;
            public float m_food;
            public float m_foodStamina;
            public float m_foodEitr;
        }

        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public int m_quality = 1;
        public int m_variant;
        public int m_worldLevel;
        public bool m_equipped;
        public Vector2i m_gridPos;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();

        // The weight of the given count of this item, or of the whole stack.
        public float GetWeight(int stack = -1) => m_shared.m_weight * (stack < 0 ? m_stack : stack);

        public float GetArmor() => m_shared.m_armor;

        // A copy of this stack sharing the item's shared data, with its own custom data.
        public ItemData Clone()
        {
            var copy = (ItemData)MemberwiseClone();
            copy.m_customData = m_customData != null ? new Dictionary<string, string>(m_customData) : null;
            return copy;
        }
    }
}
