/*
 * Runs the host side of territories, travel NPCs, item vaults and the war list. Territory handlers
 * fetch a territory, check the request, change its TerritoryData and broadcast the territory list.
 * TerritoryTick must run regularly to take the weekly upkeep from owners' banks, warn once when
 * payment fails, and delete the territory after the grace period. Travel charges the price and
 * returns a destination for the client. Vault requests carry items as serialized strings; when an
 * item the client sent can't be stored, it is returned with give_item. PeerPosition provides the
 * server-side positions used for the range checks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace ValheimNPCs;

internal static partial class Server
{
    private static void TerritoryPlace(long sender, PlayerData pl, bool admin, string id, float x, float y, float z)
    {
        // A null from Editable ends the request with no further reply here.
        TerritoryData territory = Editable(sender, pl, admin, id);
        if (territory == null)
        {
            return;
        }
        // Only an admin can move a territory that is already placed.
        if (territory.placed && !admin)
        {
            Msg(sender, "msg_terr_already_placed");
            return;
        }
        // Rejected coordinates end the request without a message.
        if (float.IsNaN(x) || float.IsNaN(y) || float.IsNaN(z) || float.IsInfinity(x) || float.IsInfinity(y) || float.IsInfinity(z))
        {
            return;
        }
        // Admins get no position, and a player whose position is unknown also gets null, so in
        // both cases the distance check is skipped.
        Vector3? senderPos = (admin ? null : PeerPosition(sender));
        // Only the horizontal distance counts, and the limit of 30 units is compared as 900
        // squared.
        if (senderPos.HasValue && (new Vector2(senderPos.Value.x - x, senderPos.Value.z - z)).sqrMagnitude > 30f * 30f)
        {
            return;
        }
        // The territory's own id is passed, so it is not tested against itself.
        if (!admin && TerritoryRules.Overlaps(Territories, x, z, territory.radius, territory.id))
        {
            Msg(sender, "msg_terr_overlap");
            return;
        }
        if (!admin && InWarZone(x, z, territory.radius))
        {
            Msg(sender, "msg_terr_war_zone");
            return;
        }
        // A null key means nothing blocks the spot. Admins skip this check, just as they skip the
        // overlap and war-zone checks.
        string blockerKey = (admin ? null : TerritoryPoi.MessageKey(TerritoryPoi.Blocker(x, z, territory.radius)));
        if (blockerKey != null)
        {
            Msg(sender, blockerKey);
            return;
        }
        // y is stored, but none of the checks above use it.
        territory.placed = true;
        territory.x = x;
        territory.y = y;
        territory.z = z;
        Msg(sender, "msg_terr_placed", territory.name);
        BroadcastTerritories();
    }

    private static void TerritoryEdit(long sender, PlayerData pl, bool admin, string id, string name, int guildPerms, int publicPerms)
    {
        TerritoryData territory = Editable(sender, pl, admin, id);
        if (territory != null)
        {
            // The name changes only if something is left after cleaning; otherwise the old name
            // stays.
            name = GuildRules.Clean(name, 32);
            if (name.Length > 0)
            {
                territory.name = name;
            }
            int everything = TerritoryRules.Everything;
            // Masking with Everything drops any permission bits the rules don't define.
            territory.guildPerms = guildPerms & everything;
            territory.publicPerms = publicPerms & everything;
            Msg(sender, "msg_terr_saved");
            BroadcastTerritories();
        }
    }

    /// <summary>
    /// Adds or updates one player's permissions on the territory, matched by player id.
    /// </summary>
    private static void TerritoryPlayer(long sender, PlayerData pl, bool admin, string id, string playerName, int perms)
    {
        TerritoryData territory = Editable(sender, pl, admin, id);
        if (territory != null)
        {
            PlayerData player = FindPlayer(playerName);
            if (player == null)
            {
                Msg(sender, "msg_g_no_player", playerName);
            }
            else
            {
                TerritoryAccess access = territory.players.Find((TerritoryAccess x) => x.id == player.id);
                if (access == null)
                {
                    // The list holds at most 50 players. A new player beyond that is ignored
                    // without a message, while existing entries can still be updated.
                    if (territory.players.Count >= 50)
                    {
                        return;
                    }
                    access = new TerritoryAccess
                    {
                        id = player.id,
                        name = player.name
                    };
                    territory.players.Add(access);
                }
                access.perms = perms & TerritoryRules.Everything;
                BroadcastTerritories();
            }
        }
    }

    private static void TerritoryPlayerDel(long sender, PlayerData pl, bool admin, string id, long playerId)
    {
        TerritoryData territory = Editable(sender, pl, admin, id);
        // The list is broadcast only when an entry was actually removed.
        if (territory != null && territory.players.RemoveAll((TerritoryAccess x) => x.id == playerId) != 0)
        {
            BroadcastTerritories();
        }
    }

    private static void TerritoryPay(long sender, PlayerData pl, string id, long fromBag)
    {
        TerritoryData territory = TerritoryById(id);
        TerritorySize size = ((territory != null) ? SizeByName(territory.size) : null);
        long upkeep = ((territory != null) ? UpkeepOf(territory) : 0);
        // Free, admin and unsized territories, zero upkeep, or a payer who isn't the owner all
        // refund the bag coins without a message.
        if (territory == null || territory.free || territory.adminZone || size == null || upkeep <= 0 || territory.ownerId != pl.id)
        {
            RefundBag(sender, fromBag);
        }
        else if (Bank.Get(pl.bank, CurrencyPrefab) < upkeep - fromBag)
        {
            // Bank coins plus bag coins must cover the upkeep. For example, an upkeep of 50 with
            // 20 from the bag needs 30 in the bank.
            RefundBag(sender, fromBag);
            Msg(sender, "msg_no_funds");
        }
        else
        {
            Charge(pl, upkeep, fromBag);
            // Paying extends from the later of now and paidUntil. An early payment adds a week on
            // top of the time left, while a late one gives a week from now.
            territory.paidUntil = Math.Max(Now, territory.paidUntil) + Week;
            // Clearing notified lets the next missed payment send a warning again.
            territory.notified = false;
            Msg(sender, "msg_terr_paid", territory.name);
            SendState(pl);
            BroadcastTerritories();
        }
    }

    private static void TerritoryAbandon(long sender, PlayerData pl, bool admin, string id)
    {
        TerritoryData territory = Editable(sender, pl, admin, id);
        if (territory != null)
        {
            Territories.Remove(territory);
            Msg(sender, "msg_terr_removed", territory.name);
            // The owner is told separately only when someone else, such as an admin, removed the
            // territory.
            if (territory.ownerId != 0 && territory.ownerId != pl.id)
            {
                MsgPlayer(territory.ownerId, "msg_terr_removed", territory.name);
            }
            BroadcastTerritories();
        }
    }

    private static void TerritoryAdminCreate(long sender, string ownerName, string sizeName, float radius, float x, float z, float y)
    {
        // The id is "t_" plus the first 10 hex digits of a new Guid. Territories created here are
        // always free of upkeep.
        TerritoryData territory = new TerritoryData
        {
            id = "t_" + Guid.NewGuid().ToString("N").Substring(0, 10),
            createdAt = Now,
            placed = true,
            x = x,
            y = y,
            z = z,
            free = true
        };
        // A blank owner name creates an admin zone instead of a player territory.
        if (string.IsNullOrEmpty((ownerName ?? "").Trim()))
        {
            territory.adminZone = true;
            // The radius is clamped to 5–500. For example, 2 becomes 5 and 800 becomes 500.
            territory.radius = Mathf.Clamp(radius, 5f, 500f);
            territory.name = Translations.Get("terr_admin_zone");
            territory.publicPerms = 22640;
            territory.noPvp = true;
        }
        else
        {
            PlayerData owner = FindPlayer(ownerName);
            // An unknown size name leaves size null, so the requested radius is used, clamped the
            // same way.
            TerritorySize size = SizeByName(sizeName);
            // A missing owner aborts the creation before anything is added.
            if (owner == null)
            {
                Msg(sender, "msg_g_no_player", ownerName);
                return;
            }
            territory.ownerId = owner.id;
            territory.ownerName = owner.name;
            territory.size = size?.Name ?? "";
            territory.radius = ((size != null) ? size.Radius : Mathf.Clamp(radius, 5f, 500f));
            territory.name = Translations.F("terr_default_name", owner.name);
            MsgPlayer(owner.id, "msg_terr_given", territory.name);
        }
        Territories.Add(territory);
        Msg(sender, "msg_terr_placed", territory.name);
        BroadcastTerritories();
    }

    private static void TerritoryAdminSet(long sender, string id, string name, string ownerName, float radius, float x, float y, float z)
    {
        // Each field is optional: an empty name, a radius that is not positive or is NaN, and a
        // NaN x or z all leave the current value in place.
        TerritoryData territory = TerritoryById(id);
        if (territory != null)
        {
            name = GuildRules.Clean(name ?? "", 32);
            if (name.Length > 0)
            {
                territory.name = name;
            }
            if (radius > 0f && !float.IsNaN(radius))
            {
                territory.radius = Mathf.Clamp(radius, 5f, 500f);
                // baseRadius is worked back from the level's scale factor. For example, a radius
                // of 60 at a level whose factor is 1.5 gives a baseRadius of 40.
                territory.baseRadius = territory.radius / TerritoryRules.RadiusAt(1f, Levels, territory.level);
            }
            if (!float.IsNaN(x) && !float.IsNaN(z))
            {
                territory.x = x;
                territory.y = y;
                territory.z = z;
                territory.placed = true;
            }
            ownerName = (ownerName ?? "").Trim();
            // Admin zones keep no owner, and a name equal to the current owner's (ignoring case)
            // changes nothing.
            if (!territory.adminZone && ownerName.Length > 0 && !string.Equals(ownerName, territory.ownerName, StringComparison.OrdinalIgnoreCase))
            {
                PlayerData owner = FindPlayer(ownerName);
                if (owner == null)
                {
                    Msg(sender, "msg_g_no_player", ownerName);
                    return;
                }
                territory.ownerId = owner.id;
                territory.ownerName = owner.name;
                // The new owner is removed from the access list, since ownership already covers
                // them.
                territory.players.RemoveAll((TerritoryAccess a) => a.id == owner.id);
                MsgPlayer(owner.id, "msg_terr_given", territory.name);
            }
            Msg(sender, "msg_terr_saved");
            BroadcastTerritories();
        }
    }

    private static void TerritorySeeds(long sender, string id, string csv)
    {
        TerritoryData territory = TerritoryById(id);
        if (territory != null)
        {
            // The seeds are split on commas, trimmed, stripped of empty entries and de-duplicated
            // ignoring case, keeping the first spelling.
            territory.seeds = (from s in (csv ?? "").Split(',').Select(s => s.Trim())
                where s.Length > 0
                select s).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            Msg(sender, "msg_terr_saved");
            BroadcastTerritories();
        }
    }

    private static void TerritoryPvp(string id, bool noPvp)
    {
        TerritoryData territory = TerritoryById(id);
        if (territory != null)
        {
            territory.noPvp = noPvp;
            BroadcastTerritories();
        }
    }

    private static void TerritoryMail(long ownerId, string text)
    {
        // Mail for an unknown owner id is dropped.
        if (Players.TryGetValue(ownerId, out PlayerData pl))
        {
            pl.mail.Add(new MailItem
            {
                id = _data.nextId++,
                reason = "mail",
                from = Translations.Get("terr_mail_from"),
                text = text,
                sentAt = Now
            });
            SendState(pl);
        }
    }

    private static void TerritoryTick()
    {
        // Runs at most once every BudgetPerSecond seconds, and only after data has loaded.
        if (_data != null && !(UnityEngine.Time.time - _lastTerritoryTick < BudgetPerSecond))
        {
            _lastTerritoryTick = UnityEngine.Time.time;
            bool changed = false;
            // Grace days become seconds. For example, 3 days give 259200.
            long graceSeconds = Plugin.TerritoryGraceDays.Value * 86400L;
            // Iterates over a copy, because overdue territories may be removed from Territories.
            foreach (TerritoryData territory in Territories.ToList())
            {
                if (!territory.free && !territory.adminZone && Now >= territory.paidUntil)
                {
                    long upkeep = UpkeepOf(territory);
                    Players.TryGetValue(territory.ownerId, out PlayerData owner);
                    // Payment succeeds when the upkeep is 0 or the owner's bank covers it; an
                    // owner who isn't found can't pay a positive upkeep.
                    if (upkeep <= 0 || (owner != null && Bank.Get(owner.bank, CurrencyPrefab) >= upkeep))
                    {
                        if (owner != null && upkeep > 0)
                        {
                            Bank.Add(owner.bank, CurrencyPrefab, -upkeep);
                        }
                        // paidUntil moves forward one week from its old value, not from now. A
                        // territory overdue by several weeks therefore pays one week per pass.
                        territory.paidUntil += Week;
                        territory.notified = false;
                        if (owner != null && upkeep > 0)
                        {
                            MsgPlayer(owner.id, "msg_terr_auto_paid", territory.name, upkeep.ToString());
                        }
                        if (owner != null)
                        {
                            SendState(owner);
                        }
                        changed = true;
                    }
                    else if (Now >= territory.paidUntil + graceSeconds)
                    {
                        // Removal happens once the grace period is over. For example, a paidUntil
                        // of T with 3 grace days is removed at T + 259200.
                        Territories.Remove(territory);
                        TerritoryMail(territory.ownerId, Translations.F("terr_mail_lost", territory.name));
                        MsgPlayer(territory.ownerId, "msg_terr_lost", territory.name);
                        changed = true;
                    }
                    else if (!territory.notified)
                    {
                        // notified makes sure the overdue warning is sent only once per missed
                        // payment.
                        territory.notified = true;
                        TerritoryMail(territory.ownerId, Translations.F("terr_mail_overdue", territory.name, upkeep.ToString(), Plugin.TerritoryGraceDays.Value.ToString()));
                        MsgPlayer(territory.ownerId, "msg_terr_overdue", territory.name);
                        changed = true;
                    }
                }
            }
            if (changed)
            {
                BroadcastTerritories();
            }
        }
    }

    private static void OnTravel(long sender, PlayerData pl, string op, ZPackage pkg)
    {
        // travel_go is the only op handled here.
        if (op != "travel_go")
        {
            return;
        }
        string uid = pkg.ReadString();
        int destIndex = pkg.ReadInt();
        long fromBag = Math.Max(0L, pkg.ReadLong());
        NpcInfo npc = _data.npcs.Find((NpcInfo n) => n.uid == uid);
        // Destinations come only from an NPC with the travel role and are parsed fresh from its
        // travel text on every request.
        List<TravelDest> dests = ((npc != null && npc.function == NpcComponent.RoleTravel) ? TravelRules.Parse(npc.travel) : null);
        if (dests == null || destIndex < 0 || destIndex >= dests.Count || !TravelTarget(dests[destIndex], out var pos, out var rot))
        {
            RefundBag(sender, fromBag);
            Msg(sender, "msg_travel_bad");
            return;
        }
        Vector3? senderPos = PeerPosition(sender);
        // The check uses full 3D distance to the NPC. When the sender's position is unknown, the
        // check is skipped.
        if (senderPos.HasValue && (senderPos.Value - new Vector3(npc.x, npc.y, npc.z)).sqrMagnitude > TravelReach * TravelReach)
        {
            RefundBag(sender, fromBag);
            Msg(sender, "msg_travel_far");
            return;
        }
        TravelDest dest = dests[destIndex];
        // The VIP travel value lowers the price through VipRules.Off, and a negative price counts
        // as 0.
        long price = VipRules.Off(Math.Max(0L, dest.price), VipOf(pl)?.Travel ?? 0);
        if (Bank.Get(pl.bank, CurrencyPrefab) < price - fromBag)
        {
            RefundBag(sender, fromBag);
            Msg(sender, "msg_no_funds");
            return;
        }
        // The player is charged before travel_ok is sent; the reply carries the position, rotation
        // and name for the client.
        Charge(pl, price, fromBag);
        _dirty = true;
        SendState(pl);
        ZPackage reply = Pkg("travel_ok");
        reply.Write(pos.x);
        reply.Write(pos.y);
        reply.Write(pos.z);
        reply.Write(rot);
        reply.Write(TravelName(dest));
        Send(sender, reply);
    }

    private static bool TravelTarget(TravelDest d, out Vector3 pos, out float rot)
    {
        pos = Vector3.zero;
        rot = 0f;
        // A fixed destination is usable only if its stored position is not exactly zero.
        if (!d.IsNpc)
        {
            pos = new Vector3(d.x, d.y, d.z);
            rot = d.rot;
            return pos != Vector3.zero;
        }
        NpcInfo npc = _data.npcs.Find((NpcInfo n) => n.uid == d.npc);
        if (npc == null)
        {
            return false;
        }
        // NPC destinations land 2.5 units in front of the NPC, facing it. For example, an NPC with
        // rot 0 at (10, 0, 10) gives (10, 0, 12.5) and a rotation of 180.
        Vector3 forward = Quaternion.Euler(0f, npc.rot, 0f) * Vector3.forward;
        pos = new Vector3(npc.x, npc.y, npc.z) + forward * 2.5f;
        rot = npc.rot + 180f;
        return true;
    }

    private static string TravelName(TravelDest d)
    {
        if (!d.IsNpc)
        {
            return d.name ?? "";
        }
        // Uses the NPC's current name, and falls back to the stored destination name when the NPC
        // no longer exists.
        return _data.npcs.Find((NpcInfo n) => n.uid == d.npc)?.name ?? (d.name ?? "");
    }

    private static bool KillPlausible(long sender, long killerId)
    {
        // Killer id 0 is never accepted.
        if (killerId == 0L)
        {
            return false;
        }
        // A kill reported by the killer's own peer is accepted without a distance check.
        if (PidMatches(sender, killerId))
        {
            return true;
        }
        if (!Peers.TryGetValue(killerId, out var killerPeer))
        {
            return false;
        }
        Vector3? senderPos = PeerPosition(sender);
        Vector3? killerPos = PeerPosition(killerPeer);
        if (senderPos.HasValue && killerPos.HasValue)
        {
            // Otherwise both positions must be known and closer than 150 units (22500 squared). If
            // either is unknown, the kill is refused.
            return (senderPos.Value - killerPos.Value).sqrMagnitude < 150f * 150f;
        }
        return false;
    }

    private static Vector3? PeerPosition(long sender)
    {
        // The host's own session reads the local player's transform instead of a peer ZDO.
        if (sender == ZDOMan.GetSessionID())
        {
            if (!(Player.m_localPlayer != null))
            {
                return null;
            }
            return Player.m_localPlayer.transform.position;
        }
        ZNetPeer peer = ((ZNet.instance != null) ? ZNet.instance.GetPeer(sender) : null);
        // Null is returned when the peer, its character or the ZDO manager is missing.
        if (peer == null || peer.m_characterID.IsNone() || ZDOMan.instance == null)
        {
            return null;
        }
        ZDO character = ZDOMan.instance.GetZDO(peer.m_characterID);
        if (character == null)
        {
            return null;
        }
        return character.GetPosition();
    }

    /// <summary>
    /// A player's vault is the base slot count plus the VIP slots for their level.
    /// </summary>
    private static int VaultSize(PlayerData pl) => Plugin.VaultSlots.Value + VipRules.Slots(VipLevelList(), IsVip(pl), pl.vipLevel);

    /// <summary>
    /// Guild vaults grow with every level above 1. For example, a base of 20 with 5 per level gives
    /// 35 at level 4.
    /// </summary>
    private static int VaultSize(GuildData g) => Plugin.GuildVaultSlots.Value + Math.Max(0, g.level - 1) * Plugin.GuildVaultSlotsPerLevel.Value;

    private static void OnVault(long sender, PlayerData pl, string op, ZPackage pkg)
    {
        // The guild flag is the first field for every vault op.
        bool guild = pkg.ReadBool();
        switch (op)
        {
            case "vault_view":
                SendVault(sender, pl, guild);
                break;
            case "vault_put":
                VaultPut(sender, pl, guild, pkg.ReadString(), pkg.ReadString(), pkg.ReadInt());
                break;
            case "vault_take":
                VaultTake(sender, pl, guild, pkg.ReadInt(), pkg.ReadInt());
                break;
            case "vault_sort":
                VaultSort(sender, pl, guild);
                break;
        }
    }

    /// <summary>
    /// Creates a missing vault list on first use. Guild access goes through GuildBankFor, with
    /// deposit true except when taking; a null from it means no access, and the caller treats that
    /// as a refusal.
    /// </summary>
    private static List<VaultSlot> VaultOf(long sender, PlayerData pl, bool guild, bool take, out int size, out GuildData g)
    {
        g = null;
        size = 0;
        if (!guild)
        {
            if (pl.vault == null)
            {
                pl.vault = new List<VaultSlot>();
            }
            size = VaultSize(pl);
            return pl.vault;
        }
        g = GuildBankFor(sender, pl, deposit: !take);
        if (g == null)
        {
            return null;
        }
        if (g.vault == null)
        {
            g.vault = new List<VaultSlot>();
        }
        size = VaultSize(g);
        return g.vault;
    }

    private static void SendVault(long peer, PlayerData pl, bool guild)
    {
        List<VaultSlot> slots = VaultOf(peer, pl, guild, take: false, out var size, out var _);
        if (slots != null)
        {
            ZPackage pkg = Pkg("vault");
            pkg.Write(Json.Serialize(new VaultView
            {
                guild = guild,
                size = size,
                slots = slots
            }));
            Send(peer, pkg);
        }
    }

    /// <summary>
    /// Every online guild member gets the refreshed vault, so open guild vaults stay in step.
    /// </summary>
    private static void SendGuildVault(GuildData g)
    {
        foreach (GuildMember member in g.members)
        {
            if (Peers.TryGetValue(member.id, out var peer) && Online(peer))
            {
                ZPackage pkg = Pkg("vault");
                pkg.Write(Json.Serialize(new VaultView
                {
                    guild = true,
                    size = VaultSize(g),
                    slots = g.vault
                }));
                Send(peer, pkg);
            }
        }
    }

    /// <summary>
    /// Rebuilds an item with a different stack count by deserializing it, setting m_stack and
    /// serializing it again. Returns null when the data can't be read.
    /// </summary>
    private static string WithStack(string b64, int stack)
    {
        ItemDrop.ItemData item = ItemUtil.Deserialize(b64);
        if (item == null)
        {
            return null;
        }
        item.m_stack = stack;
        return ItemUtil.Serialize(item);
    }

    private static void GiveItemBack(long peer, string b64, int stack)
    {
        string restacked = WithStack(b64, stack);
        if (!string.IsNullOrEmpty(restacked))
        {
            ZPackage pkg = Pkg("give_item");
            pkg.Write(restacked);
            Send(peer, pkg);
        }
    }

    /// <summary>
    /// The client removed the items before sending them, so every refusal below sends them back.
    /// </summary>
    private static void VaultPut(long sender, PlayerData pl, bool guild, string b64, string prefab, int amount)
    {
        if (amount <= 0 || string.IsNullOrEmpty(b64))
        {
            return;
        }
        ItemDrop.ItemData item = ItemUtil.Deserialize(b64);
        if (item == null)
        {
            // Data that can't be read is sent back exactly as it arrived.
            ZPackage pkg = Pkg("give_item");
            pkg.Write(b64);
            Send(sender, pkg);
            return;
        }
        List<VaultSlot> slots = VaultOf(sender, pl, guild, take: false, out var size, out var g);
        if (slots == null)
        {
            GiveItemBack(sender, b64, amount);
            return;
        }
        // The prefab name from the item's drop prefab takes priority over the one the client sent.
        prefab = ((item.m_dropPrefab != null) ? item.m_dropPrefab.name : prefab);
        // Currency items accepted by the bank can't be stored in a vault.
        if (AllowedBankItems().Any((string x) => string.Equals(x, prefab, StringComparison.OrdinalIgnoreCase)))
        {
            GiveItemBack(sender, b64, amount);
            Msg(sender, "msg_vault_coin");
            return;
        }
        // With the setting on, non-teleportable items are refused, except in a personal vault
        // whose owner has the VIP VaultOre perk.
        if (Plugin.VaultBlockNonTeleport.Value && !item.m_shared.m_teleportable && (guild || VipOf(pl)?.VaultOre != true))
        {
            GiveItemBack(sender, b64, amount);
            Msg(sender, "msg_vault_no_teleport");
            return;
        }
        int maxStack = Math.Max(1, item.m_shared.m_maxStackSize);
        int quality = item.m_quality;
        // Each slot keeps a one-unit template of the item and tracks the count in stack.
        string unitItem = WithStack(b64, 1);
        int remaining = amount;
        // Partial stacks of the same prefab and quality below the vault size are filled first,
        // lowest slot first. For example, 30 items with a max stack of 50 and a slot holding 40
        // add 10 there, leaving 20 to place.
        if (maxStack > 1)
        {
            foreach (VaultSlot slot in from s in slots
                where s.slot < size && s.prefab == prefab && s.quality == quality && s.stack < maxStack
                orderby s.slot
                select s)
            {
                int moved = Math.Min(remaining, maxStack - slot.stack);
                slot.stack += moved;
                remaining -= moved;
                if (remaining <= 0)
                {
                    break;
                }
            }
        }
        while (remaining > 0)
        {
            int freeSlot = -1;
            // Looks for the lowest slot index below size that no entry uses yet.
            for (int i = 0; i < size && freeSlot < 0; i++)
            {
                if (!slots.Exists((VaultSlot x) => x.slot == i))
                {
                    freeSlot = i;
                }
            }
            if (freeSlot < 0)
            {
                break;
            }
            // Each new slot takes up to one full stack.
            int put = Math.Min(remaining, maxStack);
            slots.Add(new VaultSlot
            {
                slot = freeSlot,
                prefab = prefab,
                quality = quality,
                stack = put,
                maxStack = maxStack,
                item = unitItem
            });
            remaining -= put;
        }
        if (remaining > 0)
        {
            // Whatever didn't fit goes back to the player at its original quality, rebuilt from
            // the item that was sent.
            GiveItemBack(sender, b64, remaining);
            Msg(sender, "msg_vault_full");
        }
        int stored = amount - remaining;
        _dirty = true;
        if (stored > 0 && g != null)
        {
            // The guild log records only what was actually stored.
            GLog(g, pl.name, "glog_vault_put", stored.ToString(), item.m_shared.m_name);
        }
        AfterVault(sender, pl, guild, g);
    }

    private static void VaultTake(long sender, PlayerData pl, bool guild, int slot, int amount)
    {
        List<VaultSlot> slots = VaultOf(sender, pl, guild, take: true, out var _, out var g);
        VaultSlot entry = slots?.Find((VaultSlot x) => x.slot == slot);
        // When the request is invalid but the vault is reachable, the current view is resent so
        // the client can resync.
        if (entry == null || amount <= 0)
        {
            if (slots != null)
            {
                SendVault(sender, pl, guild);
            }
            return;
        }
        // The amount is capped by the slot. For example, asking for 99 from a stack of 12 takes
        // 12.
        int taken = Math.Min(amount, entry.stack);
        string item = WithStack(entry.item, taken);
        // If the item can't be rebuilt, nothing changes and no reply is sent.
        if (!string.IsNullOrEmpty(item))
        {
            entry.stack -= taken;
            if (entry.stack <= 0)
            {
                // An emptied slot is removed, which frees its index for later puts.
                slots.Remove(entry);
            }
            _dirty = true;
            ZPackage pkg = Pkg("give_item");
            pkg.Write(item);
            Send(sender, pkg);
            if (g != null)
            {
                GLog(g, pl.name, "glog_vault_take", taken.ToString(), ItemUtil.SharedName(entry.prefab));
            }
            AfterVault(sender, pl, guild, g);
        }
    }

    private static void VaultSort(long sender, PlayerData pl, bool guild)
    {
        List<VaultSlot> slots = VaultOf(sender, pl, guild, take: false, out var _, out var g);
        if (slots == null)
        {
            return;
        }
        List<VaultSlot> packed = new List<VaultSlot>();
        // Entries are ordered by prefab (ignoring case), then by quality from highest to lowest,
        // and merged into earlier partial stacks. For example, two slots of 30 wood with a max
        // stack of 50 become 50 and 10.
        foreach (VaultSlot entry in slots.OrderBy((VaultSlot x) => x.prefab, StringComparer.OrdinalIgnoreCase).ThenByDescending((VaultSlot x) => x.quality))
        {
            int remaining = entry.stack;
            if (entry.maxStack > 1)
            {
                foreach (VaultSlot target in packed.Where((VaultSlot m) => m.prefab == entry.prefab && m.quality == entry.quality && m.stack < m.maxStack))
                {
                    int moved = Math.Min(remaining, target.maxStack - target.stack);
                    target.stack += moved;
                    remaining -= moved;
                    if (remaining <= 0)
                    {
                        break;
                    }
                }
            }
            if (remaining > 0)
            {
                entry.stack = remaining;
                packed.Add(entry);
            }
        }
        // Slots are renumbered from 0 in sorted order, which closes any gaps.
        for (int i = 0; i < packed.Count; i++)
        {
            packed[i].slot = i;
        }
        // The same list instance is refilled, so the reference held by pl.vault or g.vault stays
        // valid.
        slots.Clear();
        slots.AddRange(packed);
        _dirty = true;
        AfterVault(sender, pl, guild, g);
    }

    /// <summary>
    /// Guild changes go to every online member, while a personal vault only refreshes the
    /// requester.
    /// </summary>
    private static void AfterVault(long sender, PlayerData pl, bool guild, GuildData g)
    {
        if (g != null)
        {
            SendGuildVault(g);
        }
        else
        {
            SendVault(sender, pl, guild);
        }
    }

    /// <summary>
    /// The wars list is created on first access if the saved data has none.
    /// </summary>
    private static List<GuildWar> Wars => _data.wars ?? (_data.wars = new List<GuildWar>());

    /// <summary>
    /// Finds an unfinished war that involves both guilds, in either role.
    /// </summary>
    private static GuildWar ActiveWar(string a, string b) => Wars.Find((GuildWar w) => !w.done && w.Involves(a) && w.Involves(b));

    private static ZPackage WarsPackage()
    {
        ZPackage pkg = Pkg("wars");
        pkg.Write(Now);
        // Shows all ongoing wars plus the 10 finished wars with the latest endsAt.
        List<GuildWar> shown = (from w in Wars
            where !w.done
            select w).Concat((from w in Wars
            where w.done
            orderby w.endsAt descending
            select w).Take(10)).ToList();
        foreach (GuildWar war in shown)
        {
            // Normalize runs first, then the side members and live state are recomputed on the
            // stored war objects. Finished wars get empty member lists.
            war.Normalize();
            war.attackerMembers = (war.done ? new List<long>() : SideMembers(war, 1));
            war.defenderMembers = (war.done ? new List<long>() : SideMembers(war, 2));
            war.live = IsLive(war);
        }
        pkg.Write(Json.Serialize(new WarFile { wars = shown }));
        // The config values follow the JSON in a fixed order that readers must match.
        pkg.Write(Plugin.WarCost.Value);
        pkg.Write(Plugin.WarMinutes.Value);
        pkg.Write(Plugin.WarForcePvp.Value);
        pkg.Write(Plugin.WarWinnerBonus.Value);
        pkg.Write(Plugin.WarKeepLoot.Value);
        pkg.Write(Plugin.WarRespawnInZone.Value);
        pkg.Write(Plugin.WarBannerSeconds.Value);
        pkg.Write(Plugin.WarMaxMercs.Value);
        pkg.Write(Plugin.WarMercPercent.Value);
        pkg.Write(Plugin.WarMaxAllies.Value);
        pkg.Write(Plugin.WarPrepMinutes.Value);
        pkg.Write(Plugin.WarPtsKill.Value);
        pkg.Write(Plugin.WarPtsLeader.Value);
        pkg.Write(Plugin.WarPtsBanner.Value);
        pkg.Write(Plugin.WarPtsPoint.Value);
        pkg.Write(Plugin.WarPtsSmaller.Value);
        pkg.Write(Plugin.WarPoints.Value);
        pkg.Write(Plugin.WarSameVictimMinutes.Value);
        pkg.Write(Plugin.WarMinKills.Value);
        pkg.Write(Plugin.WarTruceDays.Value);
        pkg.Write(Plugin.WarTitleDays.Value);
        pkg.Write(Plugin.WarTitle.Value ?? "");
        pkg.Write(Plugin.WarZoneRadius.Value);
        pkg.Write(Plugin.WarBannerDownMinutes.Value);
        return pkg;
    }

    internal static string DurationText(int minutes)
    {
        // For example, 45 gives "45 min", 90 gives "1 h 30 min" and 120 gives "2 h".
        if (minutes < 60)
        {
            return minutes + " min";
        }
        if (minutes % 60 != 0)
        {
            return $"{minutes / 60} h {minutes % 60} min";
        }
        return (minutes / 60) + " h";
    }

    private static void BroadcastWars()
    {
        if (ZRoutedRpc.instance != null)
        {
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, "VNPC_S2C", WarsPackage());
        }
        // _dirty is set even when no RPC instance exists to send with.
        _dirty = true;
    }
}
