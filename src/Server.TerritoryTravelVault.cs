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
        TerritoryData territoryData = Editable(sender, pl, admin, id);
        if (territoryData == null)
        {
            return;
        }
        if (territoryData.placed && !admin)
        {
            Msg(sender, "msg_terr_already_placed");
            return;
        }
        if (float.IsNaN(x) || float.IsNaN(y) || float.IsNaN(z) || float.IsInfinity(x) || float.IsInfinity(y) || float.IsInfinity(z))
        {
            return;
        }
        Vector3? vector = (admin ? null : PeerPosition(sender));
        if (vector.HasValue && (new Vector2(vector.Value.x - x, vector.Value.z - z)).sqrMagnitude > 30f * 30f)
        {
            return;
        }
        if (!admin && TerritoryRules.Overlaps(Territories, x, z, territoryData.radius, territoryData.id))
        {
            Msg(sender, "msg_terr_overlap");
            return;
        }
        if (!admin && InWarZone(x, z, territoryData.radius))
        {
            Msg(sender, "msg_terr_war_zone");
            return;
        }
        string text = (admin ? null : TerritoryPoi.MessageKey(TerritoryPoi.Blocker(x, z, territoryData.radius)));
        if (text != null)
        {
            Msg(sender, text);
            return;
        }
        territoryData.placed = true;
        territoryData.x = x;
        territoryData.y = y;
        territoryData.z = z;
        Msg(sender, "msg_terr_placed", territoryData.name);
        BroadcastTerritories();
    }

    private static void TerritoryEdit(long sender, PlayerData pl, bool admin, string id, string name, int guildPerms, int publicPerms)
    {
        TerritoryData territoryData = Editable(sender, pl, admin, id);
        if (territoryData != null)
        {
            name = GuildRules.Clean(name, 32);
            if (name.Length > 0)
            {
                territoryData.name = name;
            }
            int everything = TerritoryRules.Everything;
            territoryData.guildPerms = guildPerms & everything;
            territoryData.publicPerms = publicPerms & everything;
            Msg(sender, "msg_terr_saved");
            BroadcastTerritories();
        }
    }

    private static void TerritoryPlayer(long sender, PlayerData pl, bool admin, string id, string playerName, int perms)
    {
        TerritoryData territoryData = Editable(sender, pl, admin, id);
        if (territoryData != null)
        {
            PlayerData playerData = FindPlayer(playerName);
            if (playerData == null)
            {
                Msg(sender, "msg_g_no_player", playerName);
            }
            else
            {
                TerritoryAccess territoryAccess = territoryData.players.Find((TerritoryAccess x) => x.id == playerData.id);
                if (territoryAccess == null)
                {
                    if (territoryData.players.Count >= 50)
                    {
                        return;
                    }
                    territoryAccess = new TerritoryAccess
                    {
                        id = playerData.id,
                        name = playerData.name
                    };
                    territoryData.players.Add(territoryAccess);
                }
                territoryAccess.perms = perms & TerritoryRules.Everything;
                BroadcastTerritories();
            }
        }
    }

    private static void TerritoryPlayerDel(long sender, PlayerData pl, bool admin, string id, long playerId)
    {
        TerritoryData territoryData = Editable(sender, pl, admin, id);
        if (territoryData != null && territoryData.players.RemoveAll((TerritoryAccess x) => x.id == playerId) != 0)
        {
            BroadcastTerritories();
        }
    }

    private static void TerritoryPay(long sender, PlayerData pl, string id, long fromBag)
    {
        TerritoryData territoryData = TerritoryById(id);
        TerritorySize territorySize = ((territoryData != null) ? SizeByName(territoryData.size) : null);
        long num = ((territoryData != null) ? UpkeepOf(territoryData) : 0);
        if (territoryData == null || territoryData.free || territoryData.adminZone || territorySize == null || num <= 0 || territoryData.ownerId != pl.id)
        {
            RefundBag(sender, fromBag);
        }
        else if (Bank.Get(pl.bank, CurrencyPrefab) < num - fromBag)
        {
            RefundBag(sender, fromBag);
            Msg(sender, "msg_no_funds");
        }
        else
        {
            Charge(pl, num, fromBag);
            territoryData.paidUntil = Math.Max(Now, territoryData.paidUntil) + 604800;
            territoryData.notified = false;
            Msg(sender, "msg_terr_paid", territoryData.name);
            SendState(pl);
            BroadcastTerritories();
        }
    }

    private static void TerritoryAbandon(long sender, PlayerData pl, bool admin, string id)
    {
        TerritoryData territoryData = Editable(sender, pl, admin, id);
        if (territoryData != null)
        {
            Territories.Remove(territoryData);
            Msg(sender, "msg_terr_removed", territoryData.name);
            if (territoryData.ownerId != 0 && territoryData.ownerId != pl.id)
            {
                MsgPlayer(territoryData.ownerId, "msg_terr_removed", territoryData.name);
            }
            BroadcastTerritories();
        }
    }

    private static void TerritoryAdminCreate(long sender, string ownerName, string sizeName, float radius, float x, float z, float y)
    {
        TerritoryData territoryData = new TerritoryData
        {
            id = "t_" + Guid.NewGuid().ToString("N").Substring(0, 10),
            createdAt = Now,
            placed = true,
            x = x,
            y = y,
            z = z,
            free = true
        };
        if (string.IsNullOrEmpty((ownerName ?? "").Trim()))
        {
            territoryData.adminZone = true;
            territoryData.radius = Mathf.Clamp(radius, 5f, 500f);
            territoryData.name = Translations.Get("terr_admin_zone");
            territoryData.publicPerms = 22640;
            territoryData.noPvp = true;
        }
        else
        {
            PlayerData playerData = FindPlayer(ownerName);
            TerritorySize territorySize = SizeByName(sizeName);
            if (playerData == null)
            {
                Msg(sender, "msg_g_no_player", ownerName);
                return;
            }
            territoryData.ownerId = playerData.id;
            territoryData.ownerName = playerData.name;
            territoryData.size = territorySize?.Name ?? "";
            territoryData.radius = ((territorySize != null) ? territorySize.Radius : Mathf.Clamp(radius, 5f, 500f));
            territoryData.name = Translations.F("terr_default_name", playerData.name);
            MsgPlayer(playerData.id, "msg_terr_given", territoryData.name);
        }
        Territories.Add(territoryData);
        Msg(sender, "msg_terr_placed", territoryData.name);
        BroadcastTerritories();
    }

    private static void TerritoryAdminSet(long sender, string id, string name, string ownerName, float radius, float x, float y, float z)
    {
        TerritoryData territoryData = TerritoryById(id);
        if (territoryData != null)
        {
            name = GuildRules.Clean(name ?? "", 32);
            if (name.Length > 0)
            {
                territoryData.name = name;
            }
            if (radius > 0f && !float.IsNaN(radius))
            {
                territoryData.radius = Mathf.Clamp(radius, 5f, 500f);
                territoryData.baseRadius = territoryData.radius / TerritoryRules.RadiusAt(1f, Levels, territoryData.level);
            }
            if (!float.IsNaN(x) && !float.IsNaN(z))
            {
                territoryData.x = x;
                territoryData.y = y;
                territoryData.z = z;
                territoryData.placed = true;
            }
            ownerName = (ownerName ?? "").Trim();
            if (!territoryData.adminZone && ownerName.Length > 0 && !string.Equals(ownerName, territoryData.ownerName, StringComparison.OrdinalIgnoreCase))
            {
                PlayerData playerData = FindPlayer(ownerName);
                if (playerData == null)
                {
                    Msg(sender, "msg_g_no_player", ownerName);
                    return;
                }
                territoryData.ownerId = playerData.id;
                territoryData.ownerName = playerData.name;
                territoryData.players.RemoveAll((TerritoryAccess a) => a.id == playerData.id);
                MsgPlayer(playerData.id, "msg_terr_given", territoryData.name);
            }
            Msg(sender, "msg_terr_saved");
            BroadcastTerritories();
        }
    }

    private static void TerritorySeeds(long sender, string id, string csv)
    {
        TerritoryData territoryData = TerritoryById(id);
        if (territoryData != null)
        {
            territoryData.seeds = (from s in (csv ?? "").Split(',').Select(s => s.Trim())
                where s.Length > 0
                select s).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            Msg(sender, "msg_terr_saved");
            BroadcastTerritories();
        }
    }

    private static void TerritoryPvp(string id, bool noPvp)
    {
        TerritoryData territoryData = TerritoryById(id);
        if (territoryData != null)
        {
            territoryData.noPvp = noPvp;
            BroadcastTerritories();
        }
    }

    private static void TerritoryMail(long ownerId, string text)
    {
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
        if (_data != null && !(UnityEngine.Time.time - _lastTerritoryTick < BudgetPerSecond))
        {
            _lastTerritoryTick = UnityEngine.Time.time;
            bool flag = false;
            long num = (long)Plugin.TerritoryGraceDays.Value * 86400L;
            foreach (TerritoryData item in Territories.ToList())
            {
                if (!item.free && !item.adminZone && Now >= item.paidUntil)
                {
                    long num2 = UpkeepOf(item);
                    Players.TryGetValue(item.ownerId, out PlayerData owner);
                    if (num2 <= 0 || (owner != null && Bank.Get(owner.bank, CurrencyPrefab) >= num2))
                    {
                        if (owner != null && num2 > 0)
                        {
                            Bank.Add(owner.bank, CurrencyPrefab, -num2);
                        }
                        item.paidUntil += 604800;
                        item.notified = false;
                        if (owner != null && num2 > 0)
                        {
                            MsgPlayer(owner.id, "msg_terr_auto_paid", item.name, num2.ToString());
                        }
                        if (owner != null)
                        {
                            SendState(owner);
                        }
                        flag = true;
                    }
                    else if (Now >= item.paidUntil + num)
                    {
                        Territories.Remove(item);
                        TerritoryMail(item.ownerId, Translations.F("terr_mail_lost", item.name));
                        MsgPlayer(item.ownerId, "msg_terr_lost", item.name);
                        flag = true;
                    }
                    else if (!item.notified)
                    {
                        item.notified = true;
                        TerritoryMail(item.ownerId, Translations.F("terr_mail_overdue", item.name, num2.ToString(), Plugin.TerritoryGraceDays.Value.ToString()));
                        MsgPlayer(item.ownerId, "msg_terr_overdue", item.name);
                        flag = true;
                    }
                }
            }
            if (flag)
            {
                BroadcastTerritories();
            }
        }
    }

    private static void OnTravel(long sender, PlayerData pl, string op, ZPackage pkg)
    {
        if (op != "travel_go")
        {
            return;
        }
        string uid = pkg.ReadString();
        int num = pkg.ReadInt();
        long value = Math.Max(0L, pkg.ReadLong());
        NpcInfo npcInfo = _data.npcs.Find((NpcInfo n) => n.uid == uid);
        List<TravelDest> list = ((npcInfo != null && npcInfo.function == 1024) ? TravelRules.Parse(npcInfo.travel) : null);
        if (list == null || num < 0 || num >= list.Count || !TravelTarget(list[num], out var pos, out var rot))
        {
            RefundBag(sender, value);
            Msg(sender, "msg_travel_bad");
            return;
        }
        Vector3? vector = PeerPosition(sender);
        if (vector.HasValue && (vector.Value - new Vector3(npcInfo.x, npcInfo.y, npcInfo.z)).sqrMagnitude > 1600f)
        {
            RefundBag(sender, value);
            Msg(sender, "msg_travel_far");
            return;
        }
        TravelDest travelDest = list[num];
        long num2 = VipRules.Off(Math.Max(0L, travelDest.price), VipOf(pl)?.Travel ?? 0);
        if (Bank.Get(pl.bank, CurrencyPrefab) < num2 - value)
        {
            RefundBag(sender, value);
            Msg(sender, "msg_no_funds");
            return;
        }
        Charge(pl, num2, value);
        _dirty = true;
        SendState(pl);
        ZPackage zPackage = Pkg("travel_ok");
        zPackage.Write(pos.x);
        zPackage.Write(pos.y);
        zPackage.Write(pos.z);
        zPackage.Write(rot);
        zPackage.Write(TravelName(travelDest));
        Send(sender, zPackage);
    }

    private static bool TravelTarget(TravelDest d, out Vector3 pos, out float rot)
    {
        pos = Vector3.zero;
        rot = 0f;
        if (!d.IsNpc)
        {
            pos = new Vector3(d.x, d.y, d.z);
            rot = d.rot;
            return pos != Vector3.zero;
        }
        NpcInfo npcInfo = _data.npcs.Find((NpcInfo n) => n.uid == d.npc);
        if (npcInfo == null)
        {
            return false;
        }
        Vector3 vector = Quaternion.Euler(0f, npcInfo.rot, 0f) * Vector3.forward;
        pos = new Vector3(npcInfo.x, npcInfo.y, npcInfo.z) + vector * 2.5f;
        rot = npcInfo.rot + 180f;
        return true;
    }

    private static string TravelName(TravelDest d)
    {
        if (!d.IsNpc)
        {
            return d.name ?? "";
        }
        return _data.npcs.Find((NpcInfo n) => n.uid == d.npc)?.name ?? (d.name ?? "");
    }

    private static bool KillPlausible(long sender, long killerId)
    {
        if (killerId == 0L)
        {
            return false;
        }
        if (PidMatches(sender, killerId))
        {
            return true;
        }
        if (!Peers.TryGetValue(killerId, out var value))
        {
            return false;
        }
        Vector3? vector = PeerPosition(sender);
        Vector3? vector2 = PeerPosition(value);
        if (vector.HasValue && vector2.HasValue)
        {
            return (vector.Value - vector2.Value).sqrMagnitude < 150f * 150f;
        }
        return false;
    }

    private static Vector3? PeerPosition(long sender)
    {
        if (sender == ZDOMan.GetSessionID())
        {
            if (!(Player.m_localPlayer != null))
            {
                return null;
            }
            return Player.m_localPlayer.transform.position;
        }
        ZNetPeer zNetPeer = ((ZNet.instance != null) ? ZNet.instance.GetPeer(sender) : null);
        if (zNetPeer == null || zNetPeer.m_characterID.IsNone() || ZDOMan.instance == null)
        {
            return null;
        }
        ZDO zDO = ZDOMan.instance.GetZDO(zNetPeer.m_characterID);
        if (zDO == null)
        {
            return null;
        }
        return zDO.GetPosition();
    }

    private static int VaultSize(PlayerData pl) => Plugin.VaultSlots.Value + VipRules.Slots(VipLevelList(), IsVip(pl), pl.vipLevel);

    private static int VaultSize(GuildData g) => Plugin.GuildVaultSlots.Value + Math.Max(0, g.level - 1) * Plugin.GuildVaultSlotsPerLevel.Value;

    private static void OnVault(long sender, PlayerData pl, string op, ZPackage pkg)
    {
        bool flag = pkg.ReadBool();
        switch (op)
        {
            case "vault_view":
                SendVault(sender, pl, flag);
                break;
            case "vault_put":
                VaultPut(sender, pl, flag, pkg.ReadString(), pkg.ReadString(), pkg.ReadInt());
                break;
            case "vault_take":
                VaultTake(sender, pl, flag, pkg.ReadInt(), pkg.ReadInt());
                break;
            case "vault_sort":
                VaultSort(sender, pl, flag);
                break;
        }
    }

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
        List<VaultSlot> list = VaultOf(peer, pl, guild, take: false, out var size, out var _);
        if (list != null)
        {
            ZPackage zPackage = Pkg("vault");
            zPackage.Write(Json.Serialize(new VaultView
            {
                guild = guild,
                size = size,
                slots = list
            }));
            Send(peer, zPackage);
        }
    }

    private static void SendGuildVault(GuildData g)
    {
        foreach (GuildMember member in g.members)
        {
            if (Peers.TryGetValue(member.id, out var sender) && Online(sender))
            {
                ZPackage zPackage = Pkg("vault");
                zPackage.Write(Json.Serialize(new VaultView
                {
                    guild = true,
                    size = VaultSize(g),
                    slots = g.vault
                }));
                Send(sender, zPackage);
            }
        }
    }

    private static string WithStack(string b64, int stack)
    {
        ItemDrop.ItemData itemData = ItemUtil.Deserialize(b64);
        if (itemData == null)
        {
            return null;
        }
        itemData.m_stack = stack;
        return ItemUtil.Serialize(itemData);
    }

    private static void GiveItemBack(long peer, string b64, int stack)
    {
        string text = WithStack(b64, stack);
        if (!string.IsNullOrEmpty(text))
        {
            ZPackage zPackage = Pkg("give_item");
            zPackage.Write(text);
            Send(peer, zPackage);
        }
    }

    private static void VaultPut(long sender, PlayerData pl, bool guild, string b64, string prefab, int amount)
    {
        if (amount <= 0 || string.IsNullOrEmpty(b64))
        {
            return;
        }
        ItemDrop.ItemData itemData = ItemUtil.Deserialize(b64);
        if (itemData == null)
        {
            ZPackage zPackage = Pkg("give_item");
            zPackage.Write(b64);
            Send(sender, zPackage);
            return;
        }
        List<VaultSlot> list = VaultOf(sender, pl, guild, take: false, out var size, out var g);
        if (list == null)
        {
            GiveItemBack(sender, b64, amount);
            return;
        }
        prefab = ((itemData.m_dropPrefab != null) ? itemData.m_dropPrefab.name : prefab);
        if (AllowedBankItems().Any((string x) => string.Equals(x, prefab, StringComparison.OrdinalIgnoreCase)))
        {
            GiveItemBack(sender, b64, amount);
            Msg(sender, "msg_vault_coin");
            return;
        }
        if (Plugin.VaultBlockNonTeleport.Value && !itemData.m_shared.m_teleportable && (guild || VipOf(pl)?.VaultOre != true))
        {
            GiveItemBack(sender, b64, amount);
            Msg(sender, "msg_vault_no_teleport");
            return;
        }
        int num = Math.Max(1, itemData.m_shared.m_maxStackSize);
        int quality = itemData.m_quality;
        string text = WithStack(b64, 1);
        int num2 = amount;
        if (num > 1)
        {
            foreach (VaultSlot item in from s in list
                where s.slot < size && s.prefab == prefab && s.quality == quality && s.stack < num
                orderby s.slot
                select s)
            {
                int num3 = Math.Min(num2, num - item.stack);
                item.stack += num3;
                num2 -= num3;
                if (num2 <= 0)
                {
                    break;
                }
            }
        }
        while (num2 > 0)
        {
            int num4 = -1;
            for (int i = 0; i < size && num4 < 0; i++)
            {
                if (!list.Exists((VaultSlot x) => x.slot == i))
                {
                    num4 = i;
                }
            }
            if (num4 < 0)
            {
                break;
            }
            int num5 = Math.Min(num2, num);
            list.Add(new VaultSlot
            {
                slot = num4,
                prefab = prefab,
                quality = quality,
                stack = num5,
                maxStack = num,
                item = text
            });
            num2 -= num5;
        }
        if (num2 > 0)
        {
            GiveItemBack(sender, b64, num2);
            Msg(sender, "msg_vault_full");
        }
        int num6 = amount - num2;
        _dirty = true;
        if (num6 > 0 && g != null)
        {
            GLog(g, pl.name, "glog_vault_put", num6.ToString(), itemData.m_shared.m_name);
        }
        AfterVault(sender, pl, guild, g);
    }

    private static void VaultTake(long sender, PlayerData pl, bool guild, int slot, int amount)
    {
        List<VaultSlot> obj = VaultOf(sender, pl, guild, take: true, out var _, out var g);
        VaultSlot vaultSlot = obj?.Find((VaultSlot x) => x.slot == slot);
        if (vaultSlot == null || amount <= 0)
        {
            if (obj != null)
            {
                SendVault(sender, pl, guild);
            }
            return;
        }
        int num = Math.Min(amount, vaultSlot.stack);
        string text = WithStack(vaultSlot.item, num);
        if (!string.IsNullOrEmpty(text))
        {
            vaultSlot.stack -= num;
            if (vaultSlot.stack <= 0)
            {
                obj.Remove(vaultSlot);
            }
            _dirty = true;
            ZPackage zPackage = Pkg("give_item");
            zPackage.Write(text);
            Send(sender, zPackage);
            if (g != null)
            {
                GLog(g, pl.name, "glog_vault_take", num.ToString(), ItemUtil.SharedName(vaultSlot.prefab));
            }
            AfterVault(sender, pl, guild, g);
        }
    }

    private static void VaultSort(long sender, PlayerData pl, bool guild)
    {
        List<VaultSlot> list = VaultOf(sender, pl, guild, take: false, out var _, out var g);
        if (list == null)
        {
            return;
        }
        List<VaultSlot> list2 = new List<VaultSlot>();
        foreach (VaultSlot item in list.OrderBy((VaultSlot x) => x.prefab, StringComparer.OrdinalIgnoreCase).ThenByDescending((VaultSlot x) => x.quality))
        {
            int num = item.stack;
            if (item.maxStack > 1)
            {
                foreach (VaultSlot item2 in list2.Where((VaultSlot m) => m.prefab == item.prefab && m.quality == item.quality && m.stack < m.maxStack))
                {
                    int num2 = Math.Min(num, item2.maxStack - item2.stack);
                    item2.stack += num2;
                    num -= num2;
                    if (num <= 0)
                    {
                        break;
                    }
                }
            }
            if (num > 0)
            {
                item.stack = num;
                list2.Add(item);
            }
        }
        for (int i = 0; i < list2.Count; i++)
        {
            list2[i].slot = i;
        }
        list.Clear();
        list.AddRange(list2);
        _dirty = true;
        AfterVault(sender, pl, guild, g);
    }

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

    private static List<GuildWar> Wars => _data.wars ?? (_data.wars = new List<GuildWar>());

    private static GuildWar ActiveWar(string a, string b) => Wars.Find((GuildWar w) => !w.done && w.Involves(a) && w.Involves(b));

    private static ZPackage WarsPackage()
    {
        ZPackage zPackage = Pkg("wars");
        zPackage.Write(Now);
        List<GuildWar> list = (from w in Wars
            where !w.done
            select w).Concat((from w in Wars
            where w.done
            orderby w.endsAt descending
            select w).Take(10)).ToList();
        foreach (GuildWar item in list)
        {
            item.Normalize();
            item.attackerMembers = (item.done ? new List<long>() : SideMembers(item, 1));
            item.defenderMembers = (item.done ? new List<long>() : SideMembers(item, 2));
            item.live = IsLive(item);
        }
        zPackage.Write(Json.Serialize(new WarFile { wars = list }));
        zPackage.Write(Plugin.WarCost.Value);
        zPackage.Write(Plugin.WarMinutes.Value);
        zPackage.Write(Plugin.WarForcePvp.Value);
        zPackage.Write(Plugin.WarWinnerBonus.Value);
        zPackage.Write(Plugin.WarKeepLoot.Value);
        zPackage.Write(Plugin.WarRespawnInZone.Value);
        zPackage.Write(Plugin.WarBannerSeconds.Value);
        zPackage.Write(Plugin.WarMaxMercs.Value);
        zPackage.Write(Plugin.WarMercPercent.Value);
        zPackage.Write(Plugin.WarMaxAllies.Value);
        zPackage.Write(Plugin.WarPrepMinutes.Value);
        zPackage.Write(Plugin.WarPtsKill.Value);
        zPackage.Write(Plugin.WarPtsLeader.Value);
        zPackage.Write(Plugin.WarPtsBanner.Value);
        zPackage.Write(Plugin.WarPtsPoint.Value);
        zPackage.Write(Plugin.WarPtsSmaller.Value);
        zPackage.Write(Plugin.WarPoints.Value);
        zPackage.Write(Plugin.WarSameVictimMinutes.Value);
        zPackage.Write(Plugin.WarMinKills.Value);
        zPackage.Write(Plugin.WarTruceDays.Value);
        zPackage.Write(Plugin.WarTitleDays.Value);
        zPackage.Write(Plugin.WarTitle.Value ?? "");
        zPackage.Write(Plugin.WarZoneRadius.Value);
        zPackage.Write(Plugin.WarBannerDownMinutes.Value);
        return zPackage;
    }

    internal static string DurationText(int minutes)
    {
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
        _dirty = true;
    }
}
