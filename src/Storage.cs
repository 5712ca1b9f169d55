/*
 * Stores the plugin's per-world data as a set of JSON files in a folder named after the world,
 * along with global NPC templates and one quest text file per NPC. Load reads each file, falling
 * back to its .bak copy, and merges the player sections into one PlayerData per id. Save either
 * serializes everything at once or queues one file per SaveStep call. Flush then skips any file
 * whose text is unchanged and writes the rest on chained background tasks. SetWorld, which Load
 * calls, has to run first because every world path is built from _dir. Two Harmony patches make
 * placing an NPC template piece spawn the template instead of building it, and make its placement
 * ghost show the template's look.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace ValheimNPCs
{
    internal static class Storage
    {
        // Arquivos por missão moram numa pasta dentro da do mundo
        internal static string QuestDir => Path.Combine(_dir, "missoes");
        /// <summary>
        /// Returns _dir as is, so it is null until SetWorld has run.
        /// </summary>
        internal static string WorldDir => _dir;

        /// <summary>
        /// SafeName keeps the world name usable as a folder name; a world named "a/b" is stored
        /// under "mundos/a_b".
        /// </summary>
        internal static void SetWorld(string world)
        {
            _dir = Path.Combine(Plugin.Folder, "mundos", SafeName(world));
        }

        /// <summary>
        /// Null until SetWorld runs; Save and SaveQuests do nothing while it is null.
        /// </summary>
        private static string _dir;

        // Gravação que falhou faz o próximo lote gravar tudo de novo.
        private static volatile bool _writeFailed;
        /// <summary>
        /// Templates are shared by all worlds, so this path does not depend on _dir.
        /// </summary>
        private static string TemplatePath => Path.Combine(Plugin.Folder, "modelos.json");

        /// <summary>
        /// Tries the main file and then its .bak copy. It moves on to the backup when the main file
        /// is missing, fails to parse, or has no templates list. Entries that are null or have no
        /// id are dropped. If neither file yields a list, the result is empty.
        /// </summary>
        internal static List<NpcTemplate> LoadTemplates()
        {
            foreach (var p in new[] { TemplatePath, TemplatePath + ".bak" })
            {
                if (!File.Exists(p)) continue;
                try
                {
                    var f = Json.Deserialize<TemplateFile>(File.ReadAllText(p));
                    if (f?.templates != null)
                        return f.templates.Where(t => t != null && !string.IsNullOrEmpty(t.id)).ToList();
                }
                catch (Exception e) { Plugin.Log.LogError("Erro lendo " + p + ": " + e.Message); }
            }
            return new List<NpcTemplate>();
        }

        internal static void SaveTemplates(List<NpcTemplate> list)
        {
            // Sorting by name, ignoring case, keeps the file order stable. This write goes
            // straight to disk and bypasses the LastSaved cache.
            Write(TemplatePath, new TemplateFile
            {
                templates = list.OrderBy(t => t.name, StringComparer.OrdinalIgnoreCase).ToList()
            });
        }

        // Último conteúdo gravado por arquivo: o que não mudou não é gravado de novo
        private static readonly System.Collections.Generic.Dictionary<string, string> LastSaved =
            new System.Collections.Generic.Dictionary<string, string>();

        // Nome de arquivo seguro (mesmo jeito que as missões usam).
        internal static string SafeName(string s)
        {
            // Null or empty becomes "_". A name made only of spaces passes this check and is
            // trimmed to "" further down.
            if (string.IsNullOrEmpty(s)) return "_";
            foreach (var c in Path.GetInvalidFileNameChars()) s = s.Replace(c, '_');
            return s.Trim();
        }

        /// <summary>
        /// Paths are relative to the current world folder. The .bak copy is read when the main file
        /// is missing, throws while parsing, or deserializes to null. Returns null when neither
        /// file gives a value.
        /// </summary>
        private static T Read<T>(string file) where T : class
        {
            var path = Path.Combine(_dir, file);
            foreach (var p in new[] { path, path + ".bak" })
            {
                if (!File.Exists(p)) continue;
                try
                {
                    var v = Json.Deserialize<T>(File.ReadAllText(p));
                    if (v != null) return v;
                }
                catch (Exception e) { Plugin.Log.LogError("Erro lendo " + p + ": " + e.Message); }
            }
            return null;
        }

        private static void Write(string path, object data)
        {
            WriteText(path, Json.Serialize(data, true));
        }

        /// <summary>
        /// Writes to a .tmp file first, then saves the current file as .bak before copying the new
        /// text over it. This way a corrupt or half-written main file still leaves the previous
        /// content for Read or LoadTemplates to fall back on.
        /// </summary>
        private static void WriteText(string path, string text)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                var tmp = path + ".tmp";
                File.WriteAllText(tmp, text);
                // The backup has to be taken before the overwrite; otherwise .bak would end up
                // holding the new text.
                if (File.Exists(path)) File.Copy(path, path + ".bak", true);
                File.Copy(tmp, path, true);
                File.Delete(tmp);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Erro salvando " + path + ": " + e.Message);
                _writeFailed = true;                     // o próximo lote grava tudo de novo
            }
        }

        /// <summary>
        /// Sets the world folder first, because Read and the later saves build their paths from it.
        /// </summary>
        internal static WorldData Load(string world)
        {
            SetWorld(world);
            if (!Directory.Exists(_dir))
            {
                var migrated = MigrateOld(world);       // só na primeira vez
                // When old-format files exist, the migrated data is returned as is, and none of
                // the new files are read.
                if (migrated != null) return migrated;
            }
            var data = new WorldData();

            var byId = new Dictionary<long, PlayerData>();
            // Merges the per-player sections of several files into one PlayerData per id. Players
            // are added to data.players in the order they are first seen: bank, then progress,
            // then vault, then mail.
            PlayerData Get(long id, string name)
            {
                if (!byId.TryGetValue(id, out var pd))
                {
                    pd = new PlayerData { id = id, name = name ?? "" };
                    byId[id] = pd;
                    data.players.Add(pd);
                }
                // A later file can fill in a name that an earlier one left empty, but it never
                // replaces a name that is already set.
                if (string.IsNullOrEmpty(pd.name) && !string.IsNullOrEmpty(name)) pd.name = name;
                return pd;
            }

            var npcs = Read<NpcFile>("npcs.json");
            if (npcs?.npcs != null) data.npcs = npcs.npcs;

            var bank = Read<BankFile>("banco.json");
            if (bank != null)
                foreach (var e in bank.players ?? new List<BankOwner>())
                    Get(e.id, e.name).bank = e.bank ?? new List<BankEntry>();

            var guilds = Read<GuildFile>("guildas.json");
            if (guilds?.guilds != null)
                data.guilds = guilds.guilds.Where(g => g != null && !string.IsNullOrEmpty(g.id)).ToList();

            var evt = Read<EventFile>("eventos.json");
            if (evt != null) data.events = evt;

            var terr = Read<TerritoryFile>("territorios.json");
            if (terr?.territories != null)
                data.territories = terr.territories.Where(t => t != null && !string.IsNullOrEmpty(t.id)).ToList();

            // A missing or unreadable file gives an empty list, so these four collections are
            // never null after loading.
            data.shops = Read<ShopFileData>("lojas.json")?.shops ?? new List<ShopState>();
            data.orders = Read<OrderFile>("pedidos.json")?.orders ?? new List<PlayerOrder>();
            data.wars = Read<WarFile>("guerras.json")?.wars ?? new List<GuildWar>();
            data.hunts = Read<HuntFile>("cacadas.json")?.hunts ?? new List<Hunt>();

            // Progresso de cada jogador
            var progress = Read<PlayersFile>("jogadores.json");
            foreach (var p in progress?.players ?? new List<PlayerProgress>())
            {
                var pd = Get(p.id, p.name);
                pd.tag = p.tag ?? "";
                pd.tagColor = p.tagColor ?? "";
                pd.vipUntil = p.vipUntil;
                // Stored values are clamped: a vipLevel of 0 loads as 1, and a vipKitLevel of -2
                // loads as 0.
                pd.vipLevel = Math.Max(1, p.vipLevel);
                pd.vipKitLevel = Math.Max(0, p.vipKitLevel);
                pd.vipColor = p.vipColor ?? "";
                pd.vipFont = p.vipFont ?? "";
                pd.wardrobe = p.wardrobe ?? new List<string>();
                pd.guildCape = p.guildCape;
                pd.quests = p.quests ?? new List<QuestState>();
                pd.stats = p.stats ?? new PlayerStats();
            }

            foreach (var e in Read<VaultFile>("banco_itens.json")?.players ?? new List<VaultOwner>())
                Get(e.id, e.name).vault = e.vault ?? new List<VaultSlot>();

            // Correio: próximo id nunca abaixo de 1.
            var mail = Read<MailFile>("correio.json");
            if (mail != null)
            {
                // Without a readable mail file, nextId keeps whatever default WorldData gives it.
                data.nextId = Math.Max(1, mail.nextId);
                foreach (var mo in mail.players ?? new List<MailOwner>())
                    Get(mo.id, mo.name).mail = mo.mail ?? new List<MailItem>();
                if (mail.listings != null) data.listings = mail.listings;
            }

            return data;
        }

        // Um arquivo por passo: o caminho e como montar o conteúdo.
        private static List<KeyValuePair<string, Func<object>>> Jobs(WorldData data)
        {
            // Each entry pairs a full file path with a builder. The builders capture data and run
            // only when called, so the content reflects the state at that moment, not the state
            // when the job list was made.
            var jobs = new List<KeyValuePair<string, Func<object>>>();
            void add(string path, Func<object> make) => jobs.Add(new KeyValuePair<string, Func<object>>(path, make));
            // Players are sorted by name, ignoring case, each time this is called, so the output
            // order does not depend on the order of data.players.
            List<PlayerData> Players() => data.players.OrderBy(p => p.name, StringComparer.OrdinalIgnoreCase).ToList();

            // Sorting keeps unchanged data serializing to the same text, which is what lets Flush
            // skip the file.
            add(Path.Combine(_dir, "npcs.json"), () => new NpcFile { npcs = data.npcs.OrderBy(n => n.name, StringComparer.OrdinalIgnoreCase).ToList() });
            add(Path.Combine(_dir, "banco_itens.json"), () => new VaultFile
            {
                players = Players().Where(p => p.vault != null && p.vault.Count > 0)
                    .Select(p => new VaultOwner { id = p.id, name = p.name, vault = p.vault }).ToList()
            });
            add(Path.Combine(_dir, "banco.json"), () => new BankFile
            {
                players = Players().Where(p => p.bank.Count > 0)
                    .Select(p => new BankOwner { id = p.id, name = p.name, bank = p.bank }).ToList()
            });
            // A null events object is saved as an empty EventFile instead of being left out.
            add(Path.Combine(_dir, "eventos.json"), () => data.events ?? new EventFile());
            add(Path.Combine(_dir, "territorios.json"), () =>
                new TerritoryFile { territories = data.territories ?? new List<TerritoryData>() });
            add(Path.Combine(_dir, "lojas.json"), () => new ShopFileData { shops = data.shops ?? new List<ShopState>() });
            add(Path.Combine(_dir, "pedidos.json"), () => new OrderFile { orders = data.orders ?? new List<PlayerOrder>() });
            add(Path.Combine(_dir, "guerras.json"), () => new WarFile { wars = data.wars ?? new List<GuildWar>() });
            add(Path.Combine(_dir, "cacadas.json"), () => new HuntFile { hunts = data.hunts ?? new List<Hunt>() });
            add(Path.Combine(_dir, "guildas.json"), () => new GuildFile { guilds = data.guilds.OrderBy(g => g.name, StringComparer.OrdinalIgnoreCase).ToList() });
            // Every player is written here, with no filter, so this file is the one that lists all
            // known ids.
            add(Path.Combine(_dir, "jogadores.json"), () => new PlayersFile
            {
                players = Players().Select(p => new PlayerProgress
                {
                    id = p.id, name = p.name, tag = p.tag, tagColor = p.tagColor,
                    vipUntil = p.vipUntil, vipLevel = p.vipLevel, vipKitLevel = p.vipKitLevel, vipColor = p.vipColor ?? "", vipFont = p.vipFont ?? "", wardrobe = p.wardrobe,
                    guildCape = p.guildCape, quests = p.quests, stats = p.stats
                }).ToList()
            });
            add(Path.Combine(_dir, "correio.json"), () => new MailFile
            {
                nextId = data.nextId,
                players = Players().Where(p => p.mail.Count > 0).Select(p => new MailOwner { id = p.id, name = p.name, mail = p.mail }).ToList(),
                listings = data.listings
            });
            return jobs;
        }

        // — Salvar em lotes: um arquivo por passo (SaveStep). `now` serializa e grava na hora.
        // Com um lote ainda em andamento, o pedido de salvar é ignorado.
        internal static void Save(WorldData data, bool now = false)
        {
            // Does nothing before SetWorld or when there is no data.
            if (_dir == null || data == null) return;
            if (!now)
            {
                if (_stage != null) return;                 // lote ainda montando: recompõe com o que já ia
                // Only queues the builders. Each later SaveStep call composes one file, and
                // nothing is serialized yet.
                _stage = Jobs(data);
                _staged = new List<KeyValuePair<string, string>>();
                _stageAt = 0;
                return;
            }
            // Drops any staged batch, including files it had already serialized, because
            // everything is rebuilt here from the current data.
            _stage = null;                                   // gravar agora, montado do jeito que está
            var files = new List<KeyValuePair<string, string>>();
            // Serialization errors here reach the caller, whereas SaveStep logs them and skips the
            // file.
            foreach (var j in Jobs(data))
                files.Add(new KeyValuePair<string, string>(j.Key, Json.Serialize(j.Value(), true)));
            Flush(files, now: true);
        }

        /// <summary>
        /// Non-null while a staged batch is in progress. _staged holds the serialized path and text
        /// pairs, and _stageAt is the index of the next job.
        /// </summary>
        private static List<KeyValuePair<string, Func<object>>> _stage;
        private static List<KeyValuePair<string, string>> _staged;
        private static int _stageAt;

        // Passo do lote: compõe e serializa UM arquivo; o último do lote manda gravar.
        internal static void SaveStep()
        {
            // Without a staged batch, the step does nothing.
            if (_stage == null) return;
            if (_stageAt < _stage.Count)
            {
                var j = _stage[_stageAt++];
                // A job that fails is logged and left out of the batch, so its file keeps its
                // previous content on disk.
                try { _staged.Add(new KeyValuePair<string, string>(j.Key, Json.Serialize(j.Value(), true))); }
                catch (Exception e) { Plugin.Log.LogError("Erro montando " + Path.GetFileName(j.Key) + ": " + e.Message); }
                // There are 12 jobs, so a batch takes 12 calls; the 12th call serializes the last
                // file and falls through to the flush.
                if (_stageAt < _stage.Count) return;
            }
            var files = _staged;
            // The stage is cleared before flushing, so a new Save can start a fresh batch straight
            // away.
            _stage = null;
            _staged = null;
            Flush(files, false);
        }

        private static void Flush(List<KeyValuePair<string, string>> files, bool now)
        {
            // Arquivo igual ao último gravado fica de fora.
            if (_writeFailed) { _writeFailed = false; LastSaved.Clear(); }            // gravação falhou: grava tudo de novo
            // Drops any file whose text equals the last text recorded for the same path.
            files.RemoveAll(f => LastSaved.TryGetValue(f.Key, out var v) && v == f.Value);
            // Records the text before the write actually happens. If the write then fails,
            // _writeFailed makes the next flush clear this cache and write everything again.
            foreach (var f in files) LastSaved[f.Key] = f.Value;
            if (files.Count == 0) return;

            void write()
            {
                foreach (var f in files) WriteText(f.Key, f.Value);
            }
            if (now)
            {
                // Waits for any background write still running, so older content cannot land on
                // disk after this newer write. An error from that earlier write is only logged.
                try { _pending?.Wait(); } catch (Exception e) { Plugin.Log.LogError("Erro na gravação anterior: " + e.Message); }
                write();
            }
            else
            {
                // Starts a new task when none is running; otherwise it chains onto the current
                // one. Background writes therefore run one after another in call order, and
                // ContinueWith runs even if the earlier task failed.
                _pending = _pending == null || _pending.IsCompleted
                    ? System.Threading.Tasks.Task.Run(write)
                    : _pending.ContinueWith(_ => write());
            }
        }
        private static System.Threading.Tasks.Task _pending;

        // ---- Missões: um arquivo por NPC -------------------------------------------------------

        // Nome do arquivo das missões sem NPC
        internal const string NoNpcFile = "_sem_npc";

        // Impressão dos arquivos de missão: nome + tamanho + hora.
        internal static string QuestStamp = "";

        internal static string QuestFilesStamp()
        {
            // Returns "" before SetWorld or when the quest folder does not exist.
            if (_dir == null || !Directory.Exists(QuestDir)) return "";
            // Each .txt file contributes "name:length:ticks", in name order joined by "|".
            // Renaming, resizing or rewriting any quest file therefore changes the string.
            return string.Join("|", Directory.GetFiles(QuestDir, "*.txt").OrderBy(p => p, StringComparer.OrdinalIgnoreCase)
                .Select(p =>
                {
                    var fi = new FileInfo(p);
                    return fi.Name + ":" + fi.Length + ":" + fi.LastWriteTimeUtc.Ticks;
                }));
        }

        internal static List<QuestDef> LoadQuests(Func<QuestFile> examples)
        {
            // Creates the folder first, so the GetFiles calls below cannot fail on a missing
            // folder.
            Directory.CreateDirectory(QuestDir);
            var result = new List<QuestDef>();

            // Missões no formato antigo (.json) viram .txt, se ainda não houver nenhum .txt.
            if (Directory.GetFiles(QuestDir, "*.json").Length > 0 && Directory.GetFiles(QuestDir, "*.txt").Length == 0)
            {
                var migrated = new List<QuestDef>();
                foreach (var f in Directory.GetFiles(QuestDir, "*.json"))
                {
                    try
                    {
                        var file = Json.Deserialize<QuestFile>(File.ReadAllText(f));
                        foreach (var q in file?.quests ?? new List<QuestDef>())
                        {
                            if (q == null || string.IsNullOrEmpty(q.id)) continue;
                            // A quest with no npc takes the NPC named at the top of its old file.
                            if (string.IsNullOrEmpty(q.npc)) q.npc = file.npc ?? "";
                            migrated.Add(q);
                        }
                        // The file is renamed only after it parses, so it will not be picked up
                        // again. A file that fails is logged and stays as .json.
                        File.Move(f, f + ".antigo");
                    }
                    catch (Exception e) { Plugin.Log.LogError(Path.GetFileName(f) + " inválido: " + e.Message); }
                }
                // Writes the converted quests as .txt files grouped by NPC. From then on, .txt
                // files exist and this conversion is skipped.
                SaveQuests(migrated);
                Plugin.Log.LogInfo($"Missões convertidas pro formato de texto ({migrated.Count}).");
            }

            // Runs when there were no quest files at all, or when the conversion produced none.
            // The examples delegate is called only in that case.
            if (Directory.GetFiles(QuestDir, "*.txt").Length == 0)
                SaveQuests(examples().quests);

            foreach (var path in Directory.GetFiles(QuestDir, "*.txt").OrderBy(p => p))
            {
                var key = Path.GetFileNameWithoutExtension(path);
                // The file name is the NPC name. The no-NPC file is matched ignoring case and
                // loads with an empty npc.
                var npc = string.Equals(key, NoNpcFile, StringComparison.OrdinalIgnoreCase) ? "" : key;
                try
                {
                    // The parser gets the file name and LogWarning for its messages. Quests
                    // without an id are dropped, and a file that throws is logged and skipped.
                    result.AddRange(QuestFiles.Parse(File.ReadAllText(path), npc, Path.GetFileName(path), Plugin.Log.LogWarning)
                        .Where(q => !string.IsNullOrEmpty(q.id)));
                }
                catch (Exception e) { Plugin.Log.LogError("Erro lendo " + Path.GetFileName(path) + ": " + e.Message); }
            }
            // Records the stamp of the files just read, so later changes on disk show up as a
            // different string.
            QuestStamp = QuestFilesStamp();
            return result;
        }

        // Um arquivo por NPC; arquivo de NPC que ficou sem missões é apagado.
        internal static void SaveQuests(IEnumerable<QuestDef> quests)
        {
            // Does nothing before SetWorld.
            if (_dir == null) return;
            Directory.CreateDirectory(QuestDir);

            // Groups quests by file name: the no-NPC file, or the SafeName of the first target in
            // npc. Grouping ignores case, so "Bob" and "bob" share one file. Each group is sorted
            // by title.
            var groups = quests.GroupBy(q => string.IsNullOrEmpty(q.npc) ? NoNpcFile : SafeName(QuestRules.FirstTarget(q.npc)), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.OrderBy(q => q.title, StringComparer.OrdinalIgnoreCase).ToList(), StringComparer.OrdinalIgnoreCase);
            foreach (var group in groups)
            {
                var key = group.Key;
                var list = group.Value;
                var path = Path.Combine(QuestDir, key + ".txt");
                // O nome do NPC sai do primeiro alvo do campo.
                var npc = key == NoNpcFile ? "" : QuestRules.FirstTarget(list[0].npc);
                // Written as UTF-8 without a byte order mark.
                try { File.WriteAllText(path, QuestFiles.Write(list, npc), new System.Text.UTF8Encoding(false)); }
                catch (Exception e) { Plugin.Log.LogError("Erro gravando " + path + ": " + e.Message); }
            }
            // Arquivo de NPC que sumiu das missões também some aqui.
            foreach (var path in Directory.GetFiles(QuestDir, "*.txt"))
            {
                // The dictionary ignores case, so "bob.txt" still matches the key "Bob". An empty
                // quest list deletes every .txt file.
                if (!groups.ContainsKey(Path.GetFileNameWithoutExtension(path)))
                    try { File.Delete(path); } catch (Exception e) { Plugin.Log.LogWarning("Não deu pra apagar " + path + ": " + e.Message); }
            }
            // Stamped after the writes and deletes, so saves made here do not show up as outside
            // changes.
            QuestStamp = QuestFilesStamp();
        }

        // ---- Migração do formato antigo (data/<mundo>.json + quests.json) ----
        private static WorldData MigrateOld(string world)
        {
            // Old layout: one data file per world plus one shared quests.json.
            var oldWorld = Path.Combine(Plugin.Folder, "data", SafeName(world) + ".json");
            var oldQuests = Path.Combine(Plugin.Folder, "quests.json");
            // Null tells Load that there is nothing to migrate, so it goes on to read the new
            // files, which is normally an empty folder.
            if (!File.Exists(oldWorld) && !File.Exists(oldQuests)) return null;

            WorldData data = null;
            try
            {
                if (File.Exists(oldWorld)) data = Json.Deserialize<WorldData>(File.ReadAllText(oldWorld));
                // A quests.json holding only "{}" is ignored.
                if (File.Exists(oldQuests) && File.ReadAllText(oldQuests).Trim() != "{}")
                {
                    var q = Json.Deserialize<QuestFile>(File.ReadAllText(oldQuests));
                    if (q?.quests != null && q.quests.Count > 0)
                        Write(Path.Combine(QuestDir, NoNpcFile + ".json"), q);
                }
            }
            catch (Exception e) { Plugin.Log.LogError("Erro migrando os arquivos antigos: " + e.Message); }

            // This is logged even when the migration above threw.
            Plugin.Log.LogInfo("Arquivos antigos migrados pra " + _dir + ".");
            // Never null here, so Load returns this data, even when it is empty, instead of
            // reading the new files.
            return data ?? new WorldData();
        }
    }

    // Harmony entrega o Piece nos args do Player.PlacePiece; achando template, constrói a réplica na posição do ghost.
    [HarmonyPatch]
    internal static class PlaceTemplatePatch
    {
        /// <summary>
        /// The placement methods come from TerritoryGuard, so both patches target the same
        /// overloads.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> Methods() => TerritoryGuard.PlaceMethods();

        private static bool Prepare()
        {
            // When Prepare returns false, Harmony skips this patch class, and template placement
            // is simply off.
            bool ok = Methods().Any();
            if (!ok) Plugin.Log.LogWarning("Player.PlacePiece não encontrado: modelos de NPC desativados.");
            return ok;
        }

        private static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods() => Methods();

        private static bool Prefix(Player __instance, object[] __args)
        {
            // Placement by other players runs the game's own code.
            if (__instance != Player.m_localPlayer) return true;
            // Arguments are matched by type, not position, so any overload that passes a Piece
            // works.
            var piece = __args.OfType<Piece>().FirstOrDefault();
            var tpl = NpcHammer.TemplateOf(piece != null ? piece.gameObject : null);
            // Only pieces that map to a template are intercepted; every other piece builds
            // normally.
            if (tpl == null) return true;

            var ghost = Traverse.Create(__instance).Field("m_placementGhost").GetValue<GameObject>();
            // Casting to a nullable type makes FirstOrDefault give null when no Vector3 is passed,
            // instead of (0,0,0). The position then falls back to the ghost, or failing that to
            // the player.
            var pos = __args.OfType<Vector3>().Cast<Vector3?>().FirstOrDefault()
                      ?? (ghost != null ? ghost.transform.position : __instance.transform.position);
            var rot = __args.OfType<Quaternion>().Cast<Quaternion?>().FirstOrDefault()
                      ?? (ghost != null ? ghost.transform.rotation : __instance.transform.rotation);

            NpcHammer.SpawnTemplate(tpl, pos, rot);
            return false;                                // não constrói a peça
        }
    }

    // O ghost de um modelo de NPC mostra o visual do modelo.
    [HarmonyPatch(typeof(Player), "SetupPlacementGhost")]
    internal static class TemplateGhostPatch
    {
        /// <summary>
        /// Runs after the game has built the ghost for the selected piece, so the ghost exists to
        /// be restyled.
        /// </summary>
        private static void Postfix(Player __instance)
        {
            if (__instance != Player.m_localPlayer) return;
            var piece = __instance.GetSelectedPiece();
            var tpl = NpcHammer.TemplateOf(piece != null ? piece.gameObject : null);
            if (tpl == null) return;

            var ghost = Traverse.Create(__instance).Field("m_placementGhost").GetValue<GameObject>();
            if (ghost == null) return;
            // Passing true includes inactive children when looking for the VisEquipment that
            // receives the template's look.
            ValheimNPCs.UI.NpcEditor.ApplyLookVis(ghost.GetComponentInChildren<VisEquipment>(true), tpl.look);
        }
    }
}
