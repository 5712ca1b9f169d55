/*
 * Defines the serializable data model for quests and players: quest files that group definitions
 * per NPC, each definition's objectives, rewards, choices and conditions, per-player quest state,
 * bank entries, mail and stats, plus plain display types for rankings and tags. The only logic is
 * QuestDef.Normalize, which repairs a definition after loading so that later code can rely on
 * non-null lists, lowercase type strings and positive amounts, along with the objective properties
 * that classify a type string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace ValheimNPCs
{
    [Serializable]
    public class QuestFile
    {
        public string npc = "";
        public List<QuestDef> quests = new List<QuestDef>();
    }

    // Definição de missão: objetivos, recompensas e pré-requisitos (quest concluída + flag global).
    [Serializable]
    public class QuestDef
    {
        public string id = "", title = "", description = "", completeText = "";
        public List<QuestObjective> objectives = new List<QuestObjective>();
        public List<QuestReward> rewardItems = new List<QuestReward>();
        public int rewardCurrency, rewardXp, rewardSkillLevels;
        public string rewardSkill = "", requiredQuest = "", requiredGlobalKey = "", turnInNpc = "";
        public bool repeatable; public float cooldownHours;
        public bool ordered;
        public int takeItems;

        public string npc = "";
        public string kind = "";
        public List<QuestChoice> choices = new List<QuestChoice>();
        public List<QuestCondition> conditions = new List<QuestCondition>();

        public bool pool; // repeatable + cooldown + kind 'diaria'
        public bool guild;
        public bool isEvent;
        public bool hidden;

        /// <summary>
        /// Order matters: objective types are trimmed and lowercased before IsExplore is read, and
        /// the pool defaults are applied before kind is normalized.
        /// </summary>
        internal void Normalize()
        {
            if (objectives == null) objectives = new List<QuestObjective>();
            if (rewardItems == null) rewardItems = new List<QuestReward>();
            objectives.RemoveAll(o => o == null);
            // Rewards with no prefab are dropped rather than repaired.
            rewardItems.RemoveAll(r => r == null || string.IsNullOrEmpty(r.prefab));
            foreach (var o in objectives)
            {
                o.type = (o.type ?? "").Trim().ToLowerInvariant();
                o.target = (o.target ?? "").Trim();
                // A zero or negative amount becomes 1, so every objective needs at least one unit.
                if (o.amount < 1) o.amount = 1;
            }
            foreach (var r in rewardItems)
            {
                if (r.amount < 1) r.amount = 1;
                if (r.quality < 1) r.quality = 1;
            }
            foreach (var o in objectives)
            {
                if (o.npc == null) o.npc = "";
                // Explore objectives without a positive radius get 20 m.
                if (o.IsExplore && o.radius <= 0) o.radius = 20f;
            }
            if (npc == null) npc = "";
            if (choices == null) choices = new List<QuestChoice>();
            if (conditions == null) conditions = new List<QuestCondition>();
            // Choices without text and conditions without a key are discarded; choice actions are
            // only trimmed, not lowercased.
            choices.RemoveAll(c => c == null || string.IsNullOrEmpty(c.text));
            foreach (var c in choices) c.action = (c.action ?? "").Trim();
            conditions.RemoveAll(c => c == null || string.IsNullOrEmpty(c.key));
            // A pool quest is forced to be repeatable, with a 20 h cooldown when none is set and
            // kind "diaria" when it is empty; a cooldownHours of -5 becomes 20 here, before the
            // negative check below would turn it into 0.
            if (pool)
            {
                repeatable = true;
                if (cooldownHours <= 0f) cooldownHours = 20f;
                if (string.IsNullOrEmpty(kind)) kind = "diaria";
            }
            kind = (kind ?? "").Trim().ToLowerInvariant();
            // An untitled quest shows its id.
            if (string.IsNullOrEmpty(title)) title = id;
            if (cooldownHours < 0f) cooldownHours = 0f;
            if (rewardCurrency < 0) rewardCurrency = 0;
            if (rewardXp < 0) rewardXp = 0;
            if (rewardSkill == null) rewardSkill = "";
            rewardSkill = rewardSkill.Trim();
            // rewardSkill is only trimmed and is not checked against any skill name, while the
            // level count is clamped to 0–100.
            if (rewardSkillLevels < 0) rewardSkillLevels = 0;
            if (rewardSkillLevels > 100) rewardSkillLevels = 100;
        }
    }

    [Serializable]
    public class QuestObjective
    {
        public string type = "kill"; public string target = ""; public int amount = 1; public string label = "";
        public float x, z, radius; // explore: raio (m) em torno do alvo
        public string npc = "";
        /// <summary>
        /// Type comparisons are exact and case-sensitive, which is why Normalize lowercases type
        /// first.
        /// </summary>
        internal bool IsKill => type == "kill"; internal bool IsCollect => type == "collect"; internal bool IsTalk => type == "talk";
        internal bool IsDeliver => type == "deliver";
        internal bool IsExplore => type == "explore"; internal bool IsSkill => type == "skill";
        internal bool IsAction => Array.IndexOf(Actions, type) >= 0;
        /// <summary>
        /// Collect, skill and unrecognized types return false, while kill, talk, deliver, explore
        /// and each entry of Actions return true.
        /// </summary>
        internal bool ServerTracked => IsKill || IsTalk || IsDeliver || IsExplore || IsAction;
        internal static readonly string[] Actions = { "craft", "build", "cook", "plant", "harvest", "fish", "tame" };
    }

    [Serializable]
    public class QuestReward { public string prefab = ""; public int amount = 1; public int quality = 1; }

    [Serializable] public class BankEntry { public string prefab = ""; public long amount; }

    [Serializable]
    public class QuestState { public string id = ""; public int status; public List<int> progress = new List<int>(); public long completedAt; public int timesDone; }

    [Serializable]
    public class MailItem
    {
        public long id, currency;
        public int stack;
        public string item = "", label = "", reason = "", from = "", text = "";
        public string prefab = ""; public int quality = 1;
        public long sentAt;
        /// <summary>
        /// Whether a mail item carries an item depends only on item being non-empty; currency is a
        /// separate field.
        /// </summary>
        internal bool HasItem { get { return !string.IsNullOrEmpty(item); } }
    }

    [Serializable]
    public class PlayerData
    {
        public long id, vipUntil;
        public string name = "", steam = "";
        public int vipKitLevel; public bool guildCape;
        public List<BankEntry> bank = new List<BankEntry>();
        public List<VaultSlot> vault = new List<VaultSlot>();
        public List<QuestState> quests = new List<QuestState>();
        public List<MailItem> mail = new List<MailItem>();
        public string tag = "", tagColor = "";
        public int vipLevel = 1; public string vipColor = "", vipFont = "";
        public List<string> wardrobe = new List<string>();
        public PlayerStats stats = new PlayerStats();
    }

    [Serializable]
    public class PlayerStats
    {
        public long kills, bosses, sold, events, hunts, orders, warKills, explored;
    }

    public class RankEntry
    {
        public string Name = "", Extra = "";
        public long Value;
        public bool Mine;
    }

    public class PlayerTag { public string Tag = "", Title = "", Guild = "", Color = "", GuildColor = "", VipColor = "", VipFont = ""; public bool Vip; }
}
