/*
 * Serves every interface text by key, in the language the game reports, from per-language "key =
 * text" files that Init writes into the translations folder next to a .padrao copy of the built-in
 * texts. Init creates any missing language file, and through Update it replaces only those lines
 * that still match what the .padrao copy held from the last run; after that it refreshes the
 * .padrao copy. Get and F build one cached key-to-text table through EnsureLoaded and Load, and
 * rebuild it only when the reported language changes. For each key, Load takes the language file's
 * text, then English.txt's, then the built-in English text. Get doesn't depend on Init: with no
 * files on disk, every key still gets its built-in English text. The built-in texts come from the
 * Entries table, which BuildDefaults splits into one dictionary per language during static
 * initialization.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace ValheimNPCs
{
    /// <summary>
    /// Sistema de traduções dos textos da interface do mod.
    /// Os textos ficam em arquivos .txt na pasta translations, um por idioma.
    /// Na primeira vez o mod cria esses arquivos; na pasta .padrao fica sempre a versão
    /// oficial. Quando um texto padrão muda de um build pro outro, quem não mexeu naquele
    /// texto recebe o novo sozinho, e os textos editados pelo usuário continuam. Chaves que
    /// faltam no arquivo do idioma aparecem em inglês.
    /// </summary>
    internal static class Translations
    {
        /// <summary>
        /// Root folder of every translation file, computed once when the class is first
        /// initialized. Language files sit directly in it and are named after the language plus
        /// .txt, such as English.txt and Portuguese_Brazilian.txt. The .padrao subfolder holds the
        /// copies of the built-in texts that Update compares against. FindFile lists only the top
        /// level of this folder, so those copies are never picked up as a language file.
        /// </summary>
        internal static readonly string Folder = Path.Combine(Plugin.Folder, "translations");
        /// <summary>
        /// This one string plays three roles that must stay identical: the language assumed when
        /// the game reports none, the stem of the English.txt file that Load reads as its second
        /// fallback, and the key of the English column in Defaults. Defaults looks up keys without
        /// regard to case, but file names are built from this exact spelling.
        /// </summary>
        private const string Fallback = "English";
        /// <summary>
        /// Language whose texts are currently in _texts. EnsureLoaded compares it with the game's
        /// current choice to decide whether to rebuild. Only Load assigns it, together with _texts.
        /// </summary>
        private static string _language;
        /// <summary>
        /// Cached key-to-text table for _language, null until the first Get. Load replaces it with
        /// a new dictionary that always holds exactly the keys of the English column in Entries.
        /// The table isn't reread from disk while the language stays the same, so edits to the .txt
        /// files show only after a language switch or when the process starts again.
        /// </summary>
        private static Dictionary<string, string> _texts;

        /// <summary>
        /// Gera os arquivos de tradução e atualiza os que vieram do padrão antigo.
        /// Se não conseguir escrever (pasta protegida, disco cheio), só faz log: o mod continua
        /// funcionando com os textos do código.
        /// </summary>
        internal static void Init()
        {
            // One try wraps the whole loop, so an I/O failure on one language also stops the
            // languages after it. Files written before the failure stay as they are. Texts keep
            // working anyway, because Load falls back to English.txt and then to the built-in
            // texts whenever a file is missing or unreadable.
            try
            {
                // Holds one copy per language of the texts this run considers built-in. On the
                // next run these copies become the reference that tells a line still showing the
                // built-in text apart from one the user edited.
                string defaultFolder = Path.Combine(Folder, ".padrao");
                // Directory.CreateDirectory also creates the translations folder above it when
                // that is missing, and does nothing when both exist. One call therefore prepares
                // both levels before any file is written.
                Directory.CreateDirectory(defaultFolder);
                // Defaults has exactly two languages, English and Portuguese_Brazilian, so each
                // run handles English.txt, Portuguese_Brazilian.txt and their two .padrao copies.
                // A language added in BuildDefaults gets its files here with no other change.
                // Files that users created by hand for other languages are never opened by this
                // loop.
                foreach (string language in Defaults.Keys)
                {
                    // The key string from Defaults becomes the file name as it is, so the
                    // Brazilian column lives in Portuguese_Brazilian.txt. Load later looks for the
                    // name the game reports, and FindFile's family match covers names that share
                    // only the part before the underscore.
                    string path = Path.Combine(Folder, language + ".txt");
                    // Copy written at the end of the last run for this language. It is missing on
                    // the first run or after someone deletes it, and ReadFile then returns null
                    // for it.
                    string oldDefaultPath = Path.Combine(defaultFolder, language + ".txt");
                    // A missing file, whether this is the first run or the user deleted it, is
                    // created with the full built-in set, so every key gets a line the user can
                    // edit.
                    if (!File.Exists(path))
                    {
                        // Written with exactly the texts the .padrao copy also receives just
                        // below. On the next run Update therefore sees every line as untouched and
                        // keeps it following the built-in texts until the user edits it.
                        WriteFile(path, Defaults[language]);
                    }
                    else
                    {
                        // Merge step for an existing file. The previous copy must be read here,
                        // before it is overwritten below. If the copy said Talk for hover_talk and
                        // the built-in text now says Speak, a file still saying Talk gets Speak,
                        // while a file saying Chat keeps Chat. With no .padrao copy, oldDefaults
                        // is null and Update takes the built-in text for every key the file has,
                        // which replaces the user's edits in that file.
                        Update(path, Defaults[language], ReadFile(oldDefaultPath));
                    }

                    // Always refreshed, whether the user file was created, updated or left alone,
                    // and only after Update has read the old copy. Writing it first would make the
                    // reference equal to the new texts. A line still showing an outdated built-in
                    // text would then look like a user edit and would never be replaced.
                    WriteFile(oldDefaultPath, Defaults[language]);
                }
            }
            catch (Exception e)
            {
                // Only the exception message is logged. Whatever is already on disk and the
                // built-in texts stay usable through Load's fallbacks.
                Plugin.Log.LogWarning("Não deu pra criar os arquivos de tradução: " + e.Message);
            }
        }

        /// <summary>Texto do idioma atual pra essa chave. Se a chave não existir, devolve ela mesma.</summary>
        internal static string Get(string key)
        {
            // Called on every lookup, so a language switch in the game takes effect on the next
            // Get without an explicit reload.
            EnsureLoaded();
            // _texts holds every key of the English column, so the key-as-text result only appears
            // for keys missing from Entries. Lookups are case-sensitive: Get("Hover_Talk") returns
            // "Hover_Talk" even though hover_talk exists. Returning the key makes a missing entry
            // visible on screen instead of throwing.
            return _texts.TryGetValue(key, out string text) ? text : key;
        }

        /// <summary>Texto com parâmetros, no formato do string.Format ({0}, {1}...).</summary>
        internal static string F(string key, params object[] args)
        {
            // A missing key still comes back as the key itself, and string.Format then leaves a
            // key without braces unchanged.
            string text = Get(key);
            // Only the formatting step is guarded; Get never throws on an unknown key.
            try
            {
                // Placeholders follow string.Format, so a translation may reorder them.
                // ann_hunt_all puts {1} before {0}, so F("ann_hunt_all", "Boar", 5) gives "All 5
                // Boar of the hunt were killed!". Extra arguments are ignored. A placeholder index
                // beyond the arguments, or an unmatched brace, raises FormatException.
                return string.Format(text, args);
            }
            catch
            {
                // On a format error the text is returned with its raw placeholders, and the caller
                // never sees an exception. For example, F("mail_from") with no arguments returns
                // "From: {0}" unformatted. A translator's {2} in a two-argument text, or a
                // non-numeric placeholder like the {nome} in life_greet_hint, ends up here the
                // same way.
                return text;
            }
        }

        /// <summary>
        /// Picks the language the game currently reports and rebuilds the cache when it differs
        /// from the cached one. The comparison is an exact string match, so a name that differs
        /// only in letter case also triggers a rebuild.
        /// </summary>
        private static void EnsureLoaded()
        {
            // While the game's Localization object doesn't exist yet, texts are served in English.
            // The name it returns is used unchanged as the file-name stem in Load.
            string language = Localization.instance != null ? Localization.instance.GetSelectedLanguage() : Fallback;
            // A null or empty name would otherwise produce a file named just ".txt" and an empty
            // language family. Treating it as English keeps the lookup chain valid.
            if (string.IsNullOrEmpty(language))
            {
                language = Fallback;
            }
            // The null check covers the first call. After that only a language change rebuilds, so
            // the files are read once per switch rather than once per text.
            if (_texts == null || language != _language)
            {
                // Load runs on whatever thread called Get and reads up to two files there, so the
                // first text requested after a switch waits for those reads.
                Load(language);
            }
        }

        /// <summary>
        /// Worked case for Portuguese_Brazilian. current is Portuguese_Brazilian.txt and english is
        /// English.txt. A key filled in both takes the Portuguese text. A key the Portuguese file
        /// lacks or leaves blank takes English.txt's text. A key blank in both takes the English
        /// text from Entries. For lang English, current and english are the same file.
        /// </summary>
        private static void Load(string lang)
        {
            // Set before the files are read, so the next EnsureLoaded treats this language as
            // loaded even when every text came from fallbacks, and it doesn't go back to disk on
            // each call.
            _language = lang;
            // Read even when lang is English, in which case it is the same file as current and
            // this layer adds nothing. An edit in English.txt also shows in any language whose
            // file lacks or blanks that key.
            Dictionary<string, string> english = ReadFile(Path.Combine(Folder, Fallback + ".txt"));
            // Tries the exact name first, then a file of the same family. The result is null when
            // neither exists or the folder can't be listed.
            string file = FindFile(lang);
            // ReadFile also returns null for an unreadable file, and Pick treats that the same as
            // a file without the key.
            Dictionary<string, string> current = file != null ? ReadFile(file) : null;
            // Only a missing file is reported, and English needs no message because its texts
            // always exist in the code. The message repeats whenever the game switches back to a
            // language without a file, because Load runs again then.
            if (file == null && lang != Fallback)
            {
                // The suggested path uses the exact reported name, so a file created there is
                // found by the exact check in FindFile on the next Load, without relying on the
                // family match.
                Plugin.Log.LogInfo("Sem tradução pro idioma '" + lang + "'. Pra traduzir, crie " +
                    Path.Combine(Folder, lang + ".txt") + " (copie o English.txt).");
            }

            // Uses the default comparer, which is case-sensitive; that is why Get must receive
            // keys spelled exactly as in Entries.
            _texts = new Dictionary<string, string>();
            // The key set comes only from the English column. Keys that exist only in a .txt file
            // are ignored, and every key in Entries always gets some text, because the last
            // fallback can't be null.
            foreach (string key in Defaults[Fallback].Keys)
            {
                // arquivo atual -> English.txt da pasta -> texto do código (que sempre existe)
                _texts[key] = Pick(current, key) ?? Pick(english, key) ?? Defaults[Fallback][key];
            }
        }

        /// <summary>
        /// Returns null, which sends the ?? chain in Load on to the next source, in three cases:
        /// the dictionary is null (file missing or unreadable), it lacks the key, or it holds only
        /// whitespace for the key. A line like "hover_talk =" with nothing after it can't blank a
        /// text out; it falls through to English.
        /// </summary>
        private static string Pick(Dictionary<string, string> dict, string key)
        {
            return dict != null && dict.TryGetValue(key, out string value) && !string.IsNullOrWhiteSpace(value) ? value : null;
        }

        /// <summary>Arquivo do idioma: translations/Idioma.txt, ou o primeiro do idioma pai (pt_BR cai em pt).</summary>
        private static string FindFile(string lang)
        {
            // Any exception from the path or directory calls ends as null, which Load handles the
            // same as having no file for this language.
            try
            {
                // The exact name wins even when a family match exists, so Portuguese_Brazilian.txt
                // serves Portuguese_Brazilian even if Portuguese_European.txt is also present.
                string exact = Path.Combine(Folder, lang + ".txt");
                if (File.Exists(exact))
                {
                    return exact;
                }

                // With no folder there is nothing to search. This is the state when Init never
                // managed to create it.
                if (!Directory.Exists(Folder))
                {
                    return null;
                }

                // The family is the part before the first underscore, or the whole name when there
                // is none. Portuguese_European with no file of its own gives Portuguese, which
                // matches Portuguese_Brazilian.txt. Spanish with no Spanish.txt gives Spanish,
                // which matches only files whose stem is Spanish or starts with Spanish_.
                string family = lang.Split('_')[0];
                // Directory.GetFiles lists only the top level, so the .padrao copies are never
                // candidates. Its order isn't guaranteed, so when two files share a family, which
                // one FirstOrDefault returns can vary. Both sides of the comparison ignore case.
                return Directory.GetFiles(Folder, "*.txt")
                    .FirstOrDefault(f => Path.GetFileNameWithoutExtension(f).Split('_')[0].Equals(family, StringComparison.OrdinalIgnoreCase));
            }
            catch
            {
                // Returning null makes Load fall back to English.txt and the built-in texts, and
                // makes it log the missing-translation message.
                return null;
            }
        }

        /// <summary>Lê um arquivo chave = texto. Linhas em branco e começando com # são ignoradas; \n vira quebra de linha.</summary>
        private static Dictionary<string, string> ReadFile(string path)
        {
            // Returns null for a missing path and for any read failure, so callers only need to
            // check for null. An existing file that is empty or holds only comments gives an empty
            // dictionary instead.
            try
            {
                // path is null when FindFile found nothing, and checking it here lets Load pass
                // FindFile's result straight through.
                if (path == null || !File.Exists(path))
                {
                    return null;
                }

                // When a key appears on several lines, the indexer below overwrites, so the last
                // line with that key wins.
                Dictionary<string, string> result = new Dictionary<string, string>();
                // ReadAllLines splits on both \n and \r\n line endings, so files saved by Windows
                // editors parse the same way. Using the same UTF-8 encoding as WriteFile keeps
                // accented Portuguese text intact on a round trip.
                foreach (string raw in File.ReadAllLines(path, new UTF8Encoding(false)))
                {
                    // Trimming first lets indented lines parse normally and makes a line of only
                    // spaces count as blank.
                    string line = raw.Trim();
                    // A # marks a comment only at the start of the trimmed line. A # inside a
                    // text, like the color code in terr_how_2_b, stays part of the text.
                    if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal))
                    {
                        continue;
                    }

                    // Splits at the first = only, so texts may contain = themselves. The line
                    // "vip_perk_tag = <color={0}>[{1}]</color> tag..." gives the key vip_perk_tag,
                    // and everything after the first = is the text.
                    int eq = line.IndexOf('=');
                    // eq is -1 when the line has no = at all and 0 when the key would be empty.
                    // Both kinds of line are skipped without any message.
                    if (eq <= 0)
                    {
                        continue;
                    }

                    // Key and text are both trimmed, so "  mail_from =  From: {0}  " yields
                    // mail_from and "From: {0}"; leading or trailing spaces in a text can't
                    // survive a file. A backslash followed by n becomes a real line break, which
                    // undoes WriteFile's escaping.
                    result[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim().Replace("\\n", "\n");
                }

                // The dictionary may be empty. Pick then finds nothing in it and the fallbacks
                // take over.
                return result;
            }
            catch
            {
                // A failed read of the .padrao copy also ends here, and Update then acts as if the
                // copy didn't exist.
                return null;
            }
        }

        /// <summary>
        /// Writes texts as a complete "key = text" file and replaces whatever was at path.
        /// Exceptions are not caught here; in Init they reach the catch that logs them. Lines
        /// follow the order in which the dictionary enumerates its pairs.
        /// </summary>
        private static void WriteFile(string path, Dictionary<string, string> texts)
        {
            StringBuilder sb = new StringBuilder();
            // Both header lines start with #, so ReadFile skips them. They state in English and
            // Portuguese the same escaping rule this method applies below.
            sb.AppendLine("# ValheimNPCs - translation file. Edit only the text after the '='. Use \\n for a new line.");
            // Every write regenerates both header lines, so they change in an existing file only
            // when Update decides to rewrite it.
            sb.AppendLine("# ValheimNPCs - arquivo de tradução. Edite só o texto depois do '='. Use \\n pra quebrar linha.");
            // Every pair becomes one line. A null text is written as empty, and Load later treats
            // an empty text as missing.
            foreach (KeyValuePair<string, string> kv in texts)
            {
                // Real line breaks become a backslash followed by n, so each entry stays on one
                // line. vault_hint has a line break in Entries; it is written escaped, and
                // ReadFile turns it back into a break. The spaces around = are only for
                // readability, and ReadFile trims them off.
                sb.AppendLine(kv.Key + " = " + (kv.Value ?? "").Replace("\n", "\\n"));
            }

            // UTF8Encoding(false) writes no byte order mark. WriteAllText creates the file or
            // truncates it, so nothing of the old content remains, even when fewer keys are
            // written.
            File.WriteAllText(path, sb.ToString(), new UTF8Encoding(false));
        }

        /// <summary>Atualiza um arquivo do padrão antigo: textos sem alteração entram os novos; alterados ou acrescentados continuam os do usuário.</summary>
        private static void Update(string path, Dictionary<string, string> texts, Dictionary<string, string> oldDefaults)
        {
            // A file that can't be read is treated as empty. Every key then counts as missing, and
            // the whole file is rewritten with the built-in texts.
            Dictionary<string, string> current = ReadFile(path) ?? new Dictionary<string, string>();
            // result gets only the keys of texts, the current built-in set for this language.
            // Lines whose keys the code doesn't have, and comment lines, are not carried over, so
            // a rewrite drops them. When nothing changes, the file isn't rewritten and keeps them.
            Dictionary<string, string> result = new Dictionary<string, string>();
            // Decides whether to rewrite, so a run with no new or differing built-in texts leaves
            // the file untouched.
            bool changed = false;
            foreach (KeyValuePair<string, string> kv in texts)
            {
                // A key the file lacks is filled with the built-in text and forces a rewrite.
                if (!current.TryGetValue(kv.Key, out string value))
                {
                    result[kv.Key] = kv.Value;
                    changed = true;
                    continue;
                }

                // mudou em relação ao padrão anterior = tradução/edição do usuário, fica
                result[kv.Key] = oldDefaults != null && oldDefaults.TryGetValue(kv.Key, out string old) && old != value ? value : kv.Value;
                // The rule above with numbers. Say the old copy has Send and the built-in text is
                // now Post. If the file says Send, it matches the copy, so Post is taken; it
                // differs, and the file is rewritten. If the file says Mandar, it differs from the
                // copy, so Mandar is kept and nothing changes. With no copy, or a key the copy
                // lacks, the built-in text is taken. Comparisons are exact, so a change in letter
                // case alone counts as an edit.
                if (result[kv.Key] != value)
                {
                    // One differing key is enough for the whole file to be rewritten with every
                    // key.
                    changed = true;
                }
            }

            if (changed)
            {
                // Writes result, so kept user texts and newly taken built-in texts land in the
                // file together.
                WriteFile(path, result);
            }
        }

        /// <summary>Monta os textos do código por idioma a partir das entradas (chave, inglês, português).</summary>
        private static Dictionary<string, Dictionary<string, string>> BuildDefaults()
        {
            // Both columns are filled from one key list, so English and Portuguese always have
            // exactly the same keys. This is what lets Load and Update treat the English key set
            // as the set of all keys.
            Dictionary<string, string> english = new Dictionary<string, string>();
            Dictionary<string, string> portuguese = new Dictionary<string, string>();
            // Each row needs at least three elements. A shorter one throws inside the type
            // initializer, and every later use of Translations then throws
            // TypeInitializationException for the rest of the process.
            foreach (string[] entry in Entries)
            {
                // A key repeated in Entries doesn't throw. The indexer keeps the last row's texts
                // for both languages.
                english[entry[0]] = entry[1];
                portuguese[entry[0]] = entry[2];
            }

            // The outer comparer ignores case, so Defaults["english"] finds the English column,
            // while the inner dictionaries keep the default, case-sensitive comparer. Adding a
            // language takes a new column in Entries and a new line here. Init then creates its
            // file, named after the key string.
            return new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase)
            {
                [Fallback] = english,
                ["Portuguese_Brazilian"] = portuguese
            };
        }

        /// <summary>
        /// Each row is key, English text, Brazilian Portuguese text. Texts with {0} or {1} are
        /// filled by F in argument order. Tags like &lt;b&gt; and &lt;color=...&gt; pass through
        /// this class untouched. A \n written inside these C# strings is already a real line break,
        /// which WriteFile escapes when saving. {nome} in life_greet_hint isn't a string.Format
        /// placeholder.
        /// </summary>
        private static readonly string[][] Entries =
        {
            new[] { "hover_talk", "Talk", "Conversar" },
            new[] { "hover_config", "Configure", "Configurar" },
            new[] { "hover_dress", "Dress", "Vestir" },

            new[] { "hammer_name", "NPC Hammer", "Martelo NPC" },
            new[] { "hammer_desc", "Places NPCs. Shift+E on an NPC configures it, Alt+E dresses it. Admins only.", "Coloca NPCs. Shift+E no NPC configura, Alt+E veste. Só admins." },
            new[] { "piece_desc", "An NPC. Shift+E to configure, Alt+E to dress.", "Um NPC. Shift+E pra configurar, Alt+E pra vestir." },

            new[] { "role_mail", "Postman", "Carteiro" },
            new[] { "mail_inbox", "Inbox ({0})", "Caixa de entrada ({0})" },
            new[] { "mail_send_tab", "Send", "Enviar" },
            new[] { "mail_from", "From: {0}", "De: {0}" },
            new[] { "mail_to", "To", "Para" },
            new[] { "mail_pick_player", "Choose who gets it", "Escolha quem vai receber" },
            new[] { "mail_no_players", "No other players registered yet (they need to join the server once).", "Nenhum outro jogador registrado ainda (ele precisa entrar no servidor uma vez)." },
            new[] { "mail_message", "Message", "Mensagem" },
            new[] { "mail_item", "Item (optional) — pick from your bag:", "Item (opcional) — escolha da sua bolsa:" },
            new[] { "mail_money", "{0} from the bank (optional)", "{0} do banco (opcional)" },
            new[] { "mail_fee", "Postage: {0} {1} (from the bank or the bag)", "Selo: {0} {1} (sai do banco ou da bolsa)" },
            new[] { "mail_icon", "Mail", "Correio" },
            new[] { "btn_send", "Send", "Enviar" },
            new[] { "btn_remove_item", "Remove item", "Tirar item" },

            new[] { "msg_rewards_mailed", "Your bag is full: the item rewards went to the mail.", "Bolsa cheia: os itens da recompensa foram pro correio." },
            new[] { "msg_no_space", "No space in your bag.", "Sem espaço na bolsa." },
            new[] { "msg_mail_no_player", "Choose who gets the letter.", "Escolha quem vai receber a carta." },
            new[] { "msg_mail_empty", "The letter is empty.", "A carta está vazia." },
            new[] { "msg_mail_full", "That player's mailbox is full.", "O correio desse jogador está cheio." },
            new[] { "msg_mail_sent", "Letter sent to {0}.", "Carta enviada pra {0}." },
            new[] { "msg_mail_new", "New letter from {0}! Pick it up at a postman.", "Carta nova de {0}! Retire num carteiro." },
            new[] { "msg_mail_money", "{0} went to your bank.", "{0} foi pro seu banco." },

            new[] { "waiting_server", "Waiting for the server... (the server needs ValheimNPCs installed)", "Aguardando o servidor... (o servidor precisa ter o ValheimNPCs)" },
            new[] { "lbl_name_size", "Size", "Letra" },
            new[] { "btn_default", "Default", "Padrão" },
            new[] { "lbl_name_color", "Color", "Cor" },

            new[] { "dialog_default", "Hail, traveler.", "Saudações, viajante." },
            new[] { "rewards", "Rewards", "Recompensas" },
            new[] { "quality", "quality {0}", "nível {0}" },
            new[] { "reward_xp", "{0} XP", "{0} de XP" },
            new[] { "msg_party_xp", "+{0} XP (party)", "+{0} de XP (grupo)" },
            new[] { "reward_skill", "+{0} {1}", "+{0} em {1}" },

            new[] { "status_active", "In progress", "Em andamento" },
            new[] { "status_ready", "Ready to turn in", "Pronta pra entregar" },

            new[] { "obj_kill", "Kill {0}", "Mate {0}" },
            new[] { "obj_collect", "Bring {0}", "Traga {0}" },
            new[] { "obj_talk", "Talk to {0}", "Fale com {0}" },
            new[] { "obj_deliver", "Take {0} to {1}", "Leve {0} para {1}" },
            new[] { "obj_explore", "Go to {0}", "Vá até {0}" },
            new[] { "obj_skill", "Reach {0} level {1}", "Chegue a {0} nível {1}" },
            new[] { "obj_craft", "Craft {0}", "Fabrique {0}" },
            new[] { "obj_build", "Build {0}", "Construa {0}" },
            new[] { "obj_cook", "Cook {0}", "Cozinhe {0}" },
            new[] { "obj_plant", "Plant {0}", "Plante {0}" },
            new[] { "obj_harvest", "Harvest {0}", "Colha {0}" },
            new[] { "obj_fish", "Catch {0}", "Pesque {0}" },
            new[] { "obj_tame", "Tame {0}", "Dome {0}" },
            new[] { "kind_main", "Main", "Principal" },
            new[] { "kind_side", "Side", "Secundária" },
            new[] { "kind_daily", "Daily", "Diária" },
            new[] { "kind_guild", "Guild", "Guilda" },
            new[] { "kind_event", "Event", "Evento" },
            new[] { "quest_steps", "Steps", "Passos" },
            new[] { "quest_objectives", "Objectives", "Objetivos" },
            new[] { "quest_now", "Now: {0}", "Agora: {0}" },
            new[] { "quest_now_short", "Now:", "Agora:" },
            new[] { "toast_ready", "Quest ready to turn in!", "Missão pronta pra entregar!" },
            new[] { "toast_ready_at", "Ready! Go back to {0}", "Pronta! Volte para {0}" },
            new[] { "btn_back", "Back", "Voltar" },
            new[] { "btn_accept_story", "I accept", "Aceito" },
            new[] { "btn_deliver_items", "Deliver items", "Entregar itens" },

            new[] { "cfg_page_general", "General", "Geral" },
            new[] { "cfg_page_life", "Routine", "Rotina" },

            new[] { "cfg_shop_hint", "Items: loja/{0} in the world folder (an example is created when someone opens the shop).", "Itens: loja/{0} na pasta do mundo (um exemplo é criado quando alguém abre a loja)." },
            new[] { "role_shop", "Merchant", "Mercador" },
            new[] { "role_board", "Order board", "Quadro de pedidos" },
            new[] { "role_travel", "Carter", "Carroceiro" },
            new[] { "role_transmog", "Transmog", "Transmog" },
            new[] { "role_guard", "Guard", "Guarda" },
            new[] { "lbl_body", "Body", "Corpo" },
            new[] { "lbl_race", "Race", "Raça" },
            new[] { "race_none", "None", "Nenhuma" },
            new[] { "race_any", "Any race", "Qualquer raça" },
            new[] { "race_pick", "Choose the race", "Escolha a raça" },
            new[] { "race_hint", "Click a race to add it, click again to remove it. With more than one, any of them can do it.", "Clique numa raça pra pôr e de novo pra tirar. Com mais de uma, qualquer uma delas pode fazer." },
            new[] { "access_race", "Race", "Raça" },
            new[] { "qe_req_race", "Race", "Raça" },
            new[] { "msg_npc_race_only", "Only for: {0}.", "Só para: {0}." },
            new[] { "msg_quest_race", "This quest is for another race.", "Essa missão é de outra raça." },
            new[] { "reason_race", "only {0}", "só {0}" },
            new[] { "body_human", "Human", "Humano" },
            new[] { "body_pick", "Choose the body", "Escolha o corpo" },
            new[] { "body_tab_creatures", "Creatures", "Criaturas" },
            new[] { "picker_more", "+{0} more: type in the search to find them", "+{0} a mais: digite na busca pra achar" },
            new[] { "body_tab_items", "Items", "Itens" },
            new[] { "lbl_scale", "Size", "Tamanho" },
            new[] { "body_hint", "With a creature or item body the clothes (Alt+E) don't show, and he only walks and wanders (sitting, working and sleeping use the human body). As a guard a creature fights with its own attack (an item body doesn't fight).", "Com corpo de criatura ou de item a roupa (Alt+E) não aparece, e ele só anda e passeia (sentar, trabalhar e dormir são do corpo humano). Como guarda a criatura luta com o próprio ataque (corpo de item não luta)." },

            new[] { "g_tab_crest", "Crest", "Brasão" },
            new[] { "btn_crest_edit", "Edit crest", "Editar brasão" },
            new[] { "tm_preview_on", "Preview (not paid yet)", "Prévia (ainda não pago)" },
            new[] { "crest_title", "Guild crest", "Brasão da guilda" },
            new[] { "crest_hint_leader", "Make your guild's crest: background, pattern and symbol. It shows on the guild banners, on the guild cape and on the war banner.", "Monte o brasão da sua guilda: fundo, padrão e símbolo. Ele aparece nos banners da guilda, na capa da guilda e no estandarte da guerra." },
            new[] { "crest_hint_member", "Only the leader edits the crest. It shows on the guild banners, on the guild cape and on the war banner.", "Só o líder edita o brasão. Ele aparece nos banners da guilda, na capa da guilda e no estandarte da guerra." },
            new[] { "crest_cape", "Guild cape: {0} {1} (your money). It becomes an appearance at the Transmog NPC.", "Capa da guilda: {0} {1} (seu dinheiro). Vira uma aparência no NPC de Transmog." },
            new[] { "crest_cape_owned", "you have it", "você já tem" },
            new[] { "crest_cape_guest", "guests can't buy it", "convidado não compra" },
            new[] { "crest_buy_at_npc", "The guild cape and the guild banners are bought in the Guild shop, at the guild NPC.", "A capa e os banners da guilda são comprados na Loja da guilda, no NPC de guilda." },
            new[] { "btn_guild_shop", "Guild shop", "Loja da guilda" },
            new[] { "shop_guild_title", "Guild shop", "Loja da guilda" },
            new[] { "shop_guild_hint", "Everything here carries your guild's crest.", "Tudo aqui leva o brasão da sua guilda." },
            new[] { "shop_guild_no_crest", "Your guild has no crest yet: the leader makes it in the Crest tab (until then, a default one is used).", "Sua guilda ainda não tem brasão: o líder monta na aba Brasão (até lá vai um padrão)." },
            new[] { "shop_guild_leader_only", "only the leader buys", "só o líder compra" },
            new[] { "crest_banners", "Guild banner: unlocking costs {0} {1} from the guild bank (once, the leader). After that the leader and the ranks with the Build guild items permission build as many as they want with the hammer.", "Banner da guilda: liberar custa {0} {1} do banco da guilda (uma vez só, o líder). Depois o líder e os cargos com a permissão Construir itens da guilda constroem quantos quiserem com o martelo." },
            new[] { "crest_bg", "Background", "Fundo" },
            new[] { "crest_pattern", "Pattern", "Padrão" },
            new[] { "crest_pattern_color", "Pattern color", "Cor do padrão" },
            new[] { "crest_symbol", "Symbol", "Símbolo" },
            new[] { "crest_symbol_none", "None", "Nenhum" },
            new[] { "crest_symbol_size", "Symbol size", "Tamanho do símbolo" },
            new[] { "crest_symbol_color", "Symbol color", "Cor do símbolo" },
            new[] { "btn_crest_save", "Save crest", "Salvar brasão" },
            new[] { "btn_crest_reset", "Undo changes", "Desfazer" },
            new[] { "msg_crest_leader", "Only the guild leader can do that.", "Só o líder da guilda pode fazer isso." },
            new[] { "msg_crest_saved", "Crest saved!", "Brasão salvo!" },
            new[] { "crest_banner_unlocked", "Guild banner unlocked: the leader and the ranks with the Build guild items permission build as many as they want with the hammer (search \"banner\" in the filter).", "Banner da guilda liberado: o líder e os cargos com a permissão Construir itens da guilda constroem quantos quiserem com o martelo (procura \"banner\" no filtro)." },
            new[] { "msg_banner_owned", "Your guild already has the banner unlocked.", "Sua guilda já liberou o banner." },
            new[] { "msg_banner_bought", "Guild banner unlocked! Build as many as you want with the hammer.", "Banner da guilda liberado! Constrói quantos quiser com o martelo." },
            new[] { "msg_cape_bought", "Guild cape bought! Use it at the Transmog NPC.", "Capa da guilda comprada! Use no NPC de Transmog." },
            new[] { "glog_banner", "{0} unlocked the guild banner ({1})", "{0} liberou o banner da guilda ({1})" },
            new[] { "banner_name", "Guild banner", "Banner da guilda" },
            new[] { "standard_name", "Guild standard", "Estandarte da guilda" },
            new[] { "flag_name", "Great guild flag", "Grande bandeira da guilda" },
            new[] { "banner_desc", "Shows your guild's crest. Built by the leader and the ranks with the Build guild items permission, after unlocking it at the guild NPC. Gives +1 comfort (like the game banners).", "Mostra o brasão da sua guilda. Constroem o líder e os cargos com a permissão Construir itens da guilda, depois de liberar no NPC de guilda. Dá +1 de conforto (igual aos estandartes do jogo)." },

            new[] { "tm_title", "Transmog", "Transmog" },
            new[] { "cost_transmog", "Each appearance change costs {0} {1} (bank first, then the bag). Removing is free.", "Cada troca de aparência custa {0} {1} (banco primeiro, depois a bolsa). Tirar é grátis." },
            new[] { "tm_vip_only", "Transmog is for VIP {0} or higher. You can look, but only the guild cape can be applied.", "Transmog é pra VIP {0} ou maior. Dá pra olhar, mas só a capa da guilda pode ser aplicada." },
            new[] { "tm_nothing", "Equip armor, a cape or a weapon to change its look.", "Equipe armadura, capa ou arma pra trocar a aparência." },
            new[] { "tm_look_own", "its own look", "aparência própria" },
            new[] { "tm_look_as", "looks like: {0}", "parece: {0}" },
            new[] { "tm_tooltip", "Transmog: looks like {0}", "Transmog: parece {0}" },
            new[] { "tm_tooltip_hidden", "Transmog: hidden (doesn't show on the body)", "Transmog: escondida (não aparece no corpo)" },
            new[] { "tm_wardrobe_hint", "Your collection: {0} looks. Every armor, cape and weapon that goes through your bag unlocks its look (same type only; weapons of the same skill).", "Sua coleção: {0} aparências. Toda armadura, capa e arma que passa pela sua bolsa libera a aparência dela (só do mesmo tipo; arma da mesma habilidade)." },
            new[] { "tm_none_fit", "No look in your collection fits this piece yet.", "Nenhuma aparência da sua coleção serve pra essa peça ainda." },
            new[] { "btn_tm_apply", "Apply look ({0} {1})", "Aplicar aparência ({0} {1})" },
            new[] { "tm_slot_helmet", "Helmet", "Capacete" },
            new[] { "tm_slot_chest", "Chest", "Peito" },
            new[] { "tm_slot_legs", "Legs", "Pernas" },
            new[] { "tm_slot_shoulder", "Cape", "Capa" },
            new[] { "tm_slot_utility", "Belt", "Cinto" },
            new[] { "tm_slot_right", "Right hand", "Mão direita" },
            new[] { "tm_slot_left", "Left hand", "Mão esquerda" },
            new[] { "tm_tab_look", "Look", "Aparência" },
            new[] { "tm_tab_color", "Color", "Cor" },
            new[] { "tm_original", "Original", "Original" },
            new[] { "btn_tm_original", "Back to the original (free)", "Voltar pro original (grátis)" },
            new[] { "tm_hidden", "Hidden", "Escondida" },
            new[] { "btn_tm_hide", "Hide this piece (free)", "Esconder a peça (grátis)" },
            new[] { "tm_presets", "Ready colors", "Cores prontas" },
            new[] { "tm_recent", "Last used", "Últimas usadas" },
            new[] { "tm_tab_normal", "Looks", "Aparências" },
            new[] { "tm_tab_guild", "Guild capes", "Capas da guilda" },
            new[] { "tm_guild_cape_of", "Guild · {0}", "Guilda · {0}" },
            new[] { "tm_hooded", "{0} with hood", "{0} com capuz" },
            new[] { "msg_tm_denied", "You can't use that look.", "Você não pode usar essa aparência." },
            new[] { "msg_tm_done", "Look changed!", "Aparência trocada!" },
            new[] { "cost_tint", "Each color costs {0} {1}.", "Cada cor custa {0} {1}." },
            new[] { "tm_color_hint", "The color turns the piece to the chosen tone keeping its details. Everyone sees it. Armor drawn straight on the skin (some chests and pants) doesn't change.", "A cor leva a peça pro tom escolhido mantendo os detalhes. Todo mundo vê. Armadura desenhada direto na pele (alguns peitorais e calças) não muda." },
            new[] { "btn_tm_color_apply", "Apply color ({0} {1})", "Aplicar cor ({0} {1})" },
            new[] { "btn_tm_color_clear", "Remove color", "Tirar cor" },
            new[] { "msg_tint_done", "Color changed!", "Cor trocada!" },

            new[] { "crest_p_plain", "Plain", "Liso" },
            new[] { "crest_p_pale_half", "Per pale", "Metade vertical" },
            new[] { "crest_p_fess_half", "Per fess", "Metade horizontal" },
            new[] { "crest_p_quarterly", "Quarterly", "Esquartelado" },
            new[] { "crest_p_pale", "Pale", "Pala" },
            new[] { "crest_p_fess", "Fess", "Faixa" },
            new[] { "crest_p_cross", "Cross", "Cruz" },
            new[] { "crest_p_saltire", "Saltire", "Aspa (X)" },
            new[] { "crest_p_bend", "Bend", "Banda" },
            new[] { "crest_p_bend_sinister", "Bend sinister", "Contrabanda" },
            new[] { "crest_p_chevron", "Chevron", "Asna" },
            new[] { "crest_p_chief", "Chief", "Chefe" },
            new[] { "crest_p_base", "Base", "Campanha" },
            new[] { "crest_p_bordure", "Bordure", "Bordadura" },
            new[] { "crest_p_paly", "Paly", "Palado" },
            new[] { "crest_p_barry", "Barry", "Faixado" },
            new[] { "crest_p_bendy", "Bendy", "Bandado" },
            new[] { "crest_p_checky", "Checky", "Xadrezado" },
            new[] { "crest_p_gyronny", "Gyronny", "Gironado" },
            new[] { "crest_p_pile", "Pile", "Pira" },
            new[] { "crest_s_horse_head", "Horse head", "Cabeça de cavalo" },
            new[] { "crest_s_horse_rearing", "Rearing horse", "Cavalo empinado" },
            new[] { "crest_s_pegasus", "Pegasus", "Pégaso" },
            new[] { "crest_s_unicorn", "Unicorn", "Unicórnio" },
            new[] { "crest_s_wolf_head", "Wolf head", "Cabeça de lobo" },
            new[] { "crest_s_wolf_face", "Wolf face", "Lobo de frente" },
            new[] { "crest_s_wolf_mask", "Wolf mask", "Máscara de lobo" },
            new[] { "crest_s_wolf_moon", "Wolf and moon", "Lobo na lua" },
            new[] { "crest_s_wolf_wild", "Wild wolf", "Lobo selvagem" },
            new[] { "crest_s_wolf_rampant", "Rampant wolf", "Lobo em pé" },
            new[] { "crest_s_bear_rampant", "Rampant bear", "Urso em pé" },
            new[] { "crest_s_bear_head", "Bear head", "Cabeça de urso" },
            new[] { "crest_s_bear_paw", "Bear paw", "Pata de urso" },
            new[] { "crest_s_boar", "Boar", "Javali" },
            new[] { "crest_s_lion_rampant", "Rampant lion", "Leão em pé" },
            new[] { "crest_s_lion_crowned", "Crowned lion", "Leão coroado" },
            new[] { "crest_s_lion_roar", "Roaring lion", "Leão rugindo" },
            new[] { "crest_s_dragon_head", "Dragon head", "Cabeça de dragão" },
            new[] { "crest_s_dragon_wings", "Winged dragon", "Dragão alado" },
            new[] { "crest_s_wyvern", "Wyvern", "Serpe" },
            new[] { "crest_s_dragon_serpent", "Serpent dragon", "Dragão serpente" },
            new[] { "crest_s_dragon_coil", "Coiled dragon", "Dragão enrolado" },
            new[] { "crest_s_dragon_ring", "Dragon ring", "Anel de dragão" },
            new[] { "crest_s_twin_dragons", "Twin dragons", "Dragões gêmeos" },
            new[] { "crest_s_ouroboros", "Ouroboros", "Ouroboros" },
            new[] { "crest_s_griffin", "Griffin", "Grifo" },
            new[] { "crest_s_phoenix", "Phoenix", "Fênix" },
            new[] { "crest_s_eagle", "Eagle", "Águia" },
            new[] { "crest_s_eagle_double", "Double eagle", "Águia de duas cabeças" },
            new[] { "crest_s_hawk", "Hawk", "Falcão" },
            new[] { "crest_s_raven", "Raven", "Corvo" },
            new[] { "crest_s_raven_flight", "Flying raven", "Corvo voando" },
            new[] { "crest_s_raven_head", "Raven head", "Cabeça de corvo" },
            new[] { "crest_s_stag_head", "Stag head", "Cabeça de cervo" },
            new[] { "crest_s_stag_skull", "Stag skull", "Crânio de cervo" },
            new[] { "crest_s_stag_running", "Running stag", "Cervo correndo" },
            new[] { "crest_s_antlers", "Antlers", "Chifres" },
            new[] { "crest_s_ram_skull", "Ram skull", "Crânio de carneiro" },
            new[] { "crest_s_bull_skull", "Bull skull", "Crânio de touro" },
            new[] { "crest_s_bat", "Bat", "Morcego" },
            new[] { "crest_s_spider", "Spider", "Aranha" },
            new[] { "crest_s_serpent_knot", "Serpent knot", "Nó de serpente" },
            new[] { "crest_s_yggdrasil", "Yggdrasil", "Yggdrasil" },
            new[] { "crest_s_tree_circle", "Tree of life", "Árvore da vida" },
            new[] { "crest_s_tree_oak", "Oak", "Carvalho" },
            new[] { "crest_s_lotus", "Lotus", "Lótus" },
            new[] { "crest_s_mountains", "Mountains", "Montanhas" },
            new[] { "crest_s_castle", "Castle", "Castelo" },
            new[] { "crest_s_tower", "Tower", "Torre" },
            new[] { "crest_s_flame", "Flame", "Chama" },
            new[] { "crest_s_fire_rune", "Fire rune", "Runa de fogo" },
            new[] { "crest_s_spirit_flame", "Spirit flame", "Chama espiritual" },
            new[] { "crest_s_snowflake", "Snowflake", "Floco de neve" },
            new[] { "crest_s_wave", "Wave", "Onda" },
            new[] { "crest_s_wind", "Wind", "Vento" },
            new[] { "crest_s_sun", "Sun", "Sol" },
            new[] { "crest_s_black_sun", "Black sun", "Sol negro" },
            new[] { "crest_s_crescent", "Moon and star", "Lua e estrela" },
            new[] { "crest_s_crescent_branch", "Moon and branch", "Lua e ramo" },
            new[] { "crest_s_moon_swirl", "Moon swirl", "Lua em espiral" },
            new[] { "crest_s_triple_moon", "Triple moon", "Lua tripla" },
            new[] { "crest_s_star", "North star", "Estrela do norte" },
            new[] { "crest_s_star8", "Eight-point star", "Estrela de oito pontas" },
            new[] { "crest_s_sigil_star", "Star sigil", "Selo estelar" },
            new[] { "crest_s_compass", "Compass", "Rosa dos ventos" },
            new[] { "crest_s_crystal", "Crystal", "Cristal" },
            new[] { "crest_s_valknut", "Valknut", "Valknut" },
            new[] { "crest_s_triquetra", "Triquetra", "Triquetra" },
            new[] { "crest_s_triskele", "Triskele", "Triskele" },
            new[] { "crest_s_triskele_knot", "Spiral knot", "Nó espiral" },
            new[] { "crest_s_spiral", "Spiral", "Espiral" },
            new[] { "crest_s_swirl", "Swirl", "Redemoinho" },
            new[] { "crest_s_knot_circle", "Knot circle", "Nó em círculo" },
            new[] { "crest_s_knot_diamond", "Knot diamond", "Nó em losango" },
            new[] { "crest_s_knot_endless", "Endless knot", "Nó sem fim" },
            new[] { "crest_s_knot_star", "Knot star", "Estrela de nó" },
            new[] { "crest_s_knot_hexagram", "Knot hexagram", "Hexagrama de nó" },
            new[] { "crest_s_knot_heart", "Knot heart", "Coração de nó" },
            new[] { "crest_s_infinity", "Infinity knot", "Nó infinito" },
            new[] { "crest_s_knot_triangle", "Knot triangle", "Triângulo com nó" },
            new[] { "crest_s_triangle_circle", "Triangle and circle", "Triângulo e círculo" },
            new[] { "crest_s_vegvisir", "Vegvísir", "Vegvísir" },
            new[] { "crest_s_bindrune", "Bindrune", "Runa ligada" },
            new[] { "crest_s_runes", "Runes", "Runas" },
            new[] { "crest_s_rune_knot", "Rune knot", "Nó rúnico" },
            new[] { "crest_s_rune_diamond", "Rune diamond", "Losango rúnico" },
            new[] { "crest_s_rune_arch", "Rune arch", "Arco rúnico" },
            new[] { "crest_s_runestone", "Runestone", "Pedra rúnica" },
            new[] { "crest_s_celtic_cross", "Celtic cross", "Cruz celta" },
            new[] { "crest_s_pentagram", "Pentagram", "Pentagrama" },
            new[] { "crest_s_eye", "Eye", "Olho" },
            new[] { "crest_s_hourglass", "Hourglass", "Ampulheta" },
            new[] { "crest_s_lyre", "Lyre", "Lira" },
            new[] { "crest_s_thorns", "Thorn ring", "Anel de espinhos" },
            new[] { "crest_s_axes", "Crossed axes", "Machados cruzados" },
            new[] { "crest_s_swords", "Crossed swords", "Espadas cruzadas" },
            new[] { "crest_s_sword_circle", "Sword and ring", "Espada no círculo" },
            new[] { "crest_s_sword_winged", "Winged sword", "Espada alada" },
            new[] { "crest_s_double_axe", "Double axe", "Machado duplo" },
            new[] { "crest_s_mjolnir", "Mjölnir", "Mjölnir" },
            new[] { "crest_s_bow", "Bow", "Arco" },
            new[] { "crest_s_crossbow", "Crossbow", "Besta" },
            new[] { "crest_s_trident", "Trident", "Tridente" },
            new[] { "crest_s_helm", "Helm", "Elmo" },
            new[] { "crest_s_helm_horned", "Horned helm", "Elmo com chifres" },
            new[] { "crest_s_helm_viking", "Viking helm", "Elmo viking" },
            new[] { "crest_s_helm_winged", "Winged helm", "Elmo alado" },
            new[] { "crest_s_shield_knot", "Knot shield", "Escudo com nó" },
            new[] { "crest_s_crown", "Crown", "Coroa" },
            new[] { "crest_s_crown_royal", "Royal crown", "Coroa real" },
            new[] { "crest_s_crown_spikes", "Spiked crown", "Coroa de pontas" },
            new[] { "crest_s_fleur", "Fleur-de-lis", "Flor-de-lis" },
            new[] { "crest_s_cross_pattee", "Cross pattée", "Cruz pátea" },
            new[] { "crest_s_cross_ornate", "Ornate cross", "Cruz ornada" },
            new[] { "crest_s_wings_gem", "Winged gem", "Gema alada" },
            new[] { "crest_s_wings_knot", "Winged knot", "Nó alado" },
            new[] { "crest_s_horned_sigil", "Horned sigil", "Selo com chifres" },
            new[] { "crest_s_bat_sigil", "Bat sigil", "Selo de morcego" },

            new[] { "dlg_bye", "Farewell.", "Até mais." },
            new[] { "dlg_cat_main", "Main quests", "Missões principais" },
            new[] { "dlg_cat_side", "Side quests", "Missões secundárias" },
            new[] { "dlg_cat_daily", "Daily quests", "Missões diárias" },
            new[] { "dlg_cat_guild", "Guild quests", "Missões da guilda" },
            new[] { "dlg_cat_new", "{0} new", "{0} novas" },
            new[] { "dlg_cat_doing", "{0} in progress", "{0} em andamento" },

            new[] { "lbl_position", "Position", "Posição" },
            new[] { "btn_here", "Here", "Aqui" },
            new[] { "lbl_position_hint", "(empty = where you are)", "(vazio = onde você está)" },
            new[] { "dlg_not_now", "Not now.", "Agora não." },
            new[] { "dlg_thanks", "Thank you! I won't forget this.", "Obrigado! Não vou esquecer disso." },

            new[] { "travel_title", "Where to?", "Pra onde vai?" },
            new[] { "travel_none", "This carter has no routes yet.", "Esse carroceiro ainda não tem rotas." },
            new[] { "travel_gone", "Unavailable (the carter there is gone)", "Indisponível (o carroceiro de lá sumiu)" },
            new[] { "travel_to_npc", "Carter  ·  {0}", "Carroceiro  ·  {0}" },
            new[] { "travel_to_place", "Place  ·  {0}", "Lugar  ·  {0}" },
            new[] { "travel_free", "Free", "Grátis" },
            new[] { "btn_travel", "Travel", "Viajar" },
            new[] { "msg_travel_go", "On the way to {0}...", "Indo pra {0}..." },
            new[] { "msg_travel_metal", "The carter won't take ore or metal (anything that can't go through a portal).", "O carroceiro não leva minério nem metal (o que não passa no portal)." },
            new[] { "msg_travel_bad", "That route doesn't exist anymore.", "Essa rota não existe mais." },
            new[] { "msg_travel_far", "Get closer to the carter.", "Chega mais perto do carroceiro." },
            new[] { "msg_travel_no_npcs", "No other carter yet. Place another NPC with the Carter function first.", "Nenhum outro carroceiro ainda. Coloca outro NPC com a função Carroceiro primeiro." },
            new[] { "lbl_travel", "Routes (players choose with keys 1 to 9)", "Rotas (o jogador escolhe com as teclas 1 a 9)" },
            new[] { "lbl_travel_place", "Place name", "Nome do lugar" },
            new[] { "btn_travel_npc", "Another carter", "Outro carroceiro" },
            new[] { "btn_travel_here", "Where I'm standing", "Aqui onde estou" },
            new[] { "travel_place_n", "Place {0}", "Lugar {0}" },
            new[] { "travel_edit_none", "No routes. Add another carter or stand somewhere and use \"Where I'm standing\".", "Sem rotas. Adiciona outro carroceiro ou fica num lugar e usa \"Aqui onde estou\"." },
            new[] { "travel_kind_npc", "Carter", "Carroceiro" },
            new[] { "travel_kind_place", "Place", "Lugar" },
            new[] { "lbl_price", "Price", "Preço" },

            new[] { "life_spots", "Where the NPC stays", "Onde o NPC fica" },
            new[] { "life_day", "Day spot", "Lugar do dia" },
            new[] { "life_night", "Night spot", "Lugar da noite" },
            new[] { "life_here_npc", "Where he is", "Onde ele está" },
            new[] { "life_here_me", "Where I am", "Onde eu estou" },
            new[] { "life_day_unset", "not set: he stays where he was placed", "não definido: fica onde foi colocado" },
            new[] { "life_night_unset", "not set: stays at the day spot", "não definido: fica no lugar do dia" },
            new[] { "life_preset_always", "Always open", "Sempre aberto" },
            new[] { "life_preset_day", "Day (6h-18h)", "Dia (6h-18h)" },
            new[] { "life_preset_night", "Night (18h-6h)", "Noite (18h-6h)" },
            new[] { "life_preset_late", "8h-22h", "8h-22h" },
            new[] { "life_auto_found", "Around his spot: {0} seats, {1} work stations, {2} fires, {3} beds.", "Em volta do lugar dele: {0} assentos, {1} bancadas/estações, {2} fogueiras, {3} camas." },
            new[] { "life_st", "Now ({0}): {1} found, {2} he can use.", "Agora ({0}): {1} encontrado(s), {2} dá pra usar." },
            new[] { "life_st_sleep", "time to sleep: beds", "hora de dormir: camas" },
            new[] { "life_st_day", "day: seats, stations and fires", "dia: assentos, estações e fogueiras" },
            new[] { "life_st_going", "He's on his way.", "Ele está indo." },
            new[] { "life_st_doing", "He's using it.", "Ele está usando." },
            new[] { "life_st_nobed", "Put a bed within the radius (of the night spot, if there is one).", "Coloque uma cama dentro do raio (do lugar da noite, se tiver)." },
            new[] { "life_st_none", "Nothing to use within the radius.", "Nada pra usar dentro do raio." },
            new[] { "life_st_taken", "Someone is using them.", "Alguém está usando." },
            new[] { "life_st_blocked", "No free side to get to them (wall or other piece right next to them).", "Sem lado livre pra chegar (parede ou outra peça encostada)." },
            new[] { "life_guard", "Guard: the area he watches", "Guarda: a área que ele vigia" },
            new[] { "life_guard_area", "Area", "Área" },
            new[] { "life_guard_radius", "Radius", "Raio" },
            new[] { "life_guard_terr", "Territory", "Território" },
            new[] { "life_guard_hint", "He runs after hostile mobs that get into the area (radius around his day spot, or the whole territory his spot is in) and fights with the weapon he wears (Alt+E); with a bow he shoots. He never dies. With nothing to fight he trains on training dummies (melee) or archery targets (bow) and patrols. He never attacks players, tamed animals or bosses.", "Ele corre atrás de mob hostil que entrar na área (raio em volta do lugar do dia, ou o território inteiro onde o lugar dele está) e luta com a arma que estiver vestindo (Alt+E); com arco ele atira. Ele não morre. Sem nada pra brigar, treina no boneco de treino (arma de mão) ou no alvo de arco e flecha (arco) e patrulha. Nunca ataca jogador, bicho domado nem chefe." },
            new[] { "life_guard_noterr", "His spot isn't inside a territory: he watches the radius instead.", "O lugar dele não está dentro de um território: ele vigia o raio." },
            new[] { "life_auto_hint_off", "Turn it on and he sits, works, warms up by the fire and sleeps (at night or while closed) by himself, using the pieces above.", "Liga e ele senta, trabalha, se esquenta na fogueira e dorme (de noite ou enquanto está fechado) sozinho, usando as peças acima." },
            new[] { "life_wander", "Walks around", "Passeia em volta" },
            new[] { "life_stay", "stays still", "fica parado" },
            new[] { "life_auto", "Use what's nearby (automatic)", "Usar o que tiver por perto (automático)" },
            new[] { "life_auto_on", "On", "Ligado" },
            new[] { "life_auto_off", "Off", "Desligado" },
            new[] { "life_auto_radius", "Within", "Até" },
            new[] { "life_auto_hint", "He goes by himself after a few seconds (not while this window is open): sits, works, warms up by lit fires and sleeps in a bed at night (22h-6h) or while closed. He walks around walls, never takes a place someone is using, and takes a short break between one and the other.", "Ele vai sozinho depois de alguns segundos (não enquanto esta janela estiver aberta): senta, trabalha, se esquenta na fogueira acesa e dorme numa cama de noite (22h-6h) ou enquanto está fechado. Anda contornando parede, nunca pega lugar que alguém está usando e dá uma pausa entre uma coisa e outra." },
            new[] { "life_hours", "Opening hours (game time)", "Horário de funcionamento (hora do jogo)" },
            new[] { "life_open", "Opens", "Abre" },
            new[] { "clock", "Day {0} · {1}", "Dia {0} · {1}" },
            new[] { "life_close", "Closes", "Fecha" },
            new[] { "life_always", "Same hour on both = always open.", "Mesma hora nos dois = sempre aberto." },
            new[] { "life_hours_hint", "Open from {0}h to {1}h. Closed, he goes to the night spot and only admins can use him.", "Aberto das {0}h às {1}h. Fechado, ele vai pro lugar da noite e só admin consegue usar." },
            new[] { "life_idle", "Animation when standing still", "Animação parado" },
            new[] { "life_greet", "Greeting when someone gets close", "Fala quando alguém chega perto" },
            new[] { "life_greet_hint", "{nome} becomes the player's name. Empty = says nothing. Example: Hello, {nome}! Need something?", "{nome} vira o nome do jogador. Vazio = não fala nada. Exemplo: Olá, {nome}! Precisa de algo?" },
            new[] { "idle_none", "Nothing", "Nenhuma" },
            new[] { "idle_sit", "Sit", "Sentar" },
            new[] { "idle_relax", "Relax", "Relaxar" },
            new[] { "idle_kneel", "Kneel", "Ajoelhar" },
            new[] { "idle_rest", "Lie down", "Deitar" },
            new[] { "idle_dance", "Dance", "Dançar" },
            new[] { "idle_point", "Point", "Apontar" },
            new[] { "idle_cheer", "Cheer", "Comemorar" },
            new[] { "idle_flex", "Flex", "Músculo" },
            new[] { "idle_wave", "Wave", "Acenar" },
            new[] { "idle_vibe", "Vibe", "Curtir som" },
            new[] { "idle_headbang", "Headbang", "Headbang" },
            new[] { "life_greet_anim", "Gesture when greeting", "Gesto ao cumprimentar" },
            new[] { "life_greet_anim_hint", "Plays together with the greeting. If he's sitting, dancing etc., he stops, does the gesture and goes back.", "Faz junto com a fala. Se ele estiver sentado, dançando etc., ele para, faz o gesto e depois volta." },
            new[] { "greet_bow", "Bow", "Reverência" },
            new[] { "greet_thumbsup", "Thumbs up", "Joinha" },
            new[] { "greet_comehere", "Come here", "Chamar" },
            new[] { "greet_laugh", "Laugh", "Rir" },
            new[] { "greet_blowkiss", "Blow kiss", "Mandar beijo" },
            new[] { "greet_challenge", "Challenge", "Desafiar" },
            new[] { "greet_toast", "Toast", "Brindar" },
            new[] { "npc_closed", "Closed. Come back at {0}.", "Fechado. Volte às {0}." },
            new[] { "msg_quest_condition", "You don't meet this quest's requirements.", "Você não cumpre os requisitos dessa missão." },
            new[] { "msg_quest_not_today", "This quest isn't available today.", "Essa missão não está disponível hoje." },
            new[] { "qe_pick_quest", "Choose a quest", "Escolha uma missão" },
            new[] { "qe_extra", "Draw and dialog", "Sorteio e diálogo" },
            new[] { "qe_pool", "Daily draw", "Sorteio do dia" },
            new[] { "qe_hidden", "Hidden (only via answer)", "Oculta (só por resposta)" },
            new[] { "qe_extra_hint", "Daily draw: among this NPC's draw quests, only a few show up each day (config MissoesSorteadasPorDia). Hidden: doesn't show in the list, only opens from an answer of another quest.", "Sorteio do dia: das missões de sorteio desse NPC, só algumas aparecem por dia (config MissoesSorteadasPorDia). Oculta: não aparece na lista, só abre pela resposta de outra missão." },
            new[] { "qe_choices", "Player answers", "Respostas do jogador" },
            new[] { "qe_add_choice", "Add answer", "Adicionar resposta" },
            new[] { "qe_choice_default", "I'll help!", "Eu ajudo!" },
            new[] { "qe_choices_hint", "With answers the card shows them instead of 'I accept'. After the arrow: a quest ID (accepts it, can be a hidden one), @text (the NPC answers that) or fim (closes).", "Com respostas o cartão mostra elas no lugar do 'Aceito'. Depois da seta: ID de uma missão (aceita ela, pode ser oculta), @texto (o NPC responde isso) ou fim (fecha)." },
            new[] { "qe_conditions", "Conditions", "Condições" },
            new[] { "qe_add_condition", "Add condition", "Adicionar condição" },
            new[] { "qe_conditions_hint", "dado key value (character data), chave global_key, chavejogador key, habilidade Swords 20, or keys registered by other mods (raca, profissao, estacao...).", "dado chave valor (dado do personagem), chave chave_global, chavejogador chave, habilidade Swords 20, ou chaves registradas por outros mods (raca, profissao, estacao...)." },

            new[] { "shop_hint", "Few in stock = more expensive; full stock = cheaper. The bars show the price over the last 24 hours.", "Pouco estoque = mais caro; estoque cheio = mais barato. As barras mostram o preço nas últimas 24 horas." },
            new[] { "shop_empty", "This merchant has nothing yet.", "Esse mercador ainda não tem nada." },
            new[] { "shop_sale", "DEAL -{0}%", "PROMOÇÃO -{0}%" },
            new[] { "shop_locked", "locked", "bloqueado" },
            new[] { "shop_unlock_boss", "Unlocks after defeating {0}", "Libera ao derrotar {0}" },
            new[] { "shop_unlock_key", "Locked ({0})", "Bloqueado ({0})" },
            new[] { "shop_stock", "Stock: {0}/{1}", "Estoque: {0}/{1}" },
            new[] { "shop_stock_inf", "Stock: unlimited", "Estoque: à vontade" },
            new[] { "shop_no_history", "price steady", "preço estável" },
            new[] { "shop_price_24h", "Price (24h)", "Preço (24h)" },
            new[] { "btn_shop_buy", "Buy ({0})", "Comprar ({0})" },
            new[] { "btn_shop_sell", "Sell ({0})", "Vender ({0})" },
            new[] { "msg_shop_no_stock", "Not enough stock (left: {0}).", "Sem estoque suficiente (sobrou: {0})." },
            new[] { "msg_shop_bought", "Bought {0} for {1}", "Comprou {0} por {1}" },
            new[] { "msg_shop_sold", "Sold {0} for {1}", "Vendeu {0} por {1}" },

            new[] { "ord_board", "Order board", "Quadro de pedidos" },
            new[] { "ord_tab_list", "Orders", "Pedidos" },
            new[] { "ord_tab_post", "Make an order", "Fazer pedido" },
            new[] { "ord_hint", "Deliver what someone asked for and take the coins. The items go to their mail.", "Entregue o que alguém pediu e leve a moeda. Os itens vão pro correio de quem pediu." },
            new[] { "ord_none", "No orders on the board.", "Nenhum pedido no quadro." },
            new[] { "ord_by", "by {0}", "de {0}" },
            new[] { "ord_left", "{0} left", "falta {0}" },
            new[] { "btn_ord_fill", "Deliver ({0}/{1})", "Entregar ({0}/{1})" },
            new[] { "ord_post_title", "New order ({0}/{1})", "Novo pedido ({0}/{1})" },
            new[] { "ord_item", "Item", "Item" },
            new[] { "ord_reward", "Reward ({0})", "Prêmio ({0})" },
            new[] { "ord_days", "Duration", "Duração" },
            new[] { "ord_note", "Note (optional)", "Recado (opcional)" },
            new[] { "ord_post_hint", "The reward leaves your bank (or bag) now and stays with the server. Expired or cancelled, it comes back.", "O prêmio sai do seu banco (ou da bolsa) agora e fica guardado. Vencido ou cancelado, ele volta." },
            new[] { "btn_ord_post", "Post order", "Publicar pedido" },
            new[] { "msg_ord_fill_form", "Choose the item, amount and reward.", "Escolha o item, a quantidade e o prêmio." },
            new[] { "msg_ord_not_enough", "You don't have all the items.", "Você não tem todos os itens." },
            new[] { "msg_ord_bad_item", "That item doesn't exist.", "Esse item não existe." },
            new[] { "msg_ord_bad_amount", "Invalid amount.", "Quantidade inválida." },
            new[] { "msg_ord_bad_reward", "The reward must be at least 1.", "O prêmio tem que ser pelo menos 1." },
            new[] { "msg_ord_max", "You already have {0} orders on the board.", "Você já tem {0} pedidos no quadro." },
            new[] { "msg_ord_posted", "Order posted: {0}", "Pedido publicado: {0}" },
            new[] { "msg_ord_gone", "That order is gone.", "Esse pedido não existe mais." },
            new[] { "msg_ord_cant", "You can't deliver that order.", "Você não pode entregar esse pedido." },
            new[] { "msg_ord_filled", "You got {0} from {1}'s order!", "Você ganhou {0} pelo pedido de {1}!" },
            new[] { "msg_ord_received", "{0} delivered your order: {1} (in the mail)", "{0} entregou seu pedido: {1} (no correio)" },
            new[] { "msg_ord_cancelled", "Order cancelled, the reward went back to the bank.", "Pedido cancelado, o prêmio voltou pro banco." },
            new[] { "ord_mail_text", "Your order, delivered by {0}.", "Seu pedido, entregue por {0}." },
            new[] { "ord_mail_expired", "Nobody delivered your order of {0}. The {1} coins went back to your bank.", "Ninguém entregou seu pedido de {0}. As {1} moedas voltaram pro seu banco." },

            new[] { "time_days", "{0} d", "{0} d" },
            new[] { "time_forever", "No time limit", "Indeterminado" },
            new[] { "time_hours", "{0} h", "{0} h" },
            new[] { "time_minutes", "{0} min", "{0} min" },

            new[] { "terr_level", "Level {0}", "Nível {0}" },
            new[] { "terr_level_perks", "+{0}% radius, -{1}% upkeep", "+{0}% de raio, -{1}% de manutenção" },
            new[] { "terr_level_next", "next: +{0}% radius, -{1}% upkeep", "próximo: +{0}% de raio, -{1}% de manutenção" },
            new[] { "terr_level_max", "max level", "nível máximo" },
            new[] { "terr_no_raids", "no raids", "sem invasões" },
            new[] { "btn_terr_upgrade", "Level {0} ({1})", "Nível {0} ({1})" },
            new[] { "msg_terr_no_room_up", "No room to grow: another territory is too close.", "Sem espaço pra crescer: outro território está perto demais." },
            new[] { "msg_terr_upgraded", "{0} is now level {1}!", "{0} agora é nível {1}!" },

            new[] { "g_tab_war", "War", "Guerra" },
            new[] { "g_tab_allies", "Alliances", "Alianças" },
            new[] { "ally_others", "Other guilds", "Outras guildas" },
            new[] { "ally_no_perm", "Your rank can't make alliances (it needs the Declare war permission).", "Seu cargo não pode fazer alianças (precisa da permissão Declarar guerra)." },
            new[] { "gperm_256", "Declare war", "Declarar guerra" },
            new[] { "war_active", "Wars", "Guerras" },
            new[] { "war_none", "Your guild isn't at war.", "Sua guilda não está em guerra." },
            new[] { "war_vs", "{0}  vs  {1}", "{0}  x  {1}" },
            new[] { "war_left", "{0}h {1}min left", "faltam {0}h {1}min" },
            new[] { "war_pot", "prize: {0} {1}", "prêmio: {0} {1}" },
            new[] { "war_staked_one", "Chest: only {0} bet ({1} {2}). The attacked guild can match the bet and also play for it.", "Bolsa: só {0} apostou ({1} {2}). A guilda atacada pode cobrir a aposta e também disputar ela." },
            new[] { "war_staked_both", "Chest: both guilds bet ({0} + {1} {2}).", "Bolsa: as duas guildas apostaram ({0} + {1} {2})." },
            new[] { "btn_war_stake", "Match the bet ({0})", "Cobrir aposta ({0})" },
            new[] { "war_zone", "War zone: X {0}  Z {1}  (radius {2} m)", "Zona de guerra: X {0}  Z {1}  (raio {2} m)" },
            new[] { "war_zone_pin", "War: {0} x {1}", "Guerra: {0} x {1}" },
            new[] { "war_gain", "your guild got {0} {1}", "sua guilda levou {0} {1}" },
            new[] { "msg_war_zone_in", "You entered the war zone against {0}!", "Você entrou na zona de guerra contra {0}!" },
            new[] { "msg_war_zone_out", "You left the war zone.", "Você saiu da zona de guerra." },
            new[] { "msg_war_no_zone", "No free place for the war zone near the guilds' territories.", "Não achei um lugar livre pra zona de guerra perto dos territórios das guildas." },
            new[] { "msg_war_staked", "{0} matched the bet: the war chest is now {1}.", "{0} cobriu a aposta: a bolsa de guerra agora é {1}." },
            new[] { "msg_war_result", "War over: your guild got {0} {1}.", "Fim da guerra: sua guilda levou {0} {1}." },
            new[] { "msg_war_result_nocount", "War over: your guild got {0} {1}. Too few kills for XP and ranking.", "Fim da guerra: sua guilda levou {0} {1}. Poucos abates pra contar XP e ranking." },
            new[] { "msg_terr_war_zone", "There's a war zone here. Choose another place.", "Aqui tem uma zona de guerra. Escolha outro lugar." },
            new[] { "glog_war_stake", "{0} matched the war bet against {1}", "{0} cobriu a aposta da guerra contra {1}" },
            new[] { "war_declare_title", "Declare war: {0} {1} ({2}) — guild bank first, the rest from your bank and bag", "Declarar guerra: {0} {1} ({2}) — banco da guilda primeiro, o resto do seu banco e da bolsa" },
            new[] { "war_no_perm", "Your rank can't declare war.", "Seu cargo não pode declarar guerra." },
            new[] { "war_at_war", "at war", "em guerra" },
            new[] { "btn_war_declare", "Declare war", "Declarar guerra" },
            new[] { "btn_war_surrender", "Surrender", "Desistir" },
            new[] { "war_history", "Last wars", "Últimas guerras" },
            new[] { "war_draw", "draw", "empate" },
            new[] { "war_winner", "{0} won", "{0} venceu" },
            new[] { "msg_war_bad_target", "Choose another guild.", "Escolha outra guilda." },
            new[] { "msg_war_already", "You're already at war with that guild.", "Vocês já estão em guerra." },
            new[] { "msg_war_cooldown", "Wait {0}h to fight that guild again.", "Espere {0}h pra guerrear com essa guilda de novo." },
            new[] { "msg_war_no_money", "The guild bank needs {0} {1}.", "O banco da guilda precisa de {0} {1}." },
            new[] { "msg_war_point", "War point: {0} killed {1}!", "Ponto na guerra: {0} matou {1}!" },
            new[] { "msg_war_pvp_on", "War: PvP turned on!", "Guerra: PvP ligado!" },
            new[] { "glog_war", "{0} declared war on {1}", "{0} declarou guerra contra {1}" },
            new[] { "glog_war_against", "{0} declared war on us", "{0} declarou guerra contra nós" },
            new[] { "ann_war_start", "WAR! {0} declared war on {1} ({2})", "GUERRA! {0} declarou guerra contra {1} ({2})" },
            new[] { "ann_war_won", "{0} won the war against {1} ({2})!", "{0} venceu a guerra contra {1} ({2})!" },
            new[] { "ann_war_draw", "The war between {0} and {1} ended in a draw ({2}).", "A guerra entre {0} e {1} terminou empatada ({2})." },

            new[] { "rank_p_hunts", "Hunts", "Caçadas" },
            new[] { "rank_p_orders", "Orders delivered", "Pedidos entregues" },
            new[] { "rank_g_wars", "Wars won", "Guerras vencidas" },
            new[] { "rank_g_warkills", "War kills", "Abates em guerras" },
            new[] { "rank_p_warkills", "War kills", "Abates em guerras" },

            new[] { "war_guide_title", "How the war works", "Como funciona a guerra" },
            new[] { "war_guide_show", "Show", "Mostrar" },
            new[] { "war_guide_hide", "Hide", "Esconder" },
            new[] { "war_g1_t", "1. Declare", "1. Declarar" },
            new[] { "war_g1", "The leader (or a rank with the \"Declare war\" permission) picks a guild below and bets {0} {1} (guild bank first). It goes to the war chest. The attacked guild can Cover the bet with the same amount and the chest doubles; if it doesn't, it risks nothing. Allies can't declare war on each other.", "O líder (ou um cargo com a permissão \"Declarar guerra\") escolhe uma guilda aqui embaixo e aposta {0} {1} (sai primeiro do banco da guilda). Vai pra bolsa de guerra. A guilda atacada pode Cobrir aposta com o mesmo valor e a bolsa dobra; se não cobrir, não arrisca nada. Aliadas não declaram guerra entre si." },
            new[] { "war_g2_t", "2. War zone", "2. Zona de guerra" },
            new[] { "war_g2", "A red circle ({0} m) opens next to the attacked guild's territory (or the attacker's; none = where the members are). It never touches territories or the village. Inside it PvP turns on by itself and only the enemy guild can hurt you; kills only count inside. Use Mark on map to find it.", "Abre um círculo vermelho ({0} m) do lado do território da guilda atacada (ou da que atacou; sem nenhum = onde os membros estão). Nunca encosta em território nem na vila. Dentro dele o PvP liga sozinho e só a guilda inimiga te machuca; abate só vale lá dentro. Use Marcar no mapa pra achar." },
            new[] { "war_g3_t", "3. Preparation and hours", "3. Preparação e horário" },
            new[] { "war_g3", "After declaring there are {0} minutes of preparation (no PvP, no points). The attacked guild can choose below the hours (server time) in which war against it counts; outside them the war is paused.", "Depois de declarar tem {0} minutos de preparação (sem PvP e sem pontos). A guilda atacada pode escolher aqui embaixo o horário (hora do servidor) em que guerra contra ela vale; fora dele a guerra fica pausada." },
            new[] { "war_g4_t", "4. Points", "4. Pontos" },
            new[] { "war_g4_kill", "• Kill: {0} (the same person only scores again after {1} min)", "• Abate: {0} (a mesma pessoa só vale de novo depois de {1} min)" },
            new[] { "war_g4_leader", "• Killing the enemy guild leader: {0}", "• Abater o líder da guilda inimiga: {0}" },
            new[] { "war_g4_banner", "• Capturing the enemy banner: {0} (stand on it for {1} s with no defender around; it comes back after {2} min)", "• Capturar o estandarte inimigo: {0} (fique em cima dele {1} s sem defensor por perto; ele volta depois de {2} min)" },
            new[] { "war_g4_point", "• Control points ({0} rings in the middle): {1} per minute for whoever holds each one alone", "• Pontos de controle ({0} anéis no meio): {1} por minuto pra quem segura cada um sozinho" },
            new[] { "war_g4_smaller", "• The side with fewer players online gets +{0} per kill", "• O lado com menos gente online ganha +{0} por abate" },
            new[] { "war_g5_t", "5. Dying", "5. Morrer" },
            new[] { "war_g5", "Killed by an enemy inside the zone you lose nothing: no tombstone and no skill loss.", "Morto por um inimigo dentro da zona você não perde nada: sem túmulo e sem perder habilidade." },
            new[] { "war_g5_respawn", "Killed by an enemy inside the zone you lose nothing (no tombstone, no skill loss) and respawn at your side's banner.", "Morto por um inimigo dentro da zona você não perde nada (sem túmulo, sem perder habilidade) e renasce no estandarte do seu lado." },
            new[] { "war_g6_t", "6. End and rewards", "6. Fim e prêmios" },
            new[] { "war_g6", "The war lasts {0}. The winner takes {1}% of the chest and the rest is split by each side's points; nobody scored = each side gets its bet back. Surrendering gives the whole chest to the other side. Each kill gives a war trophy (sold at the merchant).", "A guerra dura {0}. O vencedor leva {1}% da bolsa e o resto é dividido pelos pontos de cada lado; ninguém pontuou = cada lado recebe a aposta de volta. Desistir dá a bolsa inteira pro outro lado. Cada abate dá um troféu de guerra (vende no mercador)." },
            new[] { "war_g6_title", "The winners get the title [{0}] for {1} days.", "Os vencedores ganham o título [{0}] por {1} dias." },
            new[] { "war_g6_truce", "The losing guild gets {0} days of truce (nobody can declare war on it).", "A guilda que perdeu ganha {0} dias de trégua (ninguém declara guerra contra ela)." },
            new[] { "war_g6_min", "Win XP and the ranking only count with {0}+ kills on 2+ different players.", "O XP da vitória e o ranking só contam com {0}+ abates em 2+ jogadores diferentes." },
            new[] { "war_g7_t", "7. Diplomacy", "7. Diplomacia" },
            new[] { "war_g7", "Allied guilds (Alliances tab) can join each other's wars. A peace offer pays coins from the bank to end the war: if accepted, each side gets its bet back and nobody wins.", "Guildas aliadas (aba Alianças) podem entrar nas guerras uma da outra. Proposta de paz paga moeda do banco pra acabar a guerra: se aceitar, cada lado recebe a aposta de volta e ninguém vence." },
            new[] { "war_g7_mercs", "Each side can hire up to {0} mercenaries (players without a guild), who get {1}% of the side's spoils.", "Cada lado pode contratar até {0} mercenários (jogadores sem guilda), que levam {1}% do espólio do lado." },
            new[] { "war_prep_note", "After declaring there are {0} min of preparation (no PvP, no points).", "Depois de declarar tem {0} min de preparação (sem PvP e sem pontos)." },
            new[] { "war_hours_short", "war {0}h-{1}h", "guerra {0}h-{1}h" },
            new[] { "war_truce_until", "truce ({0}h)", "trégua ({0}h)" },
            new[] { "war_truce_mine", "Truce: no one can declare war on your guild for {0}h.", "Trégua: ninguém declara guerra contra sua guilda por {0}h." },
            new[] { "war_join_title", "Your allies' wars", "Guerras dos seus aliados" },
            new[] { "btn_war_join", "Join on {0}'s side", "Entrar do lado de {0}" },
            new[] { "war_peace", "peace", "paz" },
            new[] { "war_status_prep", "preparation ({0} min)", "preparação ({0} min)" },
            new[] { "war_status_paused", "paused (outside war hours)", "pausada (fora do horário)" },
            new[] { "war_status_live", "WAR ON", "VALENDO" },
            new[] { "war_kills", "Kills: {0} x {1}", "Abates: {0} x {1}" },
            new[] { "war_our_help", "On our side: {0}", "Do nosso lado: {0}" },
            new[] { "war_their_help", "On their side: {0}", "Do lado deles: {0}" },
            new[] { "war_peace_offer_in", "{0} offers peace paying {1} {2}.", "{0} oferece paz pagando {1} {2}." },
            new[] { "war_peace_offer_out", "Peace offer sent ({0} {1}). Waiting for an answer.", "Proposta de paz enviada ({0} {1}). Esperando resposta." },
            new[] { "war_peace_label", "Peace: pay", "Paz: pagar" },
            new[] { "btn_war_peace", "Offer peace", "Oferecer paz" },
            new[] { "war_merc_label", "Hire a mercenary (player without guild, gets {0}% of our spoils):", "Contratar mercenário (jogador sem guilda, leva {0}% do nosso espólio):" },
            new[] { "btn_war_merc", "Hire", "Contratar" },
            new[] { "war_hours_title", "War hours", "Horário de guerra" },
            new[] { "war_hours_any", "Wars against your guild count at any hour.", "Guerra contra sua guilda vale a qualquer hora." },
            new[] { "war_hours_now", "Wars against your guild only count from {0}h to {1}h (server time, now {2}).", "Guerra contra sua guilda só vale das {0}h às {1}h (hora do servidor, agora {2})." },
            new[] { "war_hours_from", "From", "Das" },
            new[] { "war_hours_to", "to", "até" },
            new[] { "btn_war_hours_any", "Any hour", "Qualquer hora" },
            new[] { "ally_title", "Alliances ({0}/{1})", "Alianças ({0}/{1})" },
            new[] { "ally_hint", "Allied guilds can't declare war on each other and can join each other's wars.", "Guildas aliadas não declaram guerra entre si e podem entrar nas guerras uma da outra." },
            new[] { "ally_asked_by", "{0} wants an alliance", "{0} quer uma aliança" },
            new[] { "btn_ally_break", "End alliance", "Desfazer aliança" },
            new[] { "btn_ally_ask", "Ask alliance", "Pedir aliança" },
            new[] { "ally_tag", "ally", "aliada" },

            new[] { "war_merc_invite", "{0} wants to hire you as a mercenary in the war against {1}. You get {2}% of their spoils at the end.", "{0} quer te contratar de mercenário na guerra contra {1}. Você leva {2}% do espólio deles no fim." },
            new[] { "msg_war_merc_in", "{0} wants to hire you as a mercenary against {1}! Open the guild window ({2}) to answer.", "{0} quer te contratar de mercenário contra {1}! Abra a janela da guilda ({2}) pra responder." },
            new[] { "msg_war_merc_sent", "Mercenary offer sent to {0}.", "Proposta de mercenário enviada pra {0}." },
            new[] { "msg_war_merc_has_guild", "{0} is in a guild (or already in the war).", "{0} está numa guilda (ou já está na guerra)." },
            new[] { "msg_war_merc_max", "Your side already has {0} mercenaries.", "Seu lado já tem {0} mercenários." },
            new[] { "msg_war_merc_refused", "{0} refused to be a mercenary.", "{0} recusou ser mercenário." },
            new[] { "msg_war_merc_joined", "{0} is fighting as a mercenary for {1}!", "{0} está lutando de mercenário por {1}!" },
            new[] { "msg_war_merc_paid", "Mercenary pay: {0} {1}.", "Pagamento de mercenário: {0} {1}." },
            new[] { "msg_war_point_leader", "War: {0} killed the leader {1}!", "Guerra: {0} abateu o líder {1}!" },
            new[] { "msg_war_point_taken", "War: {0} took control point {1}!", "Guerra: {0} dominou o ponto {1}!" },
            new[] { "msg_war_banner", "War: {0} captured the banner of {1}!", "Guerra: {0} capturou o estandarte de {1}!" },
            new[] { "msg_war_live", "The war {0} x {1} is ON: PvP and points in the zone!", "A guerra {0} x {1} começou: PvP e pontos na zona!" },
            new[] { "msg_war_prep", "The war {0} x {1} is in preparation.", "A guerra {0} x {1} está em preparação." },
            new[] { "msg_war_paused", "The war {0} x {1} is paused (outside war hours).", "A guerra {0} x {1} está pausada (fora do horário)." },
            new[] { "msg_war_peace_offer", "{0} offers peace paying {1}. Answer in the War tab.", "{0} oferece paz pagando {1}. Responda na aba Guerra." },
            new[] { "msg_war_peace_sent", "Peace offer sent.", "Proposta de paz enviada." },
            new[] { "msg_war_peace_refused", "{0} refused the peace.", "{0} recusou a paz." },
            new[] { "msg_war_peace_done", "Peace! {0} paid {1}. Each guild got its bet back.", "Paz! {0} pagou {1}. Cada guilda recebeu a aposta de volta." },
            new[] { "ann_war_peace", "{0} and {1} made peace.", "{0} e {1} fizeram as pazes." },
            new[] { "msg_war_joined", "{0} joined the war on {1}'s side!", "{0} entrou na guerra do lado de {1}!" },
            new[] { "msg_war_join_bad", "Your guild must be allied with only one of the two guilds.", "Sua guilda precisa ser aliada de só uma das duas guildas." },
            new[] { "msg_war_ally", "That guild is your ally.", "Essa guilda é sua aliada." },
            new[] { "msg_war_truce", "That guild is in truce (lost a war): wait {0}h.", "Essa guilda está em trégua (perdeu uma guerra): espere {0}h." },
            new[] { "msg_war_hours_saved", "War hours saved.", "Horário de guerra salvo." },
            new[] { "msg_war_hours_locked", "War hours can't be changed during a war.", "Não dá pra mudar o horário durante uma guerra." },
            new[] { "msg_ally_max", "Max {0} alliances per guild.", "No máximo {0} alianças por guilda." },
            new[] { "msg_ally_asked", "{0} asked for an alliance. Answer in the Alliances tab.", "{0} pediu aliança. Responda na aba Alianças." },
            new[] { "msg_ally_sent", "Alliance request sent to {0}.", "Pedido de aliança enviado pra {0}." },
            new[] { "msg_ally_done", "Alliance made with {0}!", "Aliança feita com {0}!" },
            new[] { "msg_ally_refused", "{0} refused the alliance.", "{0} recusou a aliança." },
            new[] { "msg_ally_broken", "The alliance with {0} is over.", "A aliança com {0} acabou." },
            new[] { "msg_war_trophy", "War trophy: {0} (killed {1}).", "Troféu de guerra: {0} (abateu {1})." },
            new[] { "war_trophy_tip", "War trophy: killed {0}.", "Troféu de guerra: abateu {0}." },
            new[] { "war_banner_pin", "Banner: {0}", "Estandarte: {0}" },
            new[] { "war_point_pin", "Point {0}: {1}", "Ponto {0}: {1}" },
            new[] { "war_point_free", "free", "livre" },
            new[] { "msg_war_respawn", "You respawned at your banner.", "Você renasceu no seu estandarte." },
            new[] { "war_hud_prep", "Preparation: {0}", "Preparação: {0}" },
            new[] { "war_hud_paused", "Paused: outside war hours", "Pausada: fora do horário de guerra" },
            new[] { "war_hud_left", "{0} left", "faltam {0}" },
            new[] { "war_hud_banner_danger", "YOUR BANNER IS BEING CAPTURED: {0}%", "SEU ESTANDARTE ESTÁ SENDO CAPTURADO: {0}%" },
            new[] { "war_hud_banner_taking", "Capturing the enemy banner: {0}%", "Capturando o estandarte inimigo: {0}%" },
            new[] { "war_hud_banner_down_mine", "Your banner is down ({0})", "Seu estandarte caiu ({0})" },
            new[] { "war_hud_banner_down_theirs", "Enemy banner down ({0})", "Estandarte inimigo caído ({0})" },
            new[] { "admin_tab_hunts", "Hunts", "Caçadas" },
            new[] { "admin_tab_npcs", "NPCs", "NPCs" },
            new[] { "admin_tab_quests", "Quests", "Missões" },
            new[] { "admin_tab_guilds", "Guilds and wars", "Guildas e guerras" },
            new[] { "admin_tab_server", "Server", "Servidor" },
            new[] { "admin_npcs_all", "NPCs in the world ({0})", "NPCs do mundo ({0})" },
            new[] { "admin_npcs_hint", "Closest first. Go to takes you in front of the NPC; Configure shows up when he's loaded (close to you).", "Os mais perto primeiro. Ir até leva você pra frente do NPC; Configurar aparece quando ele está carregado (perto de você)." },
            new[] { "admin_npc_config", "Configure", "Configurar" },
            new[] { "admin_quests_all", "All quests ({0})", "Todas as missões ({0})" },
            new[] { "admin_quest_event", "guild event", "evento de guilda" },
            new[] { "admin_quest_no_npc", "no NPC", "sem NPC" },
            new[] { "admin_qkind_all", "All", "Todas" },
            new[] { "admin_qkind_principal", "Main (story)", "Principal (história)" },
            new[] { "admin_qkind_secundaria", "Side", "Secundária" },
            new[] { "admin_qkind_diaria", "Daily", "Diária" },
            new[] { "admin_qkind_guild", "Guild", "Guilda" },
            new[] { "admin_qkind_event", "Event", "Evento" },
            new[] { "admin_qnpc_all", "all", "todos" },
            new[] { "admin_wars_all", "Wars running ({0})", "Guerras valendo ({0})" },
            new[] { "admin_guilds_all", "Guilds ({0})", "Guildas ({0})" },
            new[] { "admin_guilds_hint", "Cancel war: each guild gets its bet back and nobody wins. Disband: the guild bank goes to the leader's bank and its wars are lost.", "Cancelar guerra: cada guilda recebe a aposta de volta e ninguém vence. Desfazer: o banco da guilda vai pro banco do líder e as guerras dela são perdidas." },
            new[] { "btn_admin_war_cancel", "Cancel war", "Cancelar guerra" },
            new[] { "btn_admin_disband", "Disband", "Desfazer" },
            new[] { "btn_admin_my_territories", "My territories (L)", "Meus territórios (L)" },
            new[] { "admin_pvp_title", "World PvP mode", "Modo PvP do mundo" },
            new[] { "admin_pvp_hint", "Free: each player turns PvP on/off. PvP: always on. PvE: always off (only a guild war turns it on, inside the war zone). Changes for everyone right away and is saved in the config (ModoPvP).", "Livre: cada jogador liga/desliga o PvP. PvP: sempre ligado. PvE: sempre desligado (só a guerra de guildas liga, dentro da zona de guerra). Muda pra todo mundo na hora e fica salvo na config (ModoPvP)." },
            new[] { "pvp_mode_livre", "Free", "Livre" },
            new[] { "pvp_mode_pvp", "PvP", "PvP" },
            new[] { "pvp_mode_pve", "PvE", "PvE" },
            new[] { "msg_war_cancelled", "An admin cancelled the war: your guild got its bet back ({0} {1}).", "Um admin cancelou a guerra: sua guilda recebeu a aposta de volta ({0} {1})." },
            new[] { "ann_war_cancelled", "The war between {0} and {1} was cancelled by an admin.", "A guerra entre {0} e {1} foi cancelada por um admin." },

            new[] { "admin_hunt_new", "Release a hunt here", "Soltar uma caçada aqui" },
            new[] { "admin_hunt_creature", "Creature", "Criatura" },
            new[] { "admin_hunt_normal", "normal", "normal" },
            new[] { "admin_hunt_reward", "Prize ({0})", "Prêmio ({0})" },
            new[] { "admin_hunt_hint", "They spawn at the position (or in front of you) and show on everyone's map. Each creature is worth prize / amount, paid to whoever kills it. Health and damage = % more; defense = % of the damage ignored; size 0.5 to 2. Level and XP work with LevelingSystemRevival (level 1-1998) or EpicMMO: empty = the level mod's own config. The XP is random between the two values and replaces the creature's normal XP (in Path of Valheim it's a bonus on top).", "Elas nascem na posição (ou na sua frente) e aparecem no mapa de todo mundo. Cada criatura vale prêmio / quantidade, pago pra quem matar. Vida e dano = % a mais; defesa = % do dano que ela ignora; tamanho de 0.5 a 2. Nível e XP funcionam com o LevelingSystemRevival (nível 1-1998) ou o EpicMMO: vazio = a config do mod de nível. O XP é sorteado entre os dois valores e substitui o XP normal da criatura (no Path of Valheim vem de bônus)." },
            new[] { "admin_hunt_stars", "Stars", "Estrelas" },
            new[] { "admin_hunt_no_stars", "None", "Nenhuma" },
            new[] { "admin_hunt_count", "Amount", "Quantidade" },
            new[] { "admin_hunt_mmo_level", "Level", "Nível" },
            new[] { "admin_hunt_xp", "XP", "XP" },
            new[] { "admin_hunt_hp", "Health +%", "Vida +%" },
            new[] { "admin_hunt_dmg", "Damage +%", "Dano +%" },
            new[] { "admin_hunt_def", "Defense %", "Defesa %" },
            new[] { "admin_hunt_scale", "Size", "Tamanho" },
            new[] { "admin_hunt_time", "Time", "Tempo" },
            new[] { "admin_hunt_lv", "level {0}", "nível {0}" },
            new[] { "msg_hunt_part", "Hunt: you got {0} ({1} killed).", "Caçada: você ganhou {0} ({1} mortas)." },
            new[] { "ann_hunt_all", "All {1} {0} of the hunt were killed!", "As {1} criaturas da caçada ({0}) foram mortas!" },
            new[] { "btn_hunt_start", "Release hunt", "Soltar caçada" },
            new[] { "admin_hunt_list", "Hunts", "Caçadas" },
            new[] { "admin_hunt_none", "No hunts.", "Nenhuma caçada." },
            new[] { "hunt_escaped", "escaped", "fugiu" },
            new[] { "hunt_killed_by", "killed by {0}", "morta por {0}" },
            new[] { "hunt_left", "{0} min left", "faltam {0} min" },
            new[] { "hunt_wanted", "Wanted", "Procurado" },
            new[] { "msg_hunt_bad_creature", "That isn't a creature.", "Isso não é uma criatura." },
            new[] { "ann_hunt_start", "HUNT! A wanted {0} appeared, look at the map. Prize: {1} {2}", "CAÇADA! Um {0} procurado apareceu, olhe o mapa. Prêmio: {1} {2}" },
            new[] { "ann_hunt_killed", "{0} killed the wanted {1} and got {2}!", "{0} matou o {1} procurado e ganhou {2}!" },
            new[] { "ann_hunt_escaped", "The wanted {0} escaped...", "O {0} procurado fugiu..." },
            new[] { "ann_hunt_lost", "The wanted {0} died, but no hunter claimed the prize.", "O {0} procurado morreu, mas nenhum caçador levou o prêmio." },

            new[] { "journal_title", "Quest journal", "Diário de missões" },
            new[] { "journal_active", "Doing", "Fazendo" },
            new[] { "journal_available", "Available", "Disponíveis" },
            new[] { "journal_done", "Done", "Feitas" },
            new[] { "journal_empty_active", "You're not doing any quest.", "Você não está fazendo nenhuma missão." },
            new[] { "journal_empty_available", "No quests available right now.", "Nenhuma missão disponível agora." },
            new[] { "journal_empty_done", "You haven't finished any quest yet.", "Você ainda não terminou nenhuma missão." },
            new[] { "btn_tracker_on", "Tracker on screen: on", "Lista na tela: ligada" },
            new[] { "btn_tracker_off", "Tracker on screen: off", "Lista na tela: desligada" },
            new[] { "journal_where", "Go to: {0}", "Ir até: {0}" },
            new[] { "btn_journal_map", "Mark on map", "Marcar no mapa" },
            new[] { "btn_journal_unmark", "Remove map mark", "Tirar marca do mapa" },
            new[] { "journal_off_list", "(not on screen)", "(fora da tela)" },
            new[] { "btn_track_on", "On screen list: yes", "Na lista da tela: sim" },
            new[] { "btn_track_off", "On screen list: no", "Na lista da tela: não" },
            new[] { "msg_journal_marked", "Marked on the map: {0}", "Marcado no mapa: {0}" },

            new[] { "vault_used", "{0}/{1} slots", "{0}/{1} espaços" },
            new[] { "btn_vault_sort", "Sort", "Organizar" },
            new[] { "vault_bag", "Your bag", "Sua bolsa" },
            new[] { "vault_hint", "Click an item in the bag to store it, or in the bank to take it.\nShift + click splits the stack (choose how many).", "Clique num item da bolsa pra guardar, ou do banco pra pegar.\nShift + clique separa a pilha (escolhe quantos)." },
            new[] { "vault_click_take", "click to take", "clique pra pegar" },
            new[] { "vault_over", "slot of an expired VIP: you can only take it out", "espaço de um VIP que venceu: só dá pra tirar" },
            new[] { "vault_click_put", "click to store", "clique pra guardar" },
            new[] { "vault_click_coin", "click to deposit into the coin balance", "clique pra depositar no saldo de moedas" },
            new[] { "msg_vault_coin", "Coins go to the coin balance, not to a slot.", "Moeda vai pro saldo de moedas, não pra um espaço." },
            new[] { "vault_equipped", "equipped (unequip first)", "equipado (tire antes)" },
            new[] { "vault_no_teleport", "can't go to the bank (doesn't pass portals)", "não vai pro banco (não passa no portal)" },
            new[] { "msg_vault_full", "The bank is full: the rest went back to your bag.", "O banco está cheio: o resto voltou pra bolsa." },
            new[] { "msg_vault_no_teleport", "That item can't be stored (it doesn't pass portals).", "Esse item não pode ir pro banco (não passa no portal)." },
            new[] { "msg_vault_equipped", "Unequip the item first.", "Tire o item do corpo antes." },
            new[] { "glog_vault_put", "{0} stored {1}x {2}", "{0} guardou {1}x {2}" },
            new[] { "glog_vault_take", "{0} took {1}x {2}", "{0} pegou {1}x {2}" },

            new[] { "cat_all", "All items", "Todos os itens" },
            new[] { "cat_weapons", "Weapons", "Armas" },
            new[] { "cat_shields", "Shields", "Escudos" },
            new[] { "cat_armor", "Armor", "Armaduras" },
            new[] { "cat_ammo", "Arrows and bolts", "Flechas e virotes" },
            new[] { "cat_tools", "Tools", "Ferramentas" },
            new[] { "cat_food", "Food", "Comidas" },
            new[] { "cat_potions", "Potions and meads", "Poções e hidromel" },
            new[] { "cat_materials", "Materials", "Materiais" },
            new[] { "cat_trophies", "Trophies", "Troféus" },
            new[] { "cat_other", "Other", "Outros" },
            new[] { "cat_swords", "Swords", "Espadas" },
            new[] { "cat_axes", "Axes", "Machados" },
            new[] { "cat_clubs", "Maces", "Maças" },
            new[] { "cat_spears", "Spears", "Lanças" },
            new[] { "cat_knives", "Knives", "Facas" },
            new[] { "cat_polearms", "Polearms", "Armas de haste" },
            new[] { "cat_bows", "Bows", "Arcos" },
            new[] { "cat_crossbows", "Crossbows", "Bestas" },
            new[] { "cat_magic", "Staffs", "Cajados" },
            new[] { "cat_fists", "Fist weapons", "Armas de punho" },
            new[] { "cat_helmet", "Helmets", "Capacetes" },
            new[] { "cat_chest", "Chest", "Peitorais" },
            new[] { "cat_legs", "Legs", "Calças" },
            new[] { "cat_cape", "Capes", "Capas" },
            new[] { "cat_utility", "Utility", "Utilidades" },

            new[] { "vault_title", "Bank", "Banco" },
            new[] { "vault_title_guild", "Guild bank", "Banco da guilda" },
            new[] { "vault_coin_bag", "In the bag: {0}", "Na bolsa: {0}" },

            new[] { "vault_vip_slot", "Unlocked with VIP {0}", "Liberado com VIP {0}" },
            new[] { "vault_vip_title", "More space with VIP", "Mais espaço com VIP" },
            new[] { "vault_vip_line", "{0}: {1} slots", "{0}: {1} espaços" },
            new[] { "vip_you_are_level", "You are VIP {0}!", "Você é VIP {0}!" },
            new[] { "msg_vip_lower", "You already have VIP {0}: buy that level or a higher one.", "Você já tem VIP {0}: compre esse nível ou um maior." },
            new[] { "msg_vip_bought_level", "VIP {0} for {1} more days!", "VIP {0} por mais {1} dias!" },
            new[] { "admin_vip_level", "Level:", "Nível:" },
            new[] { "rank_col_player", "Player", "Jogador" },
            new[] { "rank_col_guild", "Guild", "Guilda" },
            new[] { "rank_col_value", "Total", "Total" },

            new[] { "msg_quest_delivered", "Delivered {0} ({1})", "Entregou {0} ({1})" },
            new[] { "msg_nothing_deliver", "You don't have the items to deliver.", "Você não tem os itens pra entregar." },
            new[] { "btn_accept", "Accept", "Aceitar" },
            new[] { "btn_turnin", "Turn in", "Entregar" },
            new[] { "btn_abandon", "Abandon", "Abandonar" },
            new[] { "turnin_at", "Turn in to: {0}", "Entregar para: {0}" },
            new[] { "reason_cooldown", "Available again in {0}", "Disponível de novo em {0}" },
            new[] { "reason_locked", "Locked", "Bloqueada" },
            new[] { "reason_done", "Completed", "Concluída" },
            new[] { "reason_max", "Active quest limit reached", "Limite de missões ativas" },

            new[] { "bank_personal", "Personal", "Pessoal" },
            new[] { "bank_guild", "Guild: {0}", "Guilda: {0}" },
            new[] { "bank_no_guild", "No guild", "Sem guilda" },
            new[] { "amount", "Amount", "Quantidade" },
            new[] { "bank_inventory", "Bag: {0}", "Bolsa: {0}" },
            new[] { "btn_deposit", "Deposit", "Depositar" },
            new[] { "btn_deposit_all", "Deposit all", "Depositar tudo" },
            new[] { "btn_withdraw", "Withdraw", "Sacar" },

            new[] { "auc_buy_tab", "Buy", "Comprar" },
            new[] { "auc_sell_tab", "Sell", "Vender" },
            new[] { "auc_mine_tab", "My listings ({0})", "Meus anúncios ({0})" },
            new[] { "auc_mail_tab", "Mailbox ({0})", "Correio ({0})" },
            new[] { "auc_balance", "Bank: {0} · Bag: {2} {1}", "Banco: {0} · Bolsa: {2} {1}" },
            new[] { "search", "Search", "Buscar" },
            new[] { "sort_cheap", "Cheapest", "Mais barato" },
            new[] { "sort_expensive", "Most expensive", "Mais caro" },
            new[] { "sort_new", "Newest", "Mais novos" },
            new[] { "auc_empty", "No items for sale.", "Nenhum item à venda." },
            new[] { "auc_seller", "Seller: {0}", "Vendedor: {0}" },
            new[] { "auc_time_left", "{0} left", "Faltam {0}" },
            new[] { "btn_buy", "Buy", "Comprar" },
            new[] { "btn_confirm", "Confirm?", "Confirmar?" },
            new[] { "auc_yours", "(yours)", "(seu)" },
            new[] { "auc_pay_hint", "Purchases are paid with the {0} in the bank first, and what is missing comes from your bag.", "As compras são pagas com {0} do banco primeiro, e o que faltar sai da bolsa." },
            new[] { "auc_select_item", "Pick an item from your bag:", "Escolha um item da sua bolsa:" },
            new[] { "auc_no_item", "Select an item on the left.", "Selecione um item na esquerda." },
            new[] { "auc_price", "Price ({0})", "Preço ({0})" },
            new[] { "auc_duration", "Duration", "Duração" },
            new[] { "auc_fee", "Listing fee: {0} {1}", "Taxa de anúncio: {0} {1}" },
            new[] { "auc_tax", "Sale tax: {0}%", "Imposto na venda: {0}%" },
            new[] { "auc_fee_free", "Listing fee: free", "Taxa de anúncio: grátis" },
            new[] { "cost_vip_off", "VIP -{0}%", "VIP -{0}%" },
            new[] { "cost_free", "free", "grátis" },
            new[] { "cost_auction", "Buying: the listing's price. Selling: listing fee {0} and {1}% tax on the sale (taken from what you receive).", "Comprar: o preço do anúncio. Vender: taxa de anúncio {0} e imposto de {1}% na venda (sai do que você recebe)." },
            new[] { "cost_mail", "Each letter costs {0} {1} (from the bank first, then the bag).", "Cada carta custa {0} {1} (sai do banco primeiro, depois da bolsa)." },
            new[] { "cost_mail_vip", "Mail is free for you (VIP).", "Correio grátis pra você (VIP)." },
            new[] { "cost_mail_free", "Mail is free.", "O correio é grátis." },
            new[] { "cost_shop", "Prices per unit, paid from the bank first, then the bag.", "Preço por unidade, pago com o banco primeiro e depois a bolsa." },
            new[] { "cost_shop_vip", "Prices per unit already with your VIP discount of {0}% (bank first, then the bag).", "Preço por unidade já com seu desconto VIP de {0}% (banco primeiro, depois a bolsa)." },
            new[] { "cost_travel", "Each trip charges the price shown (bank first, then the bag).", "Cada viagem cobra o preço mostrado (banco primeiro, depois a bolsa)." },
            new[] { "cost_territory", "Price paid once + weekly upkeep taken from your bank (the first week comes paid).", "Preço pago uma vez + manutenção semanal tirada do seu banco (a primeira semana já vem paga)." },
            new[] { "auc_receive", "You'll receive: {0} {1}", "Você recebe: {0} {1}" },
            new[] { "auc_limit", "Listings: {0}/{1}", "Anúncios: {0}/{1}" },
            new[] { "btn_list", "List for sale", "Anunciar" },
            new[] { "btn_cancel", "Cancel", "Cancelar" },
            new[] { "auc_no_mine", "You have no listings.", "Você não tem anúncios." },
            new[] { "btn_claim", "Claim", "Retirar" },
            new[] { "btn_claim_all", "Claim all", "Retirar tudo" },
            new[] { "mail_empty", "Your mailbox is empty.", "Seu correio está vazio." },
            new[] { "mail_expired", "Listing expired", "Anúncio expirou" },
            new[] { "mail_cancelled", "Removed by an admin", "Removido por um admin" },

            new[] { "config_title", "Configure NPC: {0}", "Configurar NPC: {0}" },
            new[] { "dress_title", "Dress NPC: {0}", "Vestir NPC: {0}" },
            new[] { "btn_go_dress", "Dress (Alt+E)", "Vestir (Alt+E)" },
            new[] { "btn_go_config", "Configure (Shift+E)", "Configurar (Shift+E)" },
            new[] { "lbl_function", "Function (one per NPC)", "Função (uma por NPC)" },
            new[] { "role_vip", "VIP", "VIP" },
            new[] { "lbl_access", "Who uses", "Quem usa" },
            new[] { "access_all", "Everyone", "Todos" },
            new[] { "access_vip", "VIP only", "Só VIP" },
            new[] { "access_tag", "Only tag:", "Só a tag:" },
            new[] { "msg_npc_vip_only", "Only VIP players can talk to this NPC.", "Só jogadores VIP podem falar com este NPC." },
            new[] { "msg_npc_tag_only", "Only players with the [{0}] tag can talk to this NPC.", "Só quem tem a tag [{0}] pode falar com este NPC." },

            new[] { "vip_until", "Until {0} ({1} left)", "Até {0} (faltam {1})" },
            new[] { "vip_not", "You are not VIP.", "Você não é VIP." },
            new[] { "vip_current", "(your level)", "(seu nível)" },
            new[] { "vip_perk_slots", "<b>+{0} slots</b> in your item bank ({1} in total)", "<b>+{0} espaços</b> no banco de itens ({1} no total)" },
            new[] { "vip_perk_territories", "Up to <b>{0} territories</b> (without VIP: {1})", "Até <b>{0} territórios</b> (sem VIP: {1})" },
            new[] { "vip_perk_tag", "<color={0}>[{1}]</color> tag and colored name above your head and in the chat", "Tag <color={0}>[{1}]</color> e nome colorido em cima da cabeça e no chat" },
            new[] { "vip_perk_color", "<color={0}>Colored name</color> above your head and in the chat", "<color={0}>Nome colorido</color> em cima da cabeça e no chat" },
            new[] { "vip_perk_shop", "<b>{0}% off</b> buying from merchants", "<b>{0}% de desconto</b> comprando nos mercadores" },
            new[] { "vip_perk_auc", "<b>{0}% less</b> auction sale tax", "<b>{0}% a menos</b> na taxa de venda do leilão" },
            new[] { "vip_perk_auc_free", "<b>No auction sale tax</b>", "<b>Sem taxa</b> de venda no leilão" },
            new[] { "vip_perk_listings", "<b>+{0} listings</b> in the auction", "<b>+{0} anúncios</b> no leilão" },
            new[] { "vip_perk_quests", "<b>+{0} active quests</b> at the same time", "<b>+{0} missões ativas</b> ao mesmo tempo" },
            new[] { "vip_perk_reward", "<b>+{0}% coins</b> in quest rewards", "<b>+{0}% de moedas</b> na recompensa das missões" },
            new[] { "vip_perk_upkeep", "<b>{0}% off</b> territory upkeep", "<b>{0}% de desconto</b> na manutenção dos territórios" },
            new[] { "vip_perk_mail", "<b>Free mail</b> (no fee)", "<b>Correio grátis</b> (sem taxa)" },
            new[] { "vip_perk_orders", "<b>+{0} orders</b> on the board", "<b>+{0} pedidos</b> no quadro" },
            new[] { "vip_perk_travel", "<b>{0}% off</b> travels", "<b>{0}% de desconto</b> nas viagens" },
            new[] { "vip_perk_travel_free", "<b>Free travels</b>", "<b>Viagens grátis</b>" },
            new[] { "vip_perk_vault_ore", "<b>Stores ores</b> (and anything that can't go through portals) in your bank", "<b>Guarda minério</b> (e o que não passa no portal) no seu banco" },
            new[] { "vip_perk_name_style", "<b>Style your name: color, gradient and font</b>", "<b>Estilize seu nome: cor, degradê e fonte</b>" },
            new[] { "vip_perk_own_color", "<b>Choose your own name color</b>", "<b>Escolha a cor do seu nome</b>" },
            new[] { "vip_perk_kit", "<b>VIP kit</b>: {0} that never break and use no stamina (once per VIP bought)", "<b>Kit VIP</b>: {0} que não quebram e não gastam stamina (um por VIP comprado)" },
            new[] { "vip_kit_line", "Kit VIP: {0}", "Kit VIP: {0}" },
            new[] { "vip_kit_taken", "(already taken for this VIP)", "(já pego nesse VIP)" },
            new[] { "btn_vip_kit", "Take kit", "Pegar kit" },
            new[] { "btn_vip_kit_new", "Take new tools ({0})", "Pegar ferramentas novas ({0})" },
            new[] { "msg_vip_kit_space", "You need {0} free slots in your inventory.", "Precisa de {0} espaços livres no inventário." },
            new[] { "msg_vip_kit_got", "You got your VIP kit!", "Você pegou seu kit VIP!" },
            new[] { "vip_kit_tip", "VIP kit: never breaks and uses no stamina.", "Kit VIP: não quebra e não gasta stamina." },
            new[] { "vip_kit_tip_off", "VIP kit: only works for its owner while VIP is active.", "Kit VIP: só funciona com o dono enquanto o VIP dele valer." },
            new[] { "vip_color_title", "Your name color", "Cor do seu nome" },
            new[] { "btn_vip_color_reset", "Default", "Padrão" },
            new[] { "msg_vip_color_saved", "Name color saved.", "Cor do nome salva." },
            new[] { "msg_vip_font_saved", "Name font saved.", "Fonte do nome salva." },
            new[] { "btn_vip_gradient_on", "Gradient: on", "Degradê: ligado" },
            new[] { "btn_vip_gradient_off", "Gradient: off", "Degradê: desligado" },
            new[] { "vip_color_from", "From", "De" },
            new[] { "vip_color_to", "To", "Até" },
            new[] { "vip_font_title", "Your name font", "Fonte do seu nome" },
            new[] { "vip_preview", "Preview:", "Prévia:" },
            new[] { "vip_perk_npcs", "Access to the VIP-only NPCs", "Acesso aos NPCs exclusivos de VIP" },
            new[] { "vip_perk_keep", "When it ends nothing is lost: items in the extra slots stay there (you can only take them out)", "Quando acaba você não perde nada: os itens nos espaços extras ficam lá (só dá pra tirar)" },
            new[] { "vip_pack", "VIP for {0} days", "VIP por {0} dias" },
            new[] { "vip_pack_extend", "+{0} days of VIP", "+{0} dias de VIP" },
            new[] { "vip_pack_upgrade", "+{0} days (your remaining time is converted to this level)", "+{0} dias (o tempo que sobra é convertido pra esse nível)" },
            new[] { "vip_no_packs", "No VIP packages for sale.", "Nenhum pacote de VIP à venda." },
            new[] { "msg_vip_given", "An admin gave you {0} days of VIP!", "Um admin te deu {0} dias de VIP!" },

            new[] { "msg_saved_tag", "Tag saved for {0}.", "Tag salva pra {0}." },
            new[] { "admin_title", "Admin panel — {0}", "Painel do admin — {0}" },
            new[] { "admin_pick", "Pick a player on the left.", "Escolha um jogador na esquerda." },
            new[] { "admin_tag", "Tag (title before the name)", "Tag (título antes do nome)" },
            new[] { "admin_color", "Tag color", "Cor da tag" },
            new[] { "btn_save_tag", "Save tag", "Salvar tag" },
            new[] { "btn_clear_tag", "Remove tag", "Tirar tag" },
            new[] { "admin_vip", "VIP", "VIP" },
            new[] { "admin_vip_on", "VIP until {0} ({1} left)", "VIP até {0} (faltam {1})" },
            new[] { "admin_vip_off", "Not VIP", "Não é VIP" },
            new[] { "btn_vip_days", "+{0} days", "+{0} dias" },
            new[] { "btn_vip_remove", "Remove VIP", "Tirar VIP" },
            new[] { "admin_preview", "Preview:", "Prévia:" },

            new[] { "role_none", "Talk only", "Só conversa" },
            new[] { "lbl_npc_quests", "This NPC's quests", "Missões deste NPC" },
            new[] { "btn_new_quest", "Create quest", "Criar missão" },
            new[] { "btn_add_existing", "Add existing quest", "Adicionar missão existente" },
            new[] { "npc_no_quests", "No quests yet. Click \"Create quest\".", "Nenhuma missão ainda. Clique em \"Criar missão\"." },
            new[] { "btn_edit", "Edit", "Editar" },
            new[] { "btn_remove", "Remove", "Tirar" },
            new[] { "qe_title_npc", "Quests of {0}", "Missões de {0}" },
            new[] { "qe_title", "Quest Editor", "Editor de Missões" },
            new[] { "qe_new", "New quest", "Nova missão" },
            new[] { "qe_new_title", "New quest", "Nova missão" },
            new[] { "qe_name", "Quest name", "Nome da missão" },
            new[] { "qe_offer_text", "What the NPC says when offering", "O que o NPC fala ao oferecer" },
            new[] { "qe_offer_hint", "The story / request. Press Enter for a new line.", "A história / o pedido. Enter quebra linha." },
            new[] { "qe_done_text", "What the NPC says when you turn it in", "O que o NPC fala quando você entrega" },
            new[] { "qe_objectives", "What the player has to do", "O que o jogador tem que fazer" },
            new[] { "qe_add_objective", "Add objective", "Adicionar objetivo" },
            new[] { "qe_type_kill", "Kill", "Matar" },
            new[] { "qe_type_collect", "Bring", "Trazer" },
            new[] { "qe_type_talk", "Talk to", "Falar com" },
            new[] { "qe_type_deliver", "Take to", "Levar" },
            new[] { "qe_type_explore", "Explore", "Explorar" },
            new[] { "qe_type_skill", "Skill", "Habilidade" },
            new[] { "qe_type_craft", "Craft", "Fabricar" },
            new[] { "qe_type_build", "Build", "Construir" },
            new[] { "qe_type_cook", "Cook", "Cozinhar" },
            new[] { "qe_type_plant", "Plant", "Plantar" },
            new[] { "qe_type_harvest", "Harvest", "Colher" },
            new[] { "qe_type_fish", "Fish", "Pescar" },
            new[] { "qe_type_tame", "Tame", "Domar" },
            new[] { "qe_here", "Here", "Aqui" },
            new[] { "qe_place", "Place", "Lugar" },
            new[] { "qe_radius", "Radius", "Raio" },
            new[] { "qe_to", "to", "para" },
            new[] { "qe_kind", "Type", "Tipo" },
            new[] { "qe_any_order", "Any order", "Qualquer ordem" },
            new[] { "qe_in_order", "One step at a time", "Um passo de cada vez" },
            new[] { "qe_take", "Items the player brings", "Itens que o jogador traz" },
            new[] { "qe_take_hint", "When turning in: the NPC keeps them (\"Tirar = sim\" in the file), the player keeps them and only shows them (\"Tirar = não\"), or the server config ColetarTiraItens.", "Na entrega: o NPC fica com eles (\"Tirar = sim\" no arquivo), o jogador só mostra e fica com eles (\"Tirar = não\"), ou vale a config ColetarTiraItens do servidor." },
            new[] { "qe_take_default", "Server default", "Padrão do servidor" },
            new[] { "qe_take_yes", "NPC keeps them", "Ficam com o NPC" },
            new[] { "qe_take_no", "Player keeps them", "Ficam com o jogador" },
            new[] { "dlg_items_taken", "The items you bring stay with the NPC when you turn in.", "Os itens pedidos ficam com o NPC na entrega." },
            new[] { "dlg_items_kept", "You only need to show the items: you keep them.", "Você só precisa mostrar os itens: eles continuam com você." },
            new[] { "qe_choose", "Choose", "Escolher" },
            new[] { "qe_amount", "Amount", "Qtd." },
            new[] { "qe_level", "Level", "Nível" },
            new[] { "qe_rewards", "Rewards", "Recompensas" },
            new[] { "qe_add_reward", "Add item", "Adicionar item" },
            new[] { "qe_currency", "{0} (goes to the bank):", "{0} (vai pro banco):" },
            new[] { "qe_xp", "Level XP:", "XP de nível:" },
            new[] { "qe_levels", "Levels", "Níveis" },
            new[] { "qe_pick_skill", "Choose a skill", "Escolha a habilidade" },
            new[] { "qe_skillup", "Skill up:", "Treino:" },
            new[] { "qe_requirements", "Requirements", "Requisitos" },
            new[] { "qe_req_quest", "Quest done before", "Missão feita antes" },
            new[] { "qe_req_boss", "Boss defeated", "Boss derrotado" },
            new[] { "qe_nothing_f", "None", "Nenhuma" },
            new[] { "qe_nothing_m", "None", "Nenhum" },
            new[] { "qe_repeat", "Renewal", "Renovação" },
            new[] { "qe_once", "Only once", "Só uma vez" },
            new[] { "qe_repeats", "Renews", "Renova" },
            new[] { "qe_every", "every", "a cada" },
            new[] { "qe_hours", "hours", "horas" },
            new[] { "qe_week", "1 week", "1 semana" },
            new[] { "qe_repeat_hint", "Real hours, counted per player from the moment they turn it in.", "Horas reais, contadas por jogador a partir da entrega." },
            new[] { "qe_turnin", "Turn in to (NPC name)", "Entregar para (nome do NPC)" },
            new[] { "qe_turnin_hint", "Empty = the same NPC that gives the quest.", "Vazio = o mesmo NPC que dá a missão." },
            new[] { "qe_pick_item", "Choose an item", "Escolha um item" },
            new[] { "qe_pick_piece", "Choose a piece", "Escolha uma peça" },
            new[] { "qe_pick_type", "Objective type", "Tipo do objetivo" },
            new[] { "qe_pick_creature", "Choose a creature", "Escolha uma criatura" },
            new[] { "qe_pick_npc", "Choose an NPC (only NPCs nearby show up)", "Escolha um NPC (só aparecem NPCs por perto)" },
            new[] { "qe_back", "Back to NPC", "Voltar pro NPC" },
            new[] { "qe_delete", "Delete quest", "Excluir missão" },
            new[] { "qe_err_title", "Give the quest a name.", "Dê um nome pra missão." },
            new[] { "qe_err_objective", "Add at least one objective (pick the target).", "Adicione pelo menos um objetivo (escolha o alvo)." },
            new[] { "msg_quest_saved", "Quest saved: {0}", "Missão salva: {0}" },
            new[] { "msg_quest_deleted", "Quest deleted: {0}", "Missão excluída: {0}" },
            new[] { "btn_reload_files", "Reload quest files", "Recarregar arquivos" },

            new[] { "role_guild", "Guild master", "Guildas" },
            new[] { "access_guild", "Only guild:", "Só a guilda:" },
            new[] { "btn_search", "Search...", "Pesquisar..." },
            new[] { "msg_npc_guild_only", "Only members of the guild {0} can use this NPC.", "Só membros da guilda {0} podem usar esse NPC." },
            new[] { "btn_accept_guild", "Accept for the guild", "Aceitar pra guilda" },
            new[] { "qe_who", "Who does it", "Quem faz" },
            new[] { "qe_solo", "Each player", "Cada jogador" },
            new[] { "qe_guild", "The guild", "A guilda" },
            new[] { "qe_guild_hint", "Guild quest: accepted for the whole guild (by ranks with permission). Kills and talks of any member count, items are delivered in the guild window. The currency reward goes to the guild bank and the items are mailed to everyone who helped.", "Missão de guilda: aceita pra guilda toda (por quem tem permissão). Abates e conversas de qualquer membro contam, os itens são entregues na janela da guilda. A moeda vai pro banco da guilda e os itens vão pelo correio pra todo mundo que ajudou." },
            new[] { "cmd_guild_chat", "Guild chat: /g message", "Chat da guilda: /g mensagem" },

            new[] { "g_title", "Guild", "Guilda" },
            new[] { "g_none", "You're not in a guild.", "Você não está numa guilda." },
            new[] { "g_none_hint", "Talk to a Guild master NPC to create one, or accept an invite below.", "Fale com um NPC de Guildas pra criar uma, ou aceite um convite abaixo." },
            new[] { "g_create_title", "Create a guild", "Criar guilda" },
            new[] { "g_name", "Name", "Nome" },
            new[] { "g_tag", "Short tag", "Sigla" },
            new[] { "g_color", "Color", "Cor" },
            new[] { "btn_g_create", "Create guild", "Criar guilda" },
            new[] { "g_create_hint", "The tag (up to 5 letters) shows before your name; without it the full name shows. Level 1 has room for {0} members; leveling up adds more.", "A sigla (até 5 letras) aparece antes do nome; sem ela aparece o nome inteiro. O nível 1 tem vaga pra {0} membros; subindo de nível abre mais." },
            new[] { "g_invites", "Invites", "Convites" },
            new[] { "g_invite_guest", "invited you as a guest ({0}h)", "te convidou como convidado ({0}h)" },
            new[] { "g_invite_member", "invited you to join", "te convidou pra entrar" },
            new[] { "g_invited_by", "by {0}", "por {0}" },
            new[] { "btn_decline", "Decline", "Recusar" },
            new[] { "g_level", "Level {0}", "Nível {0}" },
            new[] { "g_level_max", "Max level", "Nível máximo" },
            new[] { "g_xp", "XP {0}/{1}", "XP {0}/{1}" },
            new[] { "g_members_count", "Members {0}/{1}", "Membros {0}/{1}" },
            new[] { "g_guest_until", "Guest for {0}", "Convidado por mais {0}" },
            new[] { "btn_g_leave_guest", "Stop being a guest", "Sair (convidado)" },
            new[] { "g_tab_members", "Members", "Membros" },
            new[] { "g_tab_chat", "Chat", "Chat" },
            new[] { "g_tab_quests", "Quests", "Missões" },
            new[] { "g_tab_bank", "Bank", "Banco" },
            new[] { "g_tab_ranks", "Ranks", "Cargos" },
            new[] { "g_tab_settings", "Settings", "Configurar" },
            new[] { "g_guests", "Temporary guests", "Convidados temporários" },
            new[] { "g_guest_left", "{0} left · invited by {1}", "faltam {0} · convidado por {1}" },
            new[] { "g_guest_short", "guest", "convidado" },
            new[] { "g_pending", "Pending invites", "Convites pendentes" },
            new[] { "g_as_guest", "as guest", "como convidado" },
            new[] { "g_as_member", "as member", "como membro" },
            new[] { "g_invite_player", "Player:", "Jogador:" },
            new[] { "btn_g_invite", "Invite", "Convidar" },
            new[] { "btn_g_invite_guest", "Invite as guest ({0}h)", "Convidar como convidado ({0}h)" },
            new[] { "g_contributed", "XP given: {0}", "XP dado: {0}" },
            new[] { "btn_g_promote", "Promote", "Promover" },
            new[] { "btn_g_demote", "Demote", "Rebaixar" },
            new[] { "btn_g_kick", "Kick", "Expulsar" },
            new[] { "btn_g_make_leader", "Make leader", "Passar liderança" },
            new[] { "g_chat_empty", "No messages yet.", "Nenhuma mensagem ainda." },
            new[] { "g_chat_hint", "Tip: type /g message in the game chat to talk to the guild from anywhere.", "Dica: digite /g mensagem no chat do jogo pra falar com a guilda de qualquer lugar." },
            new[] { "g_quests_hint", "Guild quests are accepted and turned in at quest NPCs (up to {0} at a time). Kills and talks of any member count; deliver the items here.", "Missões de guilda são aceitas e entregues nos NPCs de missão (até {0} ao mesmo tempo). Abates e conversas de qualquer membro contam; entregue os itens aqui." },
            new[] { "g_no_quests", "No active guild quests.", "Nenhuma missão de guilda ativa." },
            new[] { "g_helpers", "{0} helping", "{0} ajudando" },
            new[] { "btn_g_contribute", "Deliver {0}", "Entregar {0}" },
            new[] { "g_reward_rule", "(currency to the guild bank, items by mail to everyone who helped)", "(moeda pro banco da guilda, itens pelo correio pra quem ajudou)" },
            new[] { "g_bank_balance", "Balance:", "Saldo:" },
            new[] { "g_bank_hint", "Deposit and withdraw at any banker NPC (guild tab). Withdrawing needs the permission of your rank.", "Deposite e saque em qualquer NPC banqueiro (aba da guilda). Sacar precisa da permissão do seu cargo." },
            new[] { "g_log", "Log", "Registro" },
            new[] { "g_ranks_hint", "Click a permission to turn it on or off for that rank.", "Clique numa permissão pra ligar ou desligar pra esse cargo." },
            new[] { "g_ranks_view", "Only the leader can change the permissions.", "Só o líder pode mudar as permissões." },
            new[] { "g_leader_all", "Can do everything.", "Pode tudo." },
            new[] { "g_motd", "Message of the day", "Mensagem da guilda" },
            new[] { "btn_g_leave", "Leave guild", "Sair da guilda" },
            new[] { "btn_g_disband", "Disband guild", "Desfazer guilda" },
            new[] { "grank_0", "Recruit", "Recruta" },
            new[] { "grank_1", "Member", "Membro" },
            new[] { "grank_2", "Officer", "Oficial" },
            new[] { "grank_3", "Leader", "Líder" },
            new[] { "gperm_1", "Invite members", "Convidar membros" },
            new[] { "gperm_2", "Kick", "Expulsar" },
            new[] { "gperm_4", "Withdraw from bank", "Sacar do banco" },
            new[] { "gperm_8", "Promote / demote", "Promover / rebaixar" },
            new[] { "gperm_16", "Manage territory", "Mexer no território" },
            new[] { "gperm_32", "Guild quests", "Missões de guilda" },
            new[] { "gperm_64", "Edit message and tag", "Editar mensagem e sigla" },
            new[] { "gperm_128", "Invite guests", "Convidar convidados" },
            new[] { "gperm_512", "Build guild items", "Construir itens da guilda" },
            new[] { "glog_create", "{0} created the guild {1}", "{0} criou a guilda {1}" },
            new[] { "glog_join", "{0} joined the guild", "{0} entrou na guilda" },
            new[] { "glog_leave", "{0} left the guild", "{0} saiu da guilda" },
            new[] { "glog_kick", "{0} kicked {1}", "{0} expulsou {1}" },
            new[] { "glog_guest", "{0} is now a guest (invited by {1})", "{0} virou convidado (por {1})" },
            new[] { "glog_guest_left", "{0} stopped being a guest", "{0} deixou de ser convidado" },
            new[] { "glog_guest_removed", "{0} removed the guest {1}", "{0} tirou o convidado {1}" },
            new[] { "glog_promote", "{0} promoted {1} to {2}", "{0} promoveu {1} a {2}" },
            new[] { "glog_demote", "{0} demoted {1} to {2}", "{0} rebaixou {1} a {2}" },
            new[] { "glog_leader", "{0} passed the leadership to {1}", "{0} passou a liderança pra {1}" },
            new[] { "glog_perms", "{0} changed the permissions of {1}", "{0} mudou as permissões de {1}" },
            new[] { "glog_info", "{0} edited the guild", "{0} editou a guilda" },
            new[] { "glog_deposit", "{0} deposited {1}x {2}", "{0} depositou {1}x {2}" },
            new[] { "glog_withdraw", "{0} withdrew {1}x {2}", "{0} sacou {1}x {2}" },
            new[] { "glog_level", "The guild reached level {1}!", "A guilda chegou no nível {1}!" },
            new[] { "glog_quest_accept", "{0} accepted the quest {1}", "{0} aceitou a missão {1}" },
            new[] { "glog_quest_abandon", "{0} abandoned the quest {1}", "{0} abandonou a missão {1}" },
            new[] { "glog_quest_done", "{0} completed the quest {1}", "{0} concluiu a missão {1}" },

            new[] { "msg_g_already", "You're already in a guild.", "Você já está numa guilda." },
            new[] { "msg_g_bad_name", "The name needs at least 3 letters.", "O nome precisa ter pelo menos 3 letras." },
            new[] { "msg_g_name_taken", "There's already a guild with that name or tag.", "Já existe uma guilda com esse nome ou sigla." },
            new[] { "msg_g_no_money", "You need {0} {1} in the bank to create a guild.", "Você precisa de {0} {1} no banco pra criar uma guilda." },
            new[] { "msg_g_created", "Guild created: {0}", "Guilda criada: {0}" },
            new[] { "msg_g_no_perm", "Your rank can't do that.", "Seu cargo não pode fazer isso." },
            new[] { "msg_g_no_player", "Player not found: {0}", "Jogador não encontrado: {0}" },
            new[] { "msg_g_is_member", "{0} is already in the guild.", "{0} já está na guilda." },
            new[] { "msg_g_other_guild", "{0} is already in another guild.", "{0} já está em outra guilda." },
            new[] { "msg_g_full", "The guild is full. Level it up to get more room.", "A guilda está cheia. Suba de nível pra abrir vagas." },
            new[] { "msg_g_guests_full", "Guest limit reached.", "Limite de convidados atingido." },
            new[] { "msg_g_invited", "Invite sent to {0}.", "Convite mandado pra {0}." },
            new[] { "msg_g_guest_invited", "Guest invite sent to {0}.", "Convite de convidado mandado pra {0}." },
            new[] { "msg_g_got_invite", "{1} invited you to the guild {0}. Open the guild window to answer.", "{1} te convidou pra guilda {0}. Abra a janela da guilda pra responder." },
            new[] { "msg_g_got_guest_invite", "{1} invited you as a guest of {0}. Open the guild window to answer.", "{1} te convidou como convidado da {0}. Abra a janela da guilda pra responder." },
            new[] { "msg_g_joined", "{0} joined {1}!", "{0} entrou na {1}!" },
            new[] { "msg_g_guest_joined", "{0} is now a guest of {1}.", "{0} agora é convidado da {1}." },
            new[] { "msg_g_leader_leave", "Pass the leadership to someone before leaving (or disband the guild).", "Passe a liderança pra alguém antes de sair (ou desfaça a guilda)." },
            new[] { "msg_g_left", "{0} left the guild.", "{0} saiu da guilda." },
            new[] { "msg_g_you_left", "You left {0}.", "Você saiu da {0}." },
            new[] { "msg_g_kicked", "You were kicked from {0}.", "Você foi expulso da {0}." },
            new[] { "msg_g_kicked_other", "{1} kicked {0}.", "{1} expulsou {0}." },
            new[] { "msg_g_guest_removed", "You're no longer a guest of {0}.", "Você não é mais convidado da {0}." },
            new[] { "msg_g_guest_expired", "Your time as a guest of {0} ended.", "Seu tempo de convidado da {0} acabou." },
            new[] { "msg_g_promoted", "You were promoted to {0}!", "Você foi promovido a {0}!" },
            new[] { "msg_g_demoted", "You were demoted to {0}.", "Você foi rebaixado a {0}." },
            new[] { "msg_g_new_leader", "{0} is the new leader of the guild!", "{0} é o novo líder da guilda!" },
            new[] { "msg_g_saved", "Guild saved.", "Guilda salva." },
            new[] { "msg_g_disbanded", "The guild {0} was disbanded.", "A guilda {0} foi desfeita." },
            new[] { "msg_g_level_up", "{0} reached level {1}!", "{0} chegou no nível {1}!" },
            new[] { "msg_g_quest_accepted", "Guild quest accepted: {0} (by {1})", "Missão de guilda aceita: {0} (por {1})" },
            new[] { "msg_g_quest_done", "Guild quest complete: {0}! Check the mail for your reward.", "Missão de guilda concluída: {0}! Veja o correio pra pegar a recompensa." },
            new[] { "msg_g_contributed", "Delivered {0}x {1} to the guild.", "Entregue {0}x {1} pra guilda." },

            new[] { "admin_tab_events", "Guild events", "Eventos de guilda" },
            new[] { "admin_ev_none", "No event running.", "Nenhum evento rodando." },
            new[] { "admin_ev_no_finishers", "No guild completed it yet.", "Nenhuma guilda completou ainda." },
            new[] { "btn_ev_stop", "End event now", "Encerrar agora" },
            new[] { "admin_ev_start_title", "Start or schedule an event", "Começar ou agendar um evento" },
            new[] { "admin_ev_quest", "Event quest:", "Missão do evento:" },
            new[] { "admin_ev_pick", "Pick an event quest", "Escolha uma missão de evento" },
            new[] { "admin_ev_hours", "Duration (h):", "Duração (h):" },
            new[] { "admin_ev_edit_quests", "Create / edit event quests", "Criar / editar missões de evento" },
            new[] { "btn_ev_start", "Start now", "Começar agora" },
            new[] { "admin_ev_or", "or every", "ou toda" },
            new[] { "admin_ev_at", "at", "às" },
            new[] { "btn_ev_schedule", "Schedule", "Agendar" },
            new[] { "admin_ev_hint", "Every guild that completes the quest before the time runs out wins: currency to the guild bank, items to the leader's mail and guild XP. The schedule uses the server clock. Only one event runs at a time.", "Toda guilda que completar a missão antes do tempo acabar ganha: moeda no banco da guilda, itens no correio do líder e XP pra guilda. A agenda usa o relógio do servidor. Roda um evento por vez." },
            new[] { "admin_ev_schedules", "Schedule", "Agenda" },
            new[] { "admin_ev_no_schedules", "Nothing scheduled.", "Nada agendado." },
            new[] { "admin_ev_duration", "{0}h", "{0}h" },
            new[] { "admin_ev_history", "Past events", "Eventos anteriores" },
            new[] { "msg_ev_bad_hours", "Invalid duration.", "Duração inválida." },
            new[] { "msg_ev_bad_schedule", "Invalid schedule (check the quest and the time, e.g. 20:00).", "Agenda inválida (confira a missão e o horário, ex: 20:00)." },
            new[] { "msg_ev_scheduled", "Event scheduled.", "Evento agendado." },
            new[] { "msg_ev_running", "There's already an event running.", "Já tem um evento rodando." },
            new[] { "day_all", "Every day", "Todo dia" },
            new[] { "day_0", "Sunday", "Domingo" },
            new[] { "day_1", "Monday", "Segunda" },
            new[] { "day_2", "Tuesday", "Terça" },
            new[] { "day_3", "Wednesday", "Quarta" },
            new[] { "day_4", "Thursday", "Quinta" },
            new[] { "day_5", "Friday", "Sexta" },
            new[] { "day_6", "Saturday", "Sábado" },
            new[] { "ann_ev_start", "GUILD EVENT: {0}\nEvery guild that completes it in {1}h wins: {2}", "EVENTO DE GUILDA: {0}\nToda guilda que completar em {1}h ganha: {2}" },
            new[] { "ann_ev_warn", "Guild event {0} ends in {1}!", "O evento de guilda {0} acaba em {1}!" },
            new[] { "ann_ev_guild_done", "The guild {0} completed the event {1}! ({2}º)", "A guilda {0} completou o evento {1}! ({2}ª)" },
            new[] { "ann_ev_end", "Guild event {0} is over! {1} guild(s) completed it: {2}", "O evento de guilda {0} acabou! {1} guilda(s) completaram: {2}" },
            new[] { "ann_ev_end_none", "Guild event {0} is over. No guild completed it.", "O evento de guilda {0} acabou. Nenhuma guilda completou." },
            new[] { "glog_event_done", "The guild completed the event {1}!", "A guilda completou o evento {1}!" },
            new[] { "tracker_event", "Event: {0}", "Evento: {0}" },
            new[] { "tracker_event_no_guild", "Join a guild to take part", "Entre numa guilda pra participar" },
            new[] { "tracker_event_done", "Your guild completed it!", "Sua guilda completou!" },
            new[] { "trader_bank_paid", "{0} {1} paid from the bank", "{0} {1} saíram do banco" },
            new[] { "tracker_in_bag", "(in bag: {0} · hand in at the guild window)", "(na bolsa: {0} · entregue na janela da guilda)" },
            new[] { "tracker_event_finishers", "{0} guild(s) completed", "{0} guilda(s) completaram" },
            new[] { "g_event_left", "{0} left", "faltam {0}" },
            new[] { "g_event_reward_rule", "(currency to the guild bank, items to the leader's mail)", "(moeda pro banco da guilda, itens pro correio do líder)" },
            new[] { "g_event_finishers", "Completed: {0}", "Completaram: {0}" },
            new[] { "qe_event", "Guild event", "Evento de guilda" },
            new[] { "qe_event_hint", "Event quest: doesn't show at NPCs. Start it in F8 → Guild events (now or scheduled). It runs for every guild at once; kills and talks of any member count and items are delivered in the guild window.", "Missão de evento: não aparece nos NPCs. Comece no F8 → Eventos de guilda (na hora ou agendado). Roda pra todas as guildas ao mesmo tempo; abates e conversas de qualquer membro contam e os itens são entregues na janela da guilda." },
            new[] { "qe_title_events", "Event quests", "Missões de evento" },

            new[] { "role_rank", "Ranking", "Ranking" },
            new[] { "btn_ranking", "Ranking", "Ranking" },
            new[] { "rank_title", "Ranking", "Ranking" },
            new[] { "rank_players", "Players", "Jogadores" },
            new[] { "rank_guilds", "Guilds", "Guildas" },
            new[] { "rank_p_overall", "Overall", "Geral" },
            new[] { "rank_points", "{0} pts", "{0} pts" },
            new[] { "rank_g_overall", "Overall", "Geral" },
            new[] { "rank_p_quests", "Quests", "Missões" },
            new[] { "rank_p_kills", "Kills", "Abates" },
            new[] { "rank_p_bosses", "Bosses", "Chefões" },
            new[] { "rank_p_events", "Events", "Eventos" },
            new[] { "rank_p_sold", "Sales", "Vendas" },
            new[] { "rank_p_explore", "Explored", "Exploração" },
            new[] { "rank_p_rich", "Richest", "Mais rico" },
            new[] { "rank_g_level", "Level", "Nível" },
            new[] { "rank_g_events", "Events", "Eventos" },
            new[] { "rank_g_quests", "Guild quests", "Missões" },
            new[] { "rank_g_members", "Members", "Membros" },
            new[] { "rank_g_rich", "Richest", "Mais rica" },
            new[] { "rank_empty", "Nobody here yet.", "Ninguém aqui ainda." },
            new[] { "rank_me", "You", "Você" },
            new[] { "rank_my_guild", "Your guild", "Sua guilda" },
            new[] { "rank_my_pos", "{0}: {1}º ({2})", "{0}: {1}º ({2})" },
            new[] { "rank_not_ranked", "{0}: not ranked yet", "{0}: ainda fora do ranking" },
            new[] { "rank_hint", "Updates every 30 s", "Atualiza a cada 30 s" },

            new[] { "cmd_global_chat", "Global chat: /gl message", "Chat global: /gl mensagem" },
            new[] { "chat_help_guild", "/g [text] - Guild chat", "/g [texto] - Chat da guilda" },
            new[] { "chat_help_global", "/gl [text] - Global chat (whole server)", "/gl [texto] - Chat global (todo o servidor)" },
            new[] { "chat_global_tag", "Global", "Global" },
            new[] { "msg_global_off", "The global chat is off on this server.", "O chat global está desligado neste servidor." },
            new[] { "msg_global_wait", "Wait a little before sending another global message.", "Espera um pouco antes de mandar outra mensagem no global." },
            new[] { "chan_say", "Normal", "Normal" },
            new[] { "chan_whisper", "Whisper", "Sussurro" },
            new[] { "chan_whisper_hint", "name message", "nome mensagem" },
            new[] { "chan_tip_say", "people close to you", "quem está perto de você" },
            new[] { "chan_tip_whisper", "private message: name message (/pm)", "mensagem privada: nome mensagem (/pm)" },
            new[] { "chan_tip_party", "your party (/p)", "seu grupo (/p)" },
            new[] { "chan_tip_guild", "your guild (/g)", "sua guilda (/g)" },
            new[] { "chan_tip_global", "the whole server (/gl)", "o servidor todo (/gl)" },
            new[] { "chat_help_pm", "/pm [name] [text] - Whisper (private message)", "/pm [nome] [texto] - Sussurro (mensagem privada)" },
            new[] { "chat_help_reply", "/r [text] - Answer the last whisper", "/r [texto] - Responde o último sussurro" },
            new[] { "cmd_pm", "Whisper: /pm name message", "Sussurro: /pm nome mensagem" },
            new[] { "cmd_reply", "Answer the last whisper: /r message", "Responde o último sussurro: /r mensagem" },
            new[] { "pm_from", "{0} whispers", "{0} sussurra" },
            new[] { "pm_to", "To {0}", "Para {0}" },
            new[] { "msg_pm_offline", "{0} is not online.", "{0} não está online." },
            new[] { "msg_pm_no_reply", "Nobody whispered to you yet.", "Ninguém te sussurrou ainda." },
            new[] { "chan_guild", "Guild", "Guilda" },
            new[] { "chan_global", "Global", "Global" },
            new[] { "chan_party", "Party", "Grupo" },
            new[] { "chat_party_tag", "Party", "Grupo" },
            new[] { "msg_ping", "{0} pinged the map ({1} m away)", "{0} marcou um ponto no mapa (a {1} m)" },
            new[] { "chat_help_party", "/p [text] - Party chat", "/p [texto] - Chat do grupo" },
            new[] { "cmd_party_chat", "Party chat: /p message", "Chat do grupo: /p mensagem" },

            new[] { "party_title", "Party", "Grupo" },
            new[] { "party_mine", "Your party ({0}/{1})", "Seu grupo ({0}/{1})" },
            new[] { "party_none", "You're not in a party. Invite someone from the list on the right: whoever accepts forms the party with you as the leader.", "Você não está em um grupo. Convide alguém da lista da direita: quem aceitar forma o grupo com você de líder." },
            new[] { "party_hint", "The party shares quest kills and level XP with whoever is close, has its own chat (/p) and shows up on the map and on the left of the screen.", "O grupo divide os abates de missão e o XP de nível com quem está perto, tem chat próprio (/p) e aparece no mapa e no lado esquerdo da tela." },
            new[] { "party_offline", "offline", "offline" },
            new[] { "party_dead", "Dead", "Morto" },
            new[] { "party_invites", "Invites", "Convites" },
            new[] { "party_invite_from", "{0} invited you", "{0} chamou você" },
            new[] { "party_online", "Players online", "Jogadores online" },
            new[] { "party_online_empty", "Nobody else online.", "Ninguém mais online." },
            new[] { "party_busy", "In a party", "Em grupo" },
            new[] { "party_in_mine", "In your party", "No seu grupo" },
            new[] { "btn_party_invite", "Invite", "Convidar" },
            new[] { "btn_party_lead", "Make leader", "Passar líder" },
            new[] { "btn_party_kick", "Kick", "Expulsar" },
            new[] { "btn_party_leave", "Leave party", "Sair do grupo" },
            new[] { "msg_p_invite_in", "{0} invited you to a party. Press {1} to answer.", "{0} chamou você pro grupo. Aperte {1} pra responder." },
            new[] { "msg_p_offline", "That player is not online.", "Esse jogador não está online." },
            new[] { "msg_p_not_leader", "Only the party leader can do that.", "Só o líder do grupo pode fazer isso." },
            new[] { "msg_p_full", "The party is full.", "O grupo está cheio." },
            new[] { "msg_p_busy", "{0} is already in a party.", "{0} já está em um grupo." },
            new[] { "msg_p_invited", "Invite sent to {0}.", "Convite mandado pra {0}." },
            new[] { "msg_p_invite_gone", "That invite isn't valid anymore.", "Esse convite não vale mais." },
            new[] { "msg_p_declined", "{0} declined the party invite.", "{0} recusou o convite do grupo." },
            new[] { "msg_p_already", "You're already in a party.", "Você já está em um grupo." },
            new[] { "msg_p_joined", "{0} joined the party.", "{0} entrou no grupo." },
            new[] { "msg_p_left", "{0} left the party.", "{0} saiu do grupo." },
            new[] { "msg_p_you_left", "You left the party.", "Você saiu do grupo." },
            new[] { "msg_p_kicked", "You were removed from the party.", "Você foi tirado do grupo." },
            new[] { "msg_p_disbanded", "The party is over.", "O grupo acabou." },
            new[] { "msg_p_new_leader", "{0} is the new party leader.", "{0} é o novo líder do grupo." },
            new[] { "msg_no_party", "You're not in a party.", "Você não está em um grupo." },

            new[] { "preview_drag", "Drag to turn", "Arraste pra girar" },
            new[] { "preview_face", "Face", "Rosto" },
            new[] { "preview_body", "Full body", "Corpo inteiro" },

            new[] { "g_browse", "Find a guild", "Procurar guilda" },
            new[] { "g_apply_msg", "Message:", "Mensagem:" },
            new[] { "btn_refresh", "Refresh", "Atualizar" },
            new[] { "g_browse_empty", "No guilds yet. Talk to a Guild master NPC to create the first one.", "Nenhuma guilda ainda. Fale com um NPC de Guildas pra criar a primeira." },
            new[] { "g_leader_name", "leader {0}", "líder {0}" },
            new[] { "g_applied", "Application sent", "Candidatura enviada" },
            new[] { "g_closed", "Not recruiting", "Não está recrutando" },
            new[] { "g_full", "Full", "Cheia" },
            new[] { "btn_g_apply", "Apply", "Candidatar" },
            new[] { "g_applications", "Applications ({0})", "Candidaturas ({0})" },
            new[] { "g_recruiting", "Applications:", "Candidaturas:" },
            new[] { "g_recruit_open", "Open", "Abertas" },
            new[] { "g_recruit_closed", "Closed", "Fechadas" },
            new[] { "glog_apply", "{0} applied to join", "{0} se candidatou" },
            new[] { "glog_app_accepted", "{0} accepted the application of {1}", "{0} aceitou a candidatura de {1}" },
            new[] { "glog_app_rejected", "{0} rejected the application of {1}", "{0} recusou a candidatura de {1}" },
            new[] { "msg_g_not_recruiting", "This guild isn't accepting applications.", "Essa guilda não está aceitando candidaturas." },
            new[] { "msg_g_apply_max", "You can apply to up to {0} guilds at a time.", "Você pode se candidatar a até {0} guildas ao mesmo tempo." },
            new[] { "msg_g_applied", "Application sent to {0}.", "Candidatura enviada pra {0}." },
            new[] { "msg_g_new_app", "{0} applied to join the guild. Open the guild window to answer.", "{0} se candidatou pra guilda. Abra a janela da guilda pra responder." },
            new[] { "msg_g_app_rejected", "Your application to {0} was declined.", "Sua candidatura pra {0} foi recusada." },

            new[] { "btn_rank_tooltip", "Ranking", "Ranking" },

            new[] { "role_territory", "Territories", "Territórios" },
            new[] { "admin_tab_territories", "Territories", "Territórios" },
            new[] { "tperm_1", "Build", "Construir" },
            new[] { "tperm_128", "Dismantle", "Desmontar" },
            new[] { "tperm_256", "Break buildings", "Quebrar construção" },
            new[] { "tperm_512", "Harvest", "Colher" },
            new[] { "tperm_1024", "Workbenches", "Bancadas" },
            new[] { "tperm_2048", "Beds", "Camas" },
            new[] { "tperm_4096", "Portals", "Portais" },
            new[] { "tperm_8192", "Signs/stands", "Placas/suportes" },
            new[] { "tperm_16384", "Drop items", "Soltar itens" },
            new[] { "tperm_32768", "Chop/mine", "Cortar/minerar" },
            new[] { "tperm_65536", "Tamed animals", "Animais domados" },
            new[] { "btn_terr_all", "All", "Tudo" },
            new[] { "btn_terr_none", "None", "Nada" },
            new[] { "tperm_2", "Terrain", "Terreno" },
            new[] { "tperm_4", "Plant", "Plantar" },
            new[] { "tperm_8", "Chests", "Baús" },
            new[] { "tperm_16", "Doors", "Portas" },
            new[] { "tperm_32", "Use (ovens, fires, carts, boats...)", "Usar (fornos, fogueiras, carroça, barco...)" },
            new[] { "tperm_64", "Pick up items", "Pegar itens" },
            new[] { "terr_title", "My territories", "Meus territórios" },
            new[] { "terr_none", "You don't have a territory.", "Você não tem território." },
            new[] { "terr_none_hint", "Buy one at a Territories NPC. Sizes for sale:", "Compre num NPC de Territórios. Tamanhos à venda:" },
            new[] { "terr_count", "Territories: {0}/{1}", "Territórios: {0}/{1}" },
            new[] { "terr_size_info", "radius {0} m · {1} {2} · upkeep {3}/week", "raio {0} m · {1} {2} · manutenção {3}/semana" },
            new[] { "terr_name", "Name:", "Nome:" },
            new[] { "terr_size_short", "{0} · radius {1} m", "{0} · raio {1} m" },
            new[] { "terr_not_placed", "Not placed yet. Go where you want it (the ring around you shows the size: green = free, red = touching another territory) and click below.", "Ainda não foi colocado. Vá até onde você quer (o anel em volta de você mostra o tamanho: verde = livre, vermelho = encostando em outro território) e clique abaixo." },
            new[] { "btn_terr_place", "Place it here", "Fixar aqui" },
            new[] { "terr_where", "Center at X {0}, Z {1}", "Centro em X {0}, Z {1}" },
            new[] { "terr_paid_until", "Upkeep paid until {0} (next: {1} {2}, taken from the bank automatically)", "Manutenção paga até {0} (próxima: {1} {2}, sai do banco sozinha)" },
            new[] { "terr_overdue", "OVERDUE: no protection! It will be removed {0} day(s) after the due date.", "ATRASADO: sem proteção! Some {0} dia(s) depois do vencimento." },
            new[] { "btn_terr_pay", "Pay 1 week ({0})", "Pagar 1 semana ({0})" },
            new[] { "terr_free", "Given by an admin: no upkeep.", "Dado por um admin: sem manutenção." },
            new[] { "terr_perms_title", "Who can do what", "Quem pode o quê" },
            new[] { "terr_guild", "My guild", "Minha guilda" },
            new[] { "terr_everyone", "Everyone", "Todo mundo" },
            new[] { "terr_players", "Players", "Jogadores" },
            new[] { "btn_terr_add", "Add", "Adicionar" },
            new[] { "terr_seeds", "Seeds allowed here (chosen by the admins): {0}", "Sementes permitidas aqui (os admins escolhem): {0}" },
            new[] { "terr_seeds_all", "all", "todas" },
            new[] { "btn_terr_abandon", "Abandon territory", "Abandonar território" },
            new[] { "terr_tab_buy", "Buy", "Comprar" },
            new[] { "terr_tab_how", "How it works", "Como funciona" },
            new[] { "terr_how_1_t", "What it is", "O que é" },
            new[] { "terr_how_1_b", "A protected area that belongs to you. Inside it nobody builds, dismantles, breaks your buildings, digs the ground, opens your chests or uses your stuff without your permission.", "Uma área protegida que é sua. Dentro dela ninguém constrói, desmonta, quebra suas construções, mexe no terreno, abre seus baús ou usa suas coisas sem a sua permissão." },
            new[] { "terr_how_2_t", "How to get one", "Como conseguir" },
            new[] { "terr_how_2_b", "• Buy a size in the <b>Buy</b> tab (paid with bank + bag).\n• Press <b>{0}</b> and walk to where you want it: a ring around you shows the size, <color=#8CF272>green</color> = you can, <color=#ff7766>red</color> = you can't.\n• Click <b>Place it here</b>. Once placed, only an admin can move it, so choose well!", "• Compre um tamanho na aba <b>Comprar</b> (paga com banco + bolsa).\n• Aperte <b>{0}</b> e ande até onde você quer: um anel em volta de você mostra o tamanho, <color=#8CF272>verde</color> = pode, <color=#ff7766>vermelho</color> = não pode.\n• Clique em <b>Fixar aqui</b>. Depois de fixado só um admin muda de lugar, então escolha bem!" },
            new[] { "terr_how_3_t", "Where you can't place it", "Onde não pode" },
            new[] { "terr_how_3_b", "• Touching another territory (no territory inside another).\n• Near dungeons, crypts, caves, boss altars, vendors, ruins, the world start and other points of interest.\n• Near ores (copper, tin, silver, obsidian, meteorites...).\n• Near creature spawners (nests, bone piles...).\n• Inside a guild war zone.\nThe world belongs to everyone: these places stay free for all.", "• Encostando em outro território (nada de território dentro de território).\n• Perto de masmorras, criptas, cavernas, altares de boss, vendedores, ruínas, o início do mundo e outros pontos de interesse.\n• Perto de minérios (cobre, estanho, prata, obsidiana, meteoritos...).\n• Perto de spawns de criaturas (ninhos, pilhas de ossos...).\n• Dentro de zona de guerra de guilda.\nO mundo é de todos: esses lugares ficam livres pra todo mundo." },
            new[] { "terr_how_4_t", "Who can do what", "Quem pode o quê" },
            new[] { "terr_how_4_b", "In the territories window (<b>{0}</b>) you choose, for your guild, for everyone and for players you add one by one, what each can do: build, dismantle, terrain, chop/mine, chests, doors, workbenches, portals, beds, picking up and dropping items...", "Na janela de territórios (<b>{0}</b>) você escolhe, pra sua guilda, pra todo mundo e pra jogadores que você adiciona um por um, o que cada um pode: construir, desmontar, terreno, cortar/minerar, baús, portas, bancadas, portais, camas, pegar e soltar itens..." },
            new[] { "terr_how_5_t", "Upkeep", "Manutenção" },
            new[] { "terr_how_5_b", "Every week the upkeep is taken from your bank (the first week comes paid). Without money the territory <color=#ff7766>loses its protection</color> and is removed after a few days, with warnings in your mail. You can also pay weeks in advance.", "Toda semana a manutenção sai do seu banco (a primeira semana já vem paga). Sem dinheiro o território <color=#ff7766>fica sem proteção</color> e some depois de alguns dias, com avisos no seu correio. Dá pra pagar semanas adiantado também." },
            new[] { "terr_how_6_t", "Levels", "Níveis" },
            new[] { "terr_how_6_b", "In the territories window (<b>{0}</b>) you buy levels: bigger radius, cheaper upkeep and, at the higher levels, <b>no raids</b> inside it.", "Na janela de territórios (<b>{0}</b>) você compra níveis: raio maior, manutenção mais barata e, nos níveis mais altos, <b>sem invasões</b> dentro dele." },
            new[] { "terr_how_7_t", "In the world", "No mundo" },
            new[] { "terr_how_7_b", "Close to a territory you see its border on the ground and a shield dome around it: <color=#66CCFF>blue</color> = yours or with access, <color=#FFD54A>yellow</color> = admin zone, <color=#ff7766>red</color> = someone else's (it shakes when someone without permission tries something). Its name shows when you enter or leave, and it appears on the map.", "Perto de um território você vê a borda no chão e uma bolha em volta: <color=#66CCFF>azul</color> = seu ou com acesso, <color=#FFD54A>amarelo</color> = zona do admin, <color=#ff7766>vermelho</color> = de outro (ela treme quando alguém sem permissão tenta mexer). O nome aparece ao entrar e sair, e ele fica no mapa." },
            new[] { "terr_buy_hint", "Buy a size and place it where you want with the territories window ({0}). The first week of upkeep is included.", "Compre um tamanho e fixe onde quiser pela janela de territórios ({0}). A primeira semana de manutenção já vem paga." },
            new[] { "terr_no_sizes", "No sizes for sale.", "Nenhum tamanho à venda." },
            new[] { "btn_terr_open", "My territories ({0})", "Meus territórios ({0})" },
            new[] { "terr_unprotected", "(unprotected)", "(sem proteção)" },
            new[] { "terr_admin_zone", "Admin zone", "Zona do admin" },
            new[] { "terr_default_name", "{0}'s territory", "Território de {0}" },
            new[] { "terr_mail_from", "Territories", "Territórios" },
            new[] { "terr_mail_overdue", "The upkeep of {0} is overdue ({1}) and it has no protection now. Pay it in the territories window or it will be removed in {2} day(s).", "A manutenção de {0} venceu ({1}) e ele está sem proteção. Pague na janela de territórios ou ele some em {2} dia(s)." },
            new[] { "terr_mail_lost", "{0} was removed for not paying the upkeep.", "{0} foi removido por falta de pagamento da manutenção." },
            new[] { "msg_terr_not_owner", "This territory isn't yours.", "Esse território não é seu." },
            new[] { "msg_terr_max", "You can have up to {0} territory(ies).", "Você pode ter até {0} território(s)." },
            new[] { "msg_terr_bought", "Territory bought ({0})! Open the territories window to place it.", "Território comprado ({0})! Abra a janela de territórios pra fixar." },
            new[] { "msg_terr_already_placed", "This territory is already placed.", "Esse território já foi colocado." },
            new[] { "msg_terr_overlap", "Too close to another territory.", "Muito perto de outro território." },
            new[] { "msg_terr_poi_location", "Too close to a point of interest (dungeon, cave, altar, ruin...).", "Muito perto de um ponto de interesse (masmorra, caverna, altar, ruína...)." },
            new[] { "msg_terr_poi_ore", "Too close to an ore deposit.", "Muito perto de um minério." },
            new[] { "msg_terr_poi_spawner", "Too close to a creature spawner (nest, bone pile...).", "Muito perto de um spawn de criaturas (ninho, pilha de ossos...)." },
            new[] { "msg_terr_placed", "Territory placed: {0}", "Território fixado: {0}" },
            new[] { "msg_terr_saved", "Territory saved.", "Território salvo." },
            new[] { "msg_terr_paid", "Upkeep paid: {0}", "Manutenção paga: {0}" },
            new[] { "msg_terr_removed", "Territory removed: {0}", "Território removido: {0}" },
            new[] { "msg_terr_given", "An admin gave you a territory: {0}", "Um admin te deu um território: {0}" },
            new[] { "msg_terr_auto_paid", "Upkeep of {0} paid from the bank ({1}).", "Manutenção de {0} paga com o banco ({1})." },
            new[] { "msg_terr_overdue", "Upkeep of {0} overdue: it has no protection!", "Manutenção de {0} atrasada: ele está sem proteção!" },
            new[] { "msg_terr_lost", "{0} was removed for not paying the upkeep.", "{0} foi removido por falta de pagamento." },
            new[] { "msg_terr_loading", "Loading territories... wait a moment.", "Carregando os territórios... espera um instante." },
            new[] { "msg_terr_denied", "{0}: you can't {1} here.", "{0}: sem permissão pra {1} aqui." },
            new[] { "msg_terr_seed", "{0}: this seed isn't allowed here.", "{0}: essa semente não é permitida aqui." },
            new[] { "admin_terr_create", "Create at your position", "Criar na sua posição" },
            new[] { "admin_terr_owner", "Owner (empty = admin zone):", "Dono (vazio = zona do admin):" },
            new[] { "admin_terr_radius", "Radius:", "Raio:" },
            new[] { "admin_terr_custom", "Free radius", "Raio livre" },
            new[] { "btn_terr_zone_here", "Create admin zone", "Criar zona do admin" },
            new[] { "btn_terr_give_here", "Give territory", "Dar território" },
            new[] { "admin_terr_hint", "Admins create and move territories anywhere (type X/Z or leave it empty for your position), even touching others. Owner filled = a free territory for that player (size from the config or Free radius, no upkeep). Owner empty = admin zone: you choose what everyone can do and whether there's PvP.", "O admin cria e move territórios onde quiser (digite X/Z ou deixe vazio pra sua posição), até encostando em outros. Com dono = território de graça pra esse jogador (tamanho da config ou Raio livre, sem manutenção). Sem dono = zona do admin: você escolhe o que todo mundo pode fazer e se tem PvP." },
            new[] { "admin_terr_all", "All territories ({0})", "Todos os territórios ({0})" },
            new[] { "admin_terr_not_placed", "not placed", "não colocado" },
            new[] { "admin_terr_free", "(free)", "(grátis)" },
            new[] { "btn_terr_goto", "Go", "Ir" },
            new[] { "btn_terr_move_here", "Move here", "Mover pra cá" },
            new[] { "btn_terr_edit", "Edit", "Editar" },
            new[] { "admin_terr_name", "Name:", "Nome:" },
            new[] { "admin_terr_owner_edit", "Owner:", "Dono:" },
            new[] { "btn_terr_apply", "Apply", "Aplicar" },
            new[] { "admin_terr_dome_on", "Shield dome: on", "Bolha: ligada" },
            new[] { "admin_terr_dome_off", "Shield dome: off", "Bolha: desligada" },
            new[] { "admin_terr_break_off", "Indestructible: on", "Indestrutível: ligado" },
            new[] { "admin_terr_break_on", "Indestructible: off", "Indestrutível: desligado" },
            new[] { "admin_terr_fuel_on", "Infinite fuel: on", "Combustível infinito: ligado" },
            new[] { "admin_terr_fuel_off", "Infinite fuel: off", "Combustível infinito: desligado" },
            new[] { "admin_terr_break_cfg", "Indestructible is off for every territory (config Indestrutivel).", "Indestrutível desligado pra todos os territórios (config Indestrutivel)." },
            new[] { "btn_terr_owner_settings", "Settings", "Configurar" },
            new[] { "btn_quest_edit", "Edit", "Editar" },
            new[] { "btn_terr_delete", "Delete", "Apagar" },
            new[] { "terr_title_admin", "Territory of {0} (admin)", "Território de {0} (admin)" },
            new[] { "btn_close_short", "Close", "Fechar" },
            new[] { "admin_terr_pvp_off", "PvP off", "Sem PvP" },
            new[] { "admin_terr_pvp_on", "PvP allowed", "PvP liberado" },
            new[] { "admin_terr_seeds", "Seeds:", "Sementes:" },
            new[] { "admin_terr_seeds_default", "(config default)", "(padrão da config)" },
            new[] { "btn_terr_add_seed", "+ Seed", "+ Semente" },
            new[] { "btn_terr_pick_player", "Pick from list", "Escolher da lista" },
            new[] { "terr_banner_leaving", "you left this territory", "você saiu desse território" },
            new[] { "terr_banner_yours", "Your territory", "Seu território" },
            new[] { "terr_banner_owner", "of {0}", "de {0}" },
            new[] { "terr_banner_full", "you have full access", "você tem acesso total" },
            new[] { "terr_banner_partial", "you have some access", "você tem acesso parcial" },
            new[] { "terr_banner_none", "no access: look, don't touch", "sem acesso: só olhar" },
            new[] { "terr_banner_nopvp", "no PvP", "sem PvP" },

            new[] { "btn_save_template", "Save as template", "Salvar como modelo" },
            new[] { "tpl_piece_desc", "Ready-made NPC ({0}): look, dialog and quests already set.", "NPC pronto ({0}): visual, diálogo e missões já configurados." },
            new[] { "msg_tpl_saved", "Template saved: {0}. It's now in the NPC Hammer.", "Modelo salvo: {0}. Já está no Martelo NPC." },
            new[] { "msg_tpl_updated", "Template updated: {0}", "Modelo atualizado: {0}" },
            new[] { "msg_tpl_deleted", "Template deleted: {0}", "Modelo excluído: {0}" },
            new[] { "admin_tab_players", "Players", "Jogadores" },
            new[] { "admin_tab_templates", "NPC templates ({0})", "Modelos de NPC ({0})" },
            new[] { "admin_tpl_help", "Templates appear in the NPC Hammer. Placing one creates the NPC with the same look, function, dialog and quests. Saving a template with an existing name replaces it.", "Os modelos aparecem no Martelo NPC. Construir um cria o NPC com o mesmo visual, função, diálogo e missões. Salvar um modelo com um nome que já existe substitui ele." },
            new[] { "admin_tpl_empty", "No templates yet. Open an NPC with Shift+E and click \"Save as template\".", "Nenhum modelo ainda. Abra um NPC com Shift+E e clique em \"Salvar como modelo\"." },
            new[] { "admin_tpl_quests", "{0} quest(s)", "{0} missão(ões)" },

            new[] { "none", "Nothing", "Nada" },
            new[] { "lbl_name", "Name", "Nome" },
            new[] { "role_quest", "Quests", "Missões" },
            new[] { "role_bank", "Banker", "Banqueiro" },
            new[] { "role_auction", "Auctioneer", "Leiloeiro" },
            new[] { "lbl_dialog", "Dialogue", "Diálogo" },
            new[] { "editor_no_quests", "No quests yet.", "Nenhuma missão ainda." },
            new[] { "model_male", "Male", "Masculino" },
            new[] { "model_female", "Female", "Feminino" },
            new[] { "btn_copy_look", "Copy my look", "Copiar meu visual" },
            new[] { "btn_clear_gear", "Remove gear", "Tirar equipamentos" },
            new[] { "lbl_skin", "Skin color", "Cor da pele" },
            new[] { "lbl_hair_color", "Hair color", "Cor do cabelo" },
            new[] { "slot_helmet", "Helmet", "Capacete" },
            new[] { "slot_chest", "Chest", "Peitoral" },
            new[] { "slot_legs", "Legs", "Calça" },
            new[] { "slot_cape", "Cape", "Capa" },
            new[] { "slot_utility", "Utility", "Utilitário" },
            new[] { "slot_trinket", "Trinket", "Amuleto" },
            new[] { "slot_right", "Right hand", "Mão direita" },
            new[] { "slot_left", "Left hand", "Mão esquerda" },
            new[] { "slot_hair", "Hair", "Cabelo" },
            new[] { "slot_beard", "Beard", "Barba" },
            new[] { "lbl_variant", "Style", "Estilo" },
            new[] { "btn_save", "Save", "Salvar" },
            new[] { "btn_bring", "Bring to me", "Trazer pra mim" },
            new[] { "btn_face", "Face me", "Virar pra mim" },
            new[] { "btn_delete", "Delete NPC", "Excluir NPC" },
            new[] { "btn_delete_confirm", "Click again to delete", "Clique de novo pra excluir" },
            new[] { "default_name", "Villager", "Aldeão" },
            new[] { "tracker_title", "Quests", "Missões" },
            new[] { "msg_version", "ValheimNPCs: the server has version {0} and you have {1}. Update the mod to use the NPCs.", "ValheimNPCs: o servidor tem a versão {0} e você tem a {1}. Atualize o mod pra usar os NPCs." },
            new[] { "msg_not_admin", "Only admins can do that.", "Só admins podem fazer isso." },
            new[] { "msg_hammer_admin", "Only admins can use the NPC Hammer.", "Só admins podem usar o Martelo NPC." },
            new[] { "msg_saved", "NPC saved.", "NPC salvo." },
            new[] { "msg_nothing", "You don't have that item.", "Você não tem esse item." },
            new[] { "msg_quest_unknown", "Unknown quest.", "Missão desconhecida." },
            new[] { "msg_quest_active", "You already have this quest.", "Você já está nessa missão." },
            new[] { "msg_quest_done", "You already completed this quest.", "Você já concluiu essa missão." },
            new[] { "msg_quest_cooldown", "This quest isn't available again yet.", "Essa missão ainda não está disponível de novo." },
            new[] { "msg_quest_locked", "You can't take this quest yet.", "Você ainda não pode pegar essa missão." },
            new[] { "msg_quest_max", "You already have the maximum number of active quests.", "Você já tem o máximo de missões ativas." },
            new[] { "msg_quest_accepted", "Quest accepted: {0}", "Missão aceita: {0}" },
            new[] { "msg_quest_abandoned", "Quest abandoned: {0}", "Missão abandonada: {0}" },
            new[] { "msg_quest_not_active", "This quest isn't active.", "Essa missão não está ativa." },
            new[] { "msg_quest_incomplete", "The objectives aren't complete yet.", "Os objetivos ainda não estão completos." },
            new[] { "msg_quest_complete", "Quest complete: {0}", "Missão concluída: {0}" },
            new[] { "msg_bank_not_allowed", "This item can't be stored in the bank.", "Esse item não pode ser guardado no banco." },
            new[] { "msg_no_guild", "You're not in a guild.", "Você não está numa guilda." },
            new[] { "msg_deposited", "Deposited {0}x {1}", "Depositado {0}x {1}" },
            new[] { "msg_withdrawn", "Withdrew {0}x {1}", "Sacado {0}x {1}" },
            new[] { "msg_no_funds", "Not enough currency (bank + bag).", "Moeda insuficiente (banco + bolsa)." },
            new[] { "msg_no_bank_funds", "Not enough balance in the bank.", "Saldo insuficiente no banco." },
            new[] { "msg_auc_bad_price", "Invalid price.", "Preço inválido." },
            new[] { "msg_auc_max", "Listing limit reached ({0}).", "Limite de anúncios atingido ({0})." },
            new[] { "msg_auc_fee", "Not enough {0} (bank + bag) for the listing fee.", "Sem {0} suficiente (banco + bolsa) pra taxa de anúncio." },
            new[] { "msg_auc_listed", "Listed: {0}", "Anunciado: {0}" },
            new[] { "msg_auc_gone", "This item isn't for sale anymore.", "Esse item não está mais à venda." },
            new[] { "msg_auc_own", "You can't buy your own item.", "Você não pode comprar seu próprio item." },
            new[] { "msg_auc_bought", "You bought {0}", "Você comprou {0}" },
            new[] { "msg_auc_sold", "Sold {0} for {1} (sent to your bank)", "Vendido {0} por {1} (foi pro seu banco)" },
            new[] { "msg_auc_cancelled", "Listing cancelled.", "Anúncio cancelado." },
            new[] { "msg_auc_expired", "Your listing expired: {0}. Pick it up in the auction mailbox.", "Seu anúncio expirou: {0}. Retire no correio do leilão." },
            new[] { "msg_reloaded", "Quests reloaded ({0}).", "Missões recarregadas ({0})." },
            new[] { "msg_dropped", "Inventory full: item dropped on the ground.", "Inventário cheio: item caiu no chão." }
        };

        /// <summary>
        /// Built during static initialization from Entries, so this line must stay after Entries:
        /// static field initializers run top to bottom. Above Entries, BuildDefaults would get a
        /// null array and the type initializer would fail. Fallback is a const and has no such
        /// constraint. Init, Load and Update only read this table, never change it.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, string>> Defaults = BuildDefaults();
    }
}
