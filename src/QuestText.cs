using System.Collections.Generic;
using System.Linq;
using UnityEngine;
// How the quests are read to the player: the names of the creatures and pieces, the targets and the rewards.
namespace ValheimNPCs
{
    internal static class QuestText
    {
        // Strings with $ tokens from the texts and the rules go through the game's localization.
        internal static string Loc(string s)
        {
            // Null gives "". Without a Localization instance, the text is returned as is.
            return !string.IsNullOrEmpty(s) && Localization.instance != null ? Localization.instance.Localize(s) : s ?? "";
        }

        internal static string CreatureName(string prefab)
        {
            GameObject p = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
            Character c = p != null ? p.GetComponent<Character>() : null;
            // Falls back to the raw prefab name when no scene is loaded or the prefab is not a
            // creature.
            return c != null ? Loc(c.m_name) : prefab;
        }

        internal static string PieceName(string prefab)
        {
            GameObject p = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
            Piece pc = p != null ? p.GetComponent<Piece>() : null;
            return pc != null ? Loc(pc.m_name) : prefab;
        }

        internal static Sprite PieceIcon(string prefab)
        {
            GameObject p = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
            Piece pc = p != null ? p.GetComponent<Piece>() : null;
            return pc != null ? pc.m_icon : null;
        }

        // The name of the target: kills and taming name creatures, building and planting name pieces; a harvest target
        // that is not an item is a pickable, named by the item it yields.
        internal static string TargetName(QuestObjective o, string prefab)
        {
            if (o.IsKill || o.type == "tame")
            {
                return CreatureName(prefab);
            }

            if (o.type == "build" || o.type == "plant")
            {
                return PieceName(prefab);
            }

            // A harvest target with no item icon is looked up as a pickable and named by the item
            // it yields.
            if (o.type == "harvest" && ItemUtil.Icon(prefab) == null)
            {
                GameObject p = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
                Pickable pk = p != null ? p.GetComponent<Pickable>() : null;
                if (pk != null && pk.m_itemPrefab != null)
                {
                    return ItemUtil.ItemName(pk.m_itemPrefab.name);
                }
            }

            return ItemUtil.ItemName(prefab);
        }

        // The goal of the objective: the custom label, otherwise a template by kind with the first target translated to a name.
        internal static string Objective(QuestObjective o)
        {
            if (!string.IsNullOrEmpty(o.label))
            {
                return Loc(o.label);
            }

            string t = QuestRules.FirstTarget(o.target);
            if (o.IsKill)
            {
                return Translations.F("obj_kill", CreatureName(t));
            }

            if (o.IsCollect)
            {
                return Translations.F("obj_collect", ItemUtil.ItemName(t));
            }

            if (o.IsTalk)
            {
                return Translations.F("obj_talk", t);
            }

            if (o.IsDeliver)
            {
                // Only the first of the objective's NPC targets is named.
                return Translations.F("obj_deliver", ItemUtil.ItemName(t), QuestRules.FirstTarget(o.npc));
            }

            if (o.IsExplore)
            {
                // An explore objective with no target shows rounded coordinates: 120.6 and -40.2
                // read "121, -40".
                return Translations.F("obj_explore", string.IsNullOrEmpty(t) ? string.Format("{0:0}, {1:0}", o.x, o.z) : t);
            }

            if (o.IsSkill)
            {
                return Translations.F("obj_skill", Client.SkillName(t), o.amount);
            }

            // a free type: the pattern and the localized targets, and if it is not - the target as is.
            if (o.IsAction)
            {
                // The text key is "obj_" plus the type, so each such type needs its own
                // translation.
                return Translations.F("obj_" + o.type, TargetName(o, t));
            }

            return o.target;
        }

        internal static string Rewards(QuestDef def, string currency)
        {
            List<string> parts = def.rewardItems.Select(r => string.Format("{0}x {1}", r.amount, ItemUtil.ItemName(r.prefab))
                + (r.quality > 1 ? " (" + Translations.F("quality", r.quality) + ")" : "")).ToList();
            if (def.rewardCurrency > 0)
            {
                parts.Add(string.Format("{0} {1}", def.rewardCurrency, ItemUtil.ItemName(currency)));
            }

            // Guild quests never list XP or skill rewards.
            if (def.rewardXp > 0 && !def.guild && LevelXp.Any)
            {
                parts.Add(Translations.F("reward_xp", def.rewardXp));
            }

            Skills.SkillType st;
            // A skill reward is listed only when its skill name parses.
            if (def.rewardSkillLevels > 0 && !def.guild && Client.ParseSkill(def.rewardSkill, out st))
            {
                parts.Add(Translations.F("reward_skill", def.rewardSkillLevels, Client.SkillName(def.rewardSkill)));
            }

            return parts.Count == 0 ? "-" : string.Join(", ", parts);
        }

        // The cooldown remaining in human form: 23h, and not 82800 seconds in it.
        internal static string Time(long seconds)
        {
            if (seconds < 0)
            {
                seconds = 0;
            }

            long h = seconds / 3600, m = (seconds % 3600) / 60;
            // Coarser units drop finer ones: 90061 reads "1d 1h", 3700 reads "1h 1m", 125 reads
            // "2m", 59 reads "59s", and a negative value reads "0s".
            return h >= 24 ? string.Format("{0}d {1}h", h / 24, h % 24) : h > 0 ? string.Format("{0}h {1}m", h, m) : m > 0 ? string.Format("{0}m", m) : string.Format("{0}s", seconds);
        }
    }
}
