/*
 * Serializable data classes for guilds and scheduled guild events. GuildData holds one guild's
 * roster, guests, invites, applications, bank, log, quests, alliance and war figures, and
 * GuildFile wraps a list of them. GuildBrief, GuildBrowse and GuildView carry summary or
 * view-specific pieces of that data, and EventView does the same for an EventFile's current event,
 * schedules and history. List fields start as empty lists and strings as empty or fixed defaults,
 * so a fresh object can be appended to at once. The only logic is in three small GuildData
 * helpers, each a direct read or a linear scan of a list.
 */
using System;
using System.Collections.Generic;

namespace ValheimNPCs
{
    [Serializable]
    public class GuildData
    {
        public string id = "";
        public string name = "";
        public string tag = "";
        /// <summary>
        /// The default color is a hex RGB string, kept unless something overwrites it.
        /// </summary>
        public string color = "#9AE3FF";
        public string motd = "";
        /// <summary>
        /// The leader is stored here as a player id, while GuildBrief.leader is a string.
        /// </summary>
        public long leader;
        public int level = 1;
        public long xp;
        public long createdAt;
        public bool recruiting = true;
        public List<GuildApplication> applications = new List<GuildApplication>();
        public List<GuildMember> members = new List<GuildMember>();
        public List<GuildGuest> guests = new List<GuildGuest>();
        public List<GuildInvite> invites = new List<GuildInvite>();
        public List<int> rankPerms = new List<int>();
        public List<BankEntry> bank = new List<BankEntry>();
        public List<GuildLog> log = new List<GuildLog>();
        public List<GuildQuestState> quests = new List<GuildQuestState>();
        public long eventsDone;
        public int permsVersion;
        /// <summary>
        /// Both war fields start at -1 rather than 0, so 0 is a value distinct from the unset
        /// default.
        /// </summary>
        public int warFrom = -1;
        public int warTo = -1;
        public List<string> allies = new List<string>();
        public List<string> allyAsks = new List<string>();
        public string crest = "";
        public List<VaultSlot> vault = new List<VaultSlot>();
        public long warsWon;
        public long warKills;
        public long truceUntil;
        public long titleUntil;
        public int bannerCredits;

        /// <summary>
        /// Falls back to the full name when the tag is null or empty; for example, tag "" with name
        /// "Ravens" shows "Ravens".
        /// </summary>
        internal string Shown { get { return string.IsNullOrEmpty(tag) ? name : tag; } }
        /// <summary>
        /// Scans members in order and returns the first whose id matches, or null when none does; a
        /// repeated id would hide any later entry.
        /// </summary>
        internal GuildMember Member(long id) { return members.Find(delegate (GuildMember m) { return m.id == id; }); }
        /// <summary>
        /// A guest counts only while until is strictly greater than now, so an entry whose until
        /// equals now has already lapsed. Lapsed entries stay in the list and are simply ignored
        /// here.
        /// </summary>
        internal bool IsGuest(long id, long now) { return guests.Exists(delegate (GuildGuest g) { return g.id == id && g.until > now; }); }
    }

    [Serializable]
    public class GuildMember
    {
        public long id;
        public string name = "";
        public int rank;
        public long joinedAt;
        public long contributed;
        public bool online;
    }

    [Serializable]
    public class GuildGuest
    {
        public long id;
        public string name = "";
        public long until;
        public string by = "";
    }

    [Serializable]
    public class GuildInvite
    {
        public long id;
        public string guildId = "";
        public string name = "";
        public string by = "";
        public bool guest;
        public long at;
    }

    [Serializable]
    public class GuildApplication
    {
        public long id;
        public string name = "";
        public string text = "";
        public long at;
    }

    [Serializable]
    public class GuildBrief
    {
        public string id = "";
        public string name = "";
        public string tag = "";
        public string color = "";
        public string motd = "";
        public string leader = "";
        public int level;
        public int members;
        public int maxMembers;
        public bool recruiting;
        public bool applied;
        /// <summary>
        /// Mirrors GuildData's war fields, including their -1 default.
        /// </summary>
        public int warFrom = -1;
        public int warTo = -1;
        public long truceUntil;
    }

    [Serializable]
    public class GuildBrowse
    {
        public List<GuildBrief> guilds = new List<GuildBrief>();
    }

    [Serializable]
    public class GuildLog
    {
        public long at;
        public string name = "";
        public string key = "";
        public string a = "";
        public string b = "";
    }

    /// <summary>
    /// Extends QuestState with the ids of the players who helped.
    /// </summary>
    [Serializable]
    public class GuildQuestState : QuestState
    {
        public List<long> helpers = new List<long>();
    }

    [Serializable]
    public class GuildView
    {
        /// <summary>
        /// guild has no initializer, so it stays null until it is filled in, unlike myInvites.
        /// </summary>
        public GuildData guild;
        public bool guestOnly;
        public long guestUntil;
        public List<GuildInvite> myInvites = new List<GuildInvite>();
    }

    // Guild events.
    [Serializable]
    public class EventSchedule
    {
        public string id = "";
        public string quest = "";
        /// <summary>
        /// day starts at -1, and time is hours-and-minutes text defaulting to "20:00". lastRun is
        /// kept as a string rather than a long timestamp.
        /// </summary>
        public int day = -1;
        public string time = "20:00";
        public float hours = 2f;
        public string lastRun = "";
    }

    [Serializable]
    public class GuildEventProgress
    {
        public string guild = "";
        public List<int> progress = new List<int>();
        public List<long> helpers = new List<long>();
        public long completedAt;
    }

    [Serializable]
    public class ActiveEvent
    {
        public string quest = "";
        public long startedAt;
        public long endsAt;
        public List<GuildEventProgress> guilds = new List<GuildEventProgress>();
        public bool warned;
    }

    [Serializable]
    public class EventResult
    {
        public string quest = "";
        public string title = "";
        public long startedAt;
        public long endedAt;
        public List<string> finishers = new List<string>();
    }

    [Serializable]
    public class EventFile
    {
        /// <summary>
        /// current has no initializer, so it is null whenever no event is set, while both lists
        /// always start empty.
        /// </summary>
        public ActiveEvent current;
        public List<EventSchedule> schedules = new List<EventSchedule>();
        public List<EventResult> history = new List<EventResult>();
    }

    [Serializable]
    public class EventView
    {
        public string quest = "";
        public long endsAt;
        public bool inGuild;
        public bool done;
        public List<int> progress = new List<int>();
        public List<string> finishers = new List<string>();
        public List<EventSchedule> schedules = new List<EventSchedule>();
        public List<EventResult> history = new List<EventResult>();
    }

    [Serializable]
    public class GuildFile
    {
        public List<GuildData> guilds = new List<GuildData>();
    }
}
