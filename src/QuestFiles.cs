/*
 * Reads and writes per-NPC quest files made of "[id]" blocks followed by "key = value" lines.
 * Parse walks the text line by line and passes each pair to Apply, which accepts Portuguese and
 * English aliases for each key and fills the current QuestDef. Write goes the other way: it starts
 * with the Help header and emits the Portuguese key names that Apply accepts, and Line leaves out
 * every empty value. Key is the shared normalizer, so accents, case and spaces in keys and
 * enumerated values don't matter.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace ValheimNPCs
{
    internal static class QuestFiles
    {
        private readonly static CultureInfo Inv = CultureInfo.InvariantCulture;
        /// <summary>
        /// Boss names and aliases, in either language, map to the global key for that boss, so
        /// several aliases share one value; lookups ignore case and are done on Key-normalized
        /// text.
        /// </summary>
        internal readonly static System.Collections.Generic.Dictionary<string, string> Bosses = new System.Collections.Generic.Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { { "eikthyr", "defeated_eikthyr" }, { "anciao", "defeated_gdking" }, { "elder", "defeated_gdking" }, { "theelder", "defeated_gdking" }, { "bonemass", "defeated_bonemass" }, { "moder", "defeated_dragon" }, { "yagluth", "defeated_goblinking" }, { "rainha", "defeated_queen" }, { "queen", "defeated_queen" }, { "seekerqueen", "defeated_queen" }, { "fader", "defeated_fader" } };
        /// <summary>
        /// Portuguese keys for the action objectives, used by Write at the position each type
        /// occupies in QuestObjective.Actions, so both arrays must list the actions in the same
        /// order.
        /// </summary>
        private readonly static string[] ActionKeys = { "Fabricar", "Construir", "Cozinhar", "Plantar", "Colher", "Pescar", "Domar" };
        /// <summary>
        /// Comment block written at the top of every file Write produces; Parse skips it because
        /// each line starts with '#'.
        /// </summary>
        internal const string Help = "# =====================================================================\n" +
"#  Missões deste NPC. Uma missão por bloco; o arquivo recarrega sozinho ao salvar.\n" +
"#  Linhas com # são comentários. O nome do arquivo é o NPC que dá as missões.\n" +
"#\n" +
"#  [id_da_missao]                  ID único (sem espaço)\n" +
"#  Nome = Lobos da floresta         título\n" +
"#  Tipo = Secundária                Principal, Secundária, Diária, Guilda ou Evento\n" +
"#  Texto = Os lobos estão...        história (repita a linha pra quebrar parágrafo)\n" +
"#  Concluir = Valeu, guerreiro!     o que o NPC fala ao entregar\n" +
"#  Matar = Wolf 5                   criatura (prefab) e quantidade; várias: Wolf,Wolf_cub 5\n" +
"#  Coletar = WolfPelt 3             ter o item na bolsa (sai ao entregar)\n" +
"#  Levar = WolfPelt 3 Taverneiro    entregar itens pra outro NPC\n" +
"#  Falar = Taverneiro               conversar com um NPC\n" +
"#  Explorar = 120 -340 30 Ruínas    chegar no ponto x z (raio, nome do lugar)\n" +
"#  Habilidade = Swords 20           chegar no nível da habilidade\n" +
"#  Ordem = sim                      objetivos um de cada vez, na ordem\n" +
"#  Tirar = sim                      os itens de Coletar ficam com o NPC na entrega (não = o jogador só mostra e fica com eles;\n" +
"#                                   sem essa linha vale a config ColetarTiraItens)\n" +
"#  Recompensa = SwordIron 1 3       item, quantidade e qualidade (pode repetir a linha)\n" +
"#  Moeda = 100                      moeda que vai pro banco\n" +
"#  XP = 500                         XP de nível (Path of Valheim, EpicMMO ou LevelingSystem, se tiver)\n" +
"#  Treino = Swords 2                sobe a habilidade em tantos níveis ao entregar\n" +
"#  Repetir = 24h                    pode refazer depois de 30m, 24h, 2d... ou 'sim' na hora\n" +
"#  Requer = outra_missao            precisa ter feito antes\n" +
"#  Chefe = Eikthyr                  precisa ter matado (Eikthyr, Ancião, Bonemass, Moder, Yagluth, Rainha, Fader)\n" +
"#  Entregar = Taverneiro            entrega pra outro NPC (sem essa linha, entrega pra quem deu)\n" +
"#  NPC = Ferreiro                   só se quiser outro NPC que não o do arquivo\n" +
"#  Sorteio = sim                    entra no sorteio do dia do NPC (aparecem algumas por dia)\n" +
"#  Oculta = sim                     não aparece na lista: só abre por uma Escolha\n" +
"#  Escolha = Claro! -> outra_missao  resposta do jogador: aceita outra missão (pode ser Oculta)\n" +
"#  Escolha = Me conta mais -> @Os lobos vieram do norte...   o NPC responde esse texto\n" +
"#  Escolha = Agora não -> fim       fecha a conversa\n" +
"#  Condicao = dado raca Elfo        condição: dado do personagem, chave global, habilidade\n" +
"#                                   ou de outro mod (raca, profissao, estacao...) pela API\n" +
"# =====================================================================\n";
        /// <summary>
        /// Trims, lowercases, splits accented letters into base letter plus combining mark (FormD),
        /// then drops the marks and all spaces: "Diária" becomes "diaria", "The Elder" becomes
        /// "theelder", "Ancião" becomes "anciao".
        /// </summary>
        internal static string Key(string s)
        {
            var f = (s ?? "").Trim().ToLowerInvariant().Normalize(System.Text.NormalizationForm.FormD);
            var sb = new System.Text.StringBuilder();
            foreach (var ch in f)
                if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(ch) != System.Globalization.UnicodeCategory.NonSpacingMark && ch != ' ')
                    sb.Append(ch);
            return sb.ToString();
        }
        internal static bool Yes(string v)
        {
            // Only these words count as yes after normalization, so "Sim " is yes and anything
            // else, "não" included, is no.
            return new[] { "sim", "s", "yes", "y", "true", "1" }.Contains(Key(v));
        }
        internal static int Int(string v, int fallback)
        {
            int n;
            return int.TryParse((v ?? "").Trim(), out n) ? n : fallback;
        }
        internal static float Float(string v, float fallback)
        {
            float n;
            // A comma is turned into a dot and parsed with the invariant culture, so "1,5" and
            // "1.5" both give 1.5; failure returns the fallback.
            return float.TryParse((v ?? "").Trim().Replace(',', '.'), System.Globalization.NumberStyles.Float, Inv, out n) ? n : fallback;
        }
        /// <summary>
        /// The last character picks the unit: "2d" gives 48, "30m" gives 0.5, "24h" or "24" gives
        /// 24. Text that doesn't parse gives 0, which callers treat as no cooldown.
        /// </summary>
        internal static float Hours(string v)
        {
            var k = Key(v);
            if (k.Length == 0) return 0f;
            var last = k[k.Length - 1];
            var n = Float(char.IsDigit(last) ? k : k.Substring(0, k.Length - 1), 0f);
            return last == 'd' ? n * 24f : last == 'm' ? n / 60f : n;
        }
        /// <summary>
        /// Reverse of Hours: 0 or less is written as "sim", under an hour as minutes (0.5 gives
        /// "30m"), whole multiples of 24 as days (48 gives "2d"), the rest as hours (36 gives
        /// "36h", 1.5 gives "1.5h").
        /// </summary>
        internal static string HoursText(float h)
        {
            if (h <= 0f) return "sim";
            if (h < 1f) return Math.Round(h * 60f).ToString(Inv) + "m";
            if (h >= 24f && Math.Abs(h % 24f) < 0.01f) return (h / 24f).ToString("0", Inv) + "d";
            return h.ToString("0.##", Inv) + "h";
        }
        internal static string[] Words(string v)
        {
            return (v ?? "").Trim().Split(new[] { ' ', '\t' }, System.StringSplitOptions.RemoveEmptyEntries);
        }
        /// <summary>
        /// Returns the quests in file order; a repeated id adds a second QuestDef rather than
        /// merging. Problems don't stop parsing: each one goes to warn with the file name and line
        /// number, and the line is skipped.
        /// </summary>
        internal static List<QuestDef> Parse(string text, string defaultNpc, string fileName, Action<string> warn)
        {
            var result = new List<QuestDef>();
            QuestDef cur = null;
            var lineNo = 0;
            foreach (var raw in (text ?? "").Split('\n'))
            {
                // Counted before any skipping, so warnings point at the real line in the file,
                // comments and blank lines included.
                lineNo++;
                // Trimming also removes the '\r' left by Windows line endings after splitting on
                // '\n'.
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal) || line.StartsWith("//", StringComparison.Ordinal))
                    continue;
                if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal))
                {
                    var id = line.Substring(1, line.Length - 2).Trim();
                    // Every quest starts with the file's NPC; a later "NPC =" line replaces it.
                    cur = new QuestDef { id = id, npc = defaultNpc ?? "" };
                    result.Add(cur);
                    continue;
                }
                var eq = line.IndexOf('=');
                // A pair before any header, or a line with no '=' or with '=' as its first
                // character, has no quest to attach to.
                if (cur == null || eq <= 0)
                {
                    warn(string.Format("{0} linha {1}: não entendi \"{2}\" (falta [id] ou '=').", fileName, lineNo, line));
                    continue;
                }
                var key = Key(line.Substring(0, eq));
                // Only the key is normalized; the value keeps its case and accents.
                var val = line.Substring(eq + 1).Trim();
                if (!Apply(cur, key, val))
                    warn(string.Format("{0} linha {1}: \"{2}\" não existe.", fileName, lineNo, line.Substring(0, eq).Trim()));
            }
            return result;
        }
        /// <summary>
        /// Shared by the action objectives: the first word is the target, the second the amount (1
        /// when missing or not a number), and further words are ignored.
        /// </summary>
        private static bool Act(QuestDef q, string type, string[] w)
        {
            q.objectives.Add(new QuestObjective { type = type, target = w.Length != 0 ? w[0] : "", amount = w.Length > 1 ? Int(w[1], 1) : 1 });
            return true;
        }
        /// <summary>
        /// Returns false only for an unknown key, which makes Parse warn; a known key with odd
        /// values still returns true and falls back to defaults.
        /// </summary>
        private static bool Apply(QuestDef q, string key, string val)
        {
            var w = Words(val);
            switch (key)
            {
                case "nome": case "name": case "titulo": case "title": q.title = val; return true;
                case "tipo": case "type":
                    var t = Key(val);
                    q.guild = t == "guilda" || t == "guild";
                    q.isEvent = t == "evento" || t == "event";
                    // A daily quest becomes repeatable with a 24-hour cooldown, unless an earlier
                    // Repetir line already set a positive cooldown.
                    if (t == "diaria" || t == "daily")
                    {
                        q.repeatable = true;
                        if (q.cooldownHours <= 0f) q.cooldownHours = 24f;
                    }
                    q.kind = t == "principal" || t == "main" ? "principal" : (t == "diaria" || t == "daily" ? "diaria" : "");
                    return true;
                case "npc": q.npc = val; return true;
                // Repeated Texto or Concluir lines are joined with line breaks, one paragraph per
                // line.
                case "texto": case "text": case "descricao": q.description = string.IsNullOrEmpty(q.description) ? val : q.description + "\n" + val; return true;
                case "concluir": case "done": case "final": q.completeText = string.IsNullOrEmpty(q.completeText) ? val : q.completeText + "\n" + val; return true;
                case "matar": case "kill": q.objectives.Add(new QuestObjective { type = "kill", target = w.Length != 0 ? w[0] : "", amount = w.Length > 1 ? Int(w[1], 1) : 1 }); return true;
                case "coletar": case "collect": q.objectives.Add(new QuestObjective { type = "collect", target = w.Length != 0 ? w[0] : "", amount = w.Length > 1 ? Int(w[1], 1) : 1 }); return true;
                // Words after the amount form the NPC name, so "WolfPelt 3 Old Smith" delivers to
                // "Old Smith".
                case "levar": case "deliver": q.objectives.Add(new QuestObjective { type = "deliver", target = w.Length != 0 ? w[0] : "", amount = w.Length > 1 ? Int(w[1], 1) : 1, npc = w.Length > 2 ? string.Join(" ", w.Skip(2)) : "" }); return true;
                case "falar": case "talk": q.objectives.Add(new QuestObjective { type = "talk", target = val, amount = 1 }); return true;
                // Reads x, z, radius (20 when missing) and a place name from the remaining words;
                // a missing coordinate becomes 0.
                case "explorar": case "explore": q.objectives.Add(new QuestObjective { type = "explore", amount = 1, x = w.Length != 0 ? Float(w[0], 0f) : 0f, z = w.Length > 1 ? Float(w[1], 0f) : 0f, radius = w.Length > 2 ? Float(w[2], 20f) : 20f, target = w.Length > 3 ? string.Join(" ", w.Skip(3)) : "" }); return true;
                case "fabricar": case "craft": return Act(q, "craft", w);
                case "construir": case "build": return Act(q, "build", w);
                case "cozinhar": case "cook": return Act(q, "cook", w);
                case "plantar": case "plant": return Act(q, "plant", w);
                case "colher": case "harvest": return Act(q, "harvest", w);
                case "pescar": case "fish": return Act(q, "fish", w);
                case "domar": case "tame": return Act(q, "tame", w);
                case "habilidade": case "skill": q.objectives.Add(new QuestObjective { type = "skill", target = w.Length != 0 ? w[0] : "", amount = w.Length > 1 ? Int(w[1], 1) : 1 }); return true;
                // Labels the objective added last; with no objective yet, the line is accepted and
                // ignored.
                case "objetivo": case "label": if (q.objectives.Count > 0) q.objectives[q.objectives.Count - 1].label = val; return true;
                case "ordem": case "passos": case "ordered": q.ordered = Yes(val); return true;
                // 1 means take, 2 means keep; 0, left when there is no Tirar line, is never
                // written back by Write.
                case "tirar": case "take": q.takeItems = Yes(val) ? 1 : 2; return true;
                case "recompensa": case "reward": if (w.Length != 0) q.rewardItems.Add(new QuestReward { prefab = w[0], amount = w.Length > 1 ? Int(w[1], 1) : 1, quality = w.Length > 2 ? Int(w[2], 1) : 1 }); return true;
                case "moeda": case "coins": case "dinheiro": q.rewardCurrency = Int(val, 0); return true;
                case "xp": case "experiencia": case "experience": q.rewardXp = Int(val, 0); return true;
                case "treino": case "skillup": case "train":
                    if (w.Length != 0)
                    {
                        int lv;
                        // The last word is read as a level count only when there are two or more
                        // words and it is a number: "Swords 2" gives skill "Swords" at 2 levels,
                        // "Swords" alone gives 1 level.
                        var hasLevels = w.Length > 1 && int.TryParse(w[w.Length - 1], out lv);
                        q.rewardSkill = string.Join(" ", w, 0, hasLevels ? w.Length - 1 : w.Length);
                        q.rewardSkillLevels = hasLevels ? Int(w[w.Length - 1], 1) : 1;
                    }
                    return true;
                // "não", "no", "false" or "0" turns repeating off and sets no cooldown. A yes word
                // makes the quest repeatable at once, and any other value is read by Hours, so
                // "24h" gives 24.
                case "repetir": case "repeat": var r = Key(val); q.repeatable = r != "nao" && r != "no" && r != "false" && r != "0"; q.cooldownHours = q.repeatable && !Yes(val) ? Hours(val) : 0f; return true;
                case "requer": case "requires": q.requiredQuest = val; return true;
                case "chefe": case "boss":
                    // A known boss alias is replaced by its global key; anything else is kept as
                    // written and used as the key itself.
                    string boss; q.requiredGlobalKey = QuestFiles.Bosses.TryGetValue(Key(val), out boss) ? boss : val; return true;
                case "entregar": case "turnin": q.turnInNpc = val; return true;
                case "sorteio": case "random": case "pool": q.pool = Yes(val); return true;
                case "oculta": case "hidden": q.hidden = Yes(val); return true;
                case "escolha": case "choice":
                    var arrow = val.IndexOf("->", StringComparison.Ordinal);
                    var txt = arrow >= 0 ? val.Substring(0, arrow).Trim() : val;
                    // Without "->", the choice gets the action "fim".
                    var act = arrow >= 0 ? val.Substring(arrow + 2).Trim() : "fim";
                    q.choices.Add(new QuestChoice { text = txt, action = act }); return true;
                // Shortcut for a condition with the key "raca".
                case "raca": case "race": q.conditions.Add(new QuestCondition { key = "raca", value = val }); return true;
                case "condicao": case "condition":
                    // The first word, normalized, is the condition key and the rest is its value:
                    // "dado raca Elfo" gives key "dado", value "raca Elfo".
                    if (w.Length != 0) q.conditions.Add(new QuestCondition { key = Key(w[0]), value = string.Join(" ", w.Skip(1)) });
                    return true;
                default: return false;
            }
        }
        /// <summary>
        /// Builds the whole file text: the Help header, then one block per quest with empty or
        /// default fields left out.
        /// </summary>
        internal static string Write(IEnumerable<QuestDef> quests, string fileNpc)
        {
            var sb = new System.Text.StringBuilder(Help);
            foreach (var q in quests)
            {
                sb.Append('\n').Append('[').Append(q.id).Append("]\n");
                Line(sb, "Nome", q.title);
                // Only one type is written, checked in order: guild, event, main, daily.
                var type = q.guild ? "Guilda" : (q.isEvent ? "Evento" : (q.kind == "principal" ? "Principal" : (q.kind == "diaria" ? "Diária" : "")));
                Line(sb, "Tipo", type);
                // Written only when the quest's NPC differs from the file's NPC, ignoring case,
                // since Parse gives every quest the file's NPC by default.
                if (!string.IsNullOrEmpty(q.npc) && !string.Equals(q.npc, fileNpc, StringComparison.OrdinalIgnoreCase))
                    Line(sb, "NPC", q.npc);
                // Literal "\n" escapes are turned into line breaks, and each paragraph becomes its
                // own Texto line; empty paragraphs are dropped by Line.
                foreach (var p in (q.description ?? "").Replace("\\n", "\n").Split('\n'))
                    Line(sb, "Texto", p.Trim());
                foreach (var p in (q.completeText ?? "").Replace("\\n", "\n").Split('\n'))
                    Line(sb, "Concluir", p.Trim());
                foreach (var o in q.objectives)
                {
                    switch (o.type)
                    {
                        case "kill": Line(sb, "Matar", string.Format("{0} {1}", o.target, o.amount)); break;
                        case "collect": Line(sb, "Coletar", string.Format("{0} {1}", o.target, o.amount)); break;
                        case "deliver": Line(sb, "Levar", string.Format("{0} {1} {2}", o.target, o.amount, o.npc).Trim()); break;
                        case "talk": Line(sb, "Falar", o.target); break;
                        case "explore": Line(sb, "Explorar", (o.x.ToString("0.#", Inv) + " " + o.z.ToString("0.#", Inv) + " " + o.radius.ToString("0.#", Inv) + " " + o.target).Trim()); break;
                        case "skill": Line(sb, "Habilidade", string.Format("{0} {1}", o.target, o.amount)); break;
                        default:
                            // Action types take their Portuguese key from ActionKeys at the index
                            // of the type in QuestObjective.Actions; a type that isn't an action
                            // is not written.
                            if (o.IsAction) Line(sb, ActionKeys[Array.IndexOf(QuestObjective.Actions, o.type)], string.Format("{0} {1}", o.target, o.amount));
                            break;
                    }
                    Line(sb, "Objetivo", o.label);
                }
                if (q.ordered) Line(sb, "Ordem", "sim");
                if (q.takeItems != 0) Line(sb, "Tirar", q.takeItems == 1 ? "sim" : "não");
                foreach (var r in q.rewardItems)
                    Line(sb, "Recompensa", r.quality > 1 ? string.Format("{0} {1} {2}", r.prefab, r.amount, r.quality) : string.Format("{0} {1}", r.prefab, r.amount));
                if (q.rewardCurrency > 0) Line(sb, "Moeda", q.rewardCurrency.ToString(Inv));
                if (q.rewardXp > 0) Line(sb, "XP", q.rewardXp.ToString(Inv));
                if (!string.IsNullOrEmpty(q.rewardSkill) && q.rewardSkillLevels > 0)
                    Line(sb, "Treino", string.Format("{0} {1}", q.rewardSkill, q.rewardSkillLevels));
                // A daily at exactly 24 h gets no Repetir line.
                var dailyDefault = q.kind == "diaria" && Math.Abs(q.cooldownHours - 24f) < 0.01f;
                // Tipo = Diária already brings back a 24-hour cooldown when the file is read, so
                // leaving the line out loses nothing.
                if (q.repeatable && !dailyDefault)
                    Line(sb, "Repetir", HoursText(q.cooldownHours));
                Line(sb, "Requer", q.requiredQuest);
                // Finds the first alias whose value is the quest's global key and writes it with a
                // capital first letter, so "defeated_eikthyr" is written as "Eikthyr". With no
                // match the key is null and the global key is written as is; a null global key is
                // skipped by Line.
                var boss = QuestFiles.Bosses.FirstOrDefault(b => b.Value == q.requiredGlobalKey).Key;
                Line(sb, "Chefe", boss != null ? char.ToUpper(boss[0]) + boss.Substring(1) : q.requiredGlobalKey);
                Line(sb, "Entregar", q.turnInNpc);
                if (q.pool) Line(sb, "Sorteio", "sim");
                if (q.hidden) Line(sb, "Oculta", "sim");
                foreach (var c in q.choices)
                    Line(sb, "Escolha", c.text + " -> " + c.action);
                foreach (var c in q.conditions)
                    Line(sb, "Condicao", (c.key + " " + c.value).Trim());
            }
            return sb.ToString();
        }
        /// <summary>
        /// Leaves out null or empty values, which keeps optional fields out of the file.
        /// </summary>
        private static void Line(System.Text.StringBuilder sb, string key, string value)
        {
            if (string.IsNullOrEmpty(value)) return;
            sb.Append(key).Append(" = ").Append(value).Append('\n');
        }
    }
}
