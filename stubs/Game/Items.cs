/*
 * Stands in for the game's items (the game can't be had here): the grid cell type, ItemDrop with
 * its item data (damage with the world-level gear bonus, block power, a short tooltip) and the
 * prefab-name helper.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public struct Vector2i
{
    public int x, y;

    public Vector2i(int x, int y) { this.x = x; this.y = y; }
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    [Serializable]
    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public Vector2i m_gridPos;
        public bool m_equipped;
        public Dictionary<string, string> m_customData = new();
        public byte m_worldLevel;

        public enum ItemType { None, OneHandedWeapon = 3, Shield = 5 }

        [Serializable]
        public class SharedData
        {
            public string m_name;
            public ItemType m_itemType;
            public int m_maxStackSize = 1;
            public bool m_questItem;
            public float m_food, m_foodStamina, m_foodEitr;
            public float m_damage, m_damagePerLevel;
            public float m_blockPower, m_blockPowerPerLevel, m_timedBlockBonus;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public float GetDamage(int quality, float worldLevel)
        {
            float damage = m_shared.m_damage + m_shared.m_damagePerLevel * (quality - 1);
            // Read from the running game as the game does: with no Game this throws.
            if (worldLevel > 0f) damage += worldLevel * Game.instance.m_worldLevelGearBaseDamage;
            return damage;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public float GetBaseBlockPower(int quality) => m_shared.m_blockPower + m_shared.m_blockPowerPerLevel * (quality - 1);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, float worldLevel, int stackOverride = -1, bool useCustomName = false)
        {
            string text = item.m_shared.m_name;
            if (item.m_shared.m_itemType == ItemType.Shield) text += "\nBlock: " + Mathf.RoundToInt(item.GetBaseBlockPower(qualityLevel));
            return text;
        }
    }
}

public static class Utils
{
    public static string GetPrefabName(GameObject gameObject) => gameObject.name.Replace("(Clone)", "");
}
