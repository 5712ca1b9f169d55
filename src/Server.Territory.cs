/*
 * Manages protected territories stored in _data.territories. Sizes and levels are parsed from
 * config strings each time they are used. Other systems call in for raid spawn filtering,
 * indestructibility and free fuel, and these checks ignore overdue plots. OnTerritory dispatches
 * client operations, and the ones after the isAdmin check are admin-only. Changes reach every
 * client through BroadcastTerritories, which also sets _dirty. TerritoriesPackage recomputes
 * guildIds and overdue before serializing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ValheimNPCs
{
    // Terrenos protegidos: tamanho, nivel, amigos, zonas admin e
    // aluguel com prazo de carencia.
    internal static partial class Server
    {
        /// <summary>
        /// Creates the list on _data the first time it is read, so callers never see null.
        /// </summary>
        private static List<TerritoryData> Territories => _data.territories ?? (_data.territories = new List<TerritoryData>());

        private static TerritorySize SizeByName(string name)
        {
            // The size config is parsed on every call. The result is null when no size name
            // matches, ignoring case.
            return TerritoryRules.ParseSizes(Plugin.TerritorySizes.Value).Find(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Free plots and admin zones are never overdue; others become overdue once Now passes
        /// paidUntil.
        /// </summary>
        private static bool Overdue(TerritoryData t) { return !t.free && !t.adminZone && Now > t.paidUntil; }

        // Completa listas nulas, nivel minimo e raio base a partir do raio.
        private static void NormalizeTerritories()
        {
            // Fills in defaults so later code can iterate the lists and scale from baseRadius
            // without checks. An unset baseRadius is taken from the current radius.
            foreach (var t in Territories)
            {
                if (t.players == null) t.players = new List<TerritoryAccess>();
                if (t.seeds == null) t.seeds = new List<string>();
                if (t.guildIds == null) t.guildIds = new List<long>();
                if (t.level < 1) t.level = 1;
                if (t.baseRadius <= 0) t.baseRadius = t.radius;
            }
        }

        // Pontos de aparicao de raide: remove onde houver terreno com
        // proteccao >= RaidProtectLevel ativo.
        internal static void FilterRaidPoints(List<Vector3> points)
        {
            int level = Plugin.RaidProtectLevel.Value;
            // Does nothing when no data is loaded or RaidProtectLevel is 0 or less.
            if (_data == null || level <= 0) return;
            // Only placed, non-admin, paid-up plots at or above the level protect.
            var safe = Territories.Where(t => t.placed && !t.adminZone && !Overdue(t) && t.level >= level).ToList();
            if (safe.Count == 0) return;
            // Removes from the caller's list, in place, every point inside a protecting plot.
            points.RemoveAll(p => safe.Any(t => TerritoryRules.Inside(t, p)));
        }

        // Terreno indestrutível em vigor nesta posição?
        internal static bool IndestructibleAt(Vector3 pos)
        {
            if (_data == null || !Plugin.TerritoryIndestructible.Value) return false;
            foreach (var t in Territories)
                if (t.placed && !t.breakable && TerritoryRules.Inside(t, pos) && !Overdue(t)) return true;
            return false;
        }

        // Combustivel gratuito nesta posição?
        internal static bool FreeFuelAt(Vector3 pos)
        {
            if (_data == null) return false;
            foreach (var t in Territories)
                if (t.placed && t.freeFuel && TerritoryRules.Inside(t, pos) && !Overdue(t)) return true;
            return false;
        }

        /// <summary>
        /// Parsed again from config on every access.
        /// </summary>
        private static List<TerritoryLevel> Levels => TerritoryRules.ParseLevels(Plugin.TerritoryLevels.Value);

        // Aluguel por terreno, so ele: tamanho x nivel, com desconto de VIP.
        private static long UpkeepOf(TerritoryData t)
        {
            var size = SizeByName(t.size);
            // An unknown size name means no upkeep.
            if (size == null) return 0;
            PlayerData owner; Players.TryGetValue(t.ownerId, out owner);
            // The level-scaled upkeep for the size, reduced by the owner's VIP upkeep discount, or
            // 0 when there is none.
            return VipRules.Off(TerritoryRules.UpkeepAt(size.Upkeep, Levels, t.level), VipOf(owner)?.Upkeep ?? 0);
        }

        // Sobe um terreno do dono a proxima fase: cobra o custo da fase e
        // amplia o raio conforme os niveis. O raio respeita a sobreposicao.
        private static void TerritoryUpgrade(long sender, PlayerData pl, string id, long fromBag)
        {
            var t = TerritoryById(id);
            // next is null when the plot is missing, is an admin zone, belongs to someone else, or
            // has no higher level.
            var next = t == null || t.adminZone || t.ownerId != pl.id ? null : TerritoryRules.Next(Levels, t.level);
            if (next == null) { RefundBag(sender, fromBag); return; }
            if (t.baseRadius <= 0) t.baseRadius = t.radius;
            // The target radius is derived from baseRadius for the next level, not from the
            // current radius.
            float radius = TerritoryRules.RadiusAt(t.baseRadius, Levels, next.Level);
            // Only placed plots are checked. The upgrade is refused when the larger circle
            // overlaps another territory, or when it reaches a blocker that the current radius
            // does not touch. A blocker already inside the current radius does not stop the
            // upgrade.
            if (t.placed && (TerritoryRules.Overlaps(Territories, t.x, t.z, radius, t.id)
                || TerritoryPoi.Blocker(t.x, t.z, radius).Kind != TerritoryPoi.Kind.None && TerritoryPoi.Blocker(t.x, t.z, t.radius).Kind == TerritoryPoi.Kind.None))
            {
                RefundBag(sender, fromBag);
                Msg(sender, "msg_terr_no_room_up"); return;
            }
            // fromBag counts toward the funds.
            if (Bank.Get(pl.bank, CurrencyPrefab) < next.Price - fromBag)
            {
                RefundBag(sender, fromBag);
                Msg(sender, "msg_no_funds"); return;
            }
            Charge(pl, next.Price, fromBag);
            // Level and radius change only after the charge succeeds.
            t.level = next.Level;
            t.radius = radius;
            Msg(sender, "msg_terr_upgraded", t.name, next.Level.ToString());
            SendState(pl);
            BroadcastTerritories();
        }

        private static ZPackage TerritoriesPackage()
        {
            // Atualiza o status de carencia de todos antes de mandar.
            foreach (var t in Territories)
            {
                // guildIds lists the owner's other guild members. Admin zones and guildless owners
                // get an empty list.
                var guild = t.adminZone ? null : GuildOf(t.ownerId);
                t.guildIds = guild == null ? new List<long>() : guild.members.Select(m => m.id).Where(id => id != t.ownerId).ToList();
                t.overdue = Overdue(t);
            }
            var pkg = Pkg("territories");
            pkg.Write(Json.Serialize(new TerritoryFile { territories = Territories }, false));
            // Config values follow the JSON in a fixed order that the reader must match.
            pkg.Write(Plugin.AdminIgnoresTerritory.Value);
            pkg.Write(Plugin.TerritorySeeds.Value ?? "");
            pkg.Write(Plugin.TerritorySizes.Value ?? "");
            pkg.Write(Plugin.MaxTerritories.Value);
            pkg.Write(Plugin.MaxTerritoriesVip.Value);
            pkg.Write(Plugin.TerritoryGraceDays.Value);
            pkg.Write(Plugin.TerritoryLevels.Value ?? "");
            pkg.Write(Plugin.RaidProtectLevel.Value);
            pkg.Write(Plugin.TerritoryIndestructible.Value);
            return pkg;
        }

        private static void BroadcastTerritories()
        {
            // Without RPC or data nothing is sent, and _dirty is not set either.
            if (ZRoutedRpc.instance == null || _data == null) return;
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, "VNPC_S2C", TerritoriesPackage());
            _dirty = true;
        }

        private static void OnTerritory(long sender, PlayerData pl, string op, ZPackage pkg)
        {
            var isAdmin = IsAdmin(sender);
            if (op == "terr_view") { Send(sender, TerritoriesPackage()); return; }

            if (op == "terr_buy") { TerritoryBuy(sender, pl, pkg.ReadString(), Math.Max(0L, pkg.ReadLong())); return; }

            if (op == "terr_place")
            {
                // Position is read as x, y, z.
                string id = pkg.ReadString(); float x = pkg.ReadSingle(), y = pkg.ReadSingle(), z = pkg.ReadSingle();
                TerritoryPlace(sender, pl, isAdmin, id, x, y, z); return;
            }

            if (op == "terr_edit")
            {
                string id = pkg.ReadString(); string name = pkg.ReadString(); int guildPerms = pkg.ReadInt(); int publicPerms = pkg.ReadInt();
                TerritoryEdit(sender, pl, isAdmin, id, name, guildPerms, publicPerms); return;
            }

            if (op == "terr_player")
            {
                string id = pkg.ReadString(); string who = pkg.ReadString(); int perms = pkg.ReadInt();
                TerritoryPlayer(sender, pl, isAdmin, id, who, perms); return;
            }

            if (op == "terr_player_del")
            {
                string id = pkg.ReadString(); long playerId = pkg.ReadLong();
                TerritoryPlayerDel(sender, pl, isAdmin, id, playerId); return;
            }

            if (op == "terr_pay") { TerritoryPay(sender, pl, pkg.ReadString(), Math.Max(0L, pkg.ReadLong())); return; }

            if (op == "terr_upgrade") { TerritoryUpgrade(sender, pl, pkg.ReadString(), Math.Max(0L, pkg.ReadLong())); return; }

            if (op == "terr_abandon") { TerritoryAbandon(sender, pl, isAdmin, pkg.ReadString()); return; }

            // Every operation below this point is admin-only.
            if (!isAdmin) return;
            if (op == "terr_admin_create")
            {
                string ownerName = pkg.ReadString(); string sizeName = pkg.ReadString();
                // This message carries radius, x, z, y in that order.
                float radius = pkg.ReadSingle(), x = pkg.ReadSingle(), z = pkg.ReadSingle(), y = pkg.ReadSingle();
                TerritoryAdminCreate(sender, ownerName, sizeName, radius, x, z, y); return;
            }
            if (op == "terr_admin_seeds") { TerritorySeeds(sender, pkg.ReadString(), pkg.ReadString()); return; }
            if (op == "terr_admin_pvp") { TerritoryPvp(pkg.ReadString(), pkg.ReadBool()); return; }

            if (op == "terr_admin_set")
            {
                string id = pkg.ReadString(); string name = pkg.ReadString(); string ownerName = pkg.ReadString();
                // Here the order is radius, x, y, z.
                float radius = pkg.ReadSingle(), x = pkg.ReadSingle(), y = pkg.ReadSingle(), z = pkg.ReadSingle();
                TerritoryAdminSet(sender, id, name, ownerName, radius, x, y, z); return;
            }

            if (op == "terr_admin_dome")
            {
                string id = pkg.ReadString(); bool noDome = pkg.ReadBool();
                // An unknown id is ignored silently.
                var t = isAdmin ? TerritoryById(id) : null; if (t == null) return;
                t.noDome = noDome; BroadcastTerritories();
                return;
            }

            if (op == "terr_admin_breakable")
            {
                string id = pkg.ReadString(); bool breakable = pkg.ReadBool();
                var t = isAdmin ? TerritoryById(id) : null; if (t == null) return;
                t.breakable = breakable; BroadcastTerritories();
                return;
            }

            if (op == "terr_admin_fuel")
            {
                string id = pkg.ReadString(); bool freeFuel = pkg.ReadBool();
                var t = isAdmin ? TerritoryById(id) : null; if (t == null) return;
                t.freeFuel = freeFuel; BroadcastTerritories();
                return;
            }
        }

        /// <summary>
        /// Exact, case-sensitive id match.
        /// </summary>
        private static TerritoryData TerritoryById(string id) { return Territories.Find(t => t.id == id); }

        // Territorio que o jogador pode editar (admin edita qualquer um).
        private static TerritoryData Editable(long sender, PlayerData pl, bool admin, string id)
        {
            var t = TerritoryById(id);
            if (t == null) return null;
            // Admins may edit any plot, including admin zones. Owners may edit only their own
            // non-admin plots; anyone else gets a message and null.
            if (admin || (!t.adminZone && t.ownerId == pl.id)) return t;
            Msg(sender, "msg_terr_not_owner"); return null;
        }

        private static void TerritoryBuy(long sender, PlayerData pl, string sizeName, long fromBag)
        {
            var size = SizeByName(sizeName);
            if (size == null) { RefundBag(sender, fromBag); return; }
            // VIPs get a separate cap.
            int max = IsVip(pl) ? Plugin.MaxTerritoriesVip.Value : Plugin.MaxTerritories.Value;
            // Only the player's own non-admin plots count toward the cap.
            if (Territories.Count(t => !t.adminZone && t.ownerId == pl.id) >= max)
            { RefundBag(sender, fromBag); Msg(sender, "msg_terr_max", max.ToString()); return; }
            if (Bank.Get(pl.bank, CurrencyPrefab) < size.Price - fromBag)
            { RefundBag(sender, fromBag); Msg(sender, "msg_no_funds"); return; }

            Charge(pl, size.Price, fromBag);
            Territories.Add(new TerritoryData
            {
                id = "t_" + Guid.NewGuid().ToString("N").Substring(0, 10),
                name = Translations.F("terr_default_name", pl.name), ownerId = pl.id, ownerName = pl.name,
                size = size.Name, radius = size.Radius, createdAt = Now, paidUntil = Now + Week
            });
            Msg(sender, "msg_terr_bought", size.Name);
            SendState(pl);
            BroadcastTerritories();
        }
    }
}
