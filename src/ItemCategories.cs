using System;
using System.Collections.Generic;

// Árvore de categorias do leilão: categorias principais, subcategorias e a regra que põe cada item
// numa delas. As chaves são as "cat_*" das traduções.
namespace ValheimNPCs
{
    internal static class ItemCategories
    {
        /// <summary>
        /// Main categories in the order the auction lists them. "" is "all items" and matches
        /// everything.
        /// </summary>
        internal static readonly string[] Main = { "", "weapons", "shields", "armor", "ammo", "tools", "food",
            "potions", "materials", "trophies", "other" };

        // Só armas e armaduras se abrem em subcategorias.
        internal static readonly Dictionary<string, string[]> Subs = new Dictionary<string, string[]>
        {
            { "weapons", new[] { "swords", "axes", "clubs", "spears", "knives", "polearms", "bows", "crossbows", "magic", "fists" } },
            { "armor", new[] { "helmet", "chest", "legs", "cape", "utility" } },
        };

        /// <summary>
        /// True when the item falls in main (and in sub, when sub isn't empty). An empty main
        /// matches every item; an item the ObjectDB doesn't know is "other".
        /// </summary>
        internal static bool Matches(string prefab, string main, string sub)
        {
            if (string.IsNullOrEmpty(main)) return true;
            string m = Of(prefab, out string s);
            return m == main && (string.IsNullOrEmpty(sub) || s == sub);
        }

        // Categoria principal do item e, pra armas e armaduras, a subcategoria ("" nas outras).
        private static string Of(string prefab, out string sub)
        {
            sub = "";
            ItemDrop drop = ItemUtil.Drop(prefab);
            if (drop == null) return "other";
            ItemDrop.ItemData.SharedData sh = drop.m_itemData.m_shared;
            switch (sh.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.Helmet: sub = "helmet"; return "armor";
                case ItemDrop.ItemData.ItemType.Chest: sub = "chest"; return "armor";
                case ItemDrop.ItemData.ItemType.Legs: sub = "legs"; return "armor";
                case ItemDrop.ItemData.ItemType.Shoulder: sub = "cape"; return "armor";
                case ItemDrop.ItemData.ItemType.Utility: sub = "utility"; return "armor";
                case ItemDrop.ItemData.ItemType.Shield: return "shields";
                case ItemDrop.ItemData.ItemType.Ammo:
                case ItemDrop.ItemData.ItemType.AmmoNonEquipable: return "ammo";
                case ItemDrop.ItemData.ItemType.Tool:
                case ItemDrop.ItemData.ItemType.Torch: return "tools";
                // Comida enche a barra; o resto que se consome é poção ou hidromel.
                case ItemDrop.ItemData.ItemType.Consumable: return sh.m_food > 0f ? "food" : "potions";
                case ItemDrop.ItemData.ItemType.Material: return "materials";
                case ItemDrop.ItemData.ItemType.Trophy: return "trophies";
                case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                case ItemDrop.ItemData.ItemType.Bow:
                    // A picareta é arma de duas mãos no jogo, mas aqui é ferramenta.
                    if (sh.m_skillType == Skills.SkillType.Pickaxes) return "tools";
                    sub = WeaponSub(sh.m_skillType);
                    return "weapons";
                default: return "other";
            }
        }

        private static string WeaponSub(Skills.SkillType skill)
        {
            switch (skill)
            {
                case Skills.SkillType.Swords: return "swords";
                case Skills.SkillType.Axes: return "axes";
                case Skills.SkillType.Clubs: return "clubs";
                case Skills.SkillType.Spears: return "spears";
                case Skills.SkillType.Knives: return "knives";
                case Skills.SkillType.Polearms: return "polearms";
                case Skills.SkillType.Bows: return "bows";
                case Skills.SkillType.Crossbows: return "crossbows";
                case Skills.SkillType.ElementalMagic:
                case Skills.SkillType.BloodMagic: return "magic";
                case Skills.SkillType.Unarmed: return "fists";
                default: return "";
            }
        }
    }
}
