/*
 * Serializable data holders that group saved records into file-level lists: NPCs, player progress,
 * and per-player bank, vault and mail. Each owner record pairs a long id and a name with its own
 * list. Every string and list starts initialised, so a newly created record holds empty values
 * rather than null.
 */
using System;
using System.Collections.Generic;

namespace ValheimNPCs
{
	[Serializable]
	public class NpcFile
	{
		public List<NpcInfo> npcs = new List<NpcInfo>();
	}

	[Serializable]
	public class BankOwner
	{
		public long id;
		public string name = "";
		public List<BankEntry> bank = new List<BankEntry>();
	}

	[Serializable]
	public class BankFile
	{
		public List<BankOwner> players = new List<BankOwner>();
	}

	[Serializable]
	public class PlayerProgress
	{
		public long id;
		public long vipUntil;
		public int vipKitLevel;
		public bool guildCape;
		public string name = "";
		public string tag = "";
		public string tagColor = "";
		/// <summary>
		/// A new record starts at VIP level 1, while vipUntil and vipKitLevel start at zero.
		/// </summary>
		public int vipLevel = 1;
		public string vipColor = "";
		public string vipFont = "";
		public List<string> wardrobe = new List<string>();
		public List<QuestState> quests = new List<QuestState>();
		public PlayerStats stats = new PlayerStats();
	}

	[Serializable]
	public class VaultOwner
	{
		public long id;
		public string name = "";
		public List<VaultSlot> vault = new List<VaultSlot>();
	}

	[Serializable]
	public class VaultFile
	{
		public List<VaultOwner> players = new List<VaultOwner>();
	}

	[Serializable]
	public class PlayersFile
	{
		public List<PlayerProgress> players = new List<PlayerProgress>();
	}

	[Serializable]
	public class MailOwner
	{
		public long id;
		public string name = "";
		public List<MailItem> mail = new List<MailItem>();
	}

	[Serializable]
	public class MailFile
	{
		/// <summary>
		/// A new mail file starts its id counter at 1, not 0. The counter is kept beside both the
		/// mail owners and the listings.
		/// </summary>
		public long nextId = 1L;
		public List<MailOwner> players = new List<MailOwner>();
		public List<Listing> listings = new List<Listing>();
	}
}
