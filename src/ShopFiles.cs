/*
 * Loads each merchant's shop from the text files in Dir, keyed by file name, parsing every file
 * into a list of ShopItem blocks. LoadAll reads the whole folder and then records Stamp.
 * FilesStamp builds a string from the files' names, sizes and write times, so a caller can compare
 * it with Stamp to spot edited files. CreateExample writes the help text and a sample shop for a
 * merchant without a file, then parses it like any other file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace ValheimNPCs
{
    // Uma loja por mercador. O nome do arquivo é o nome do NPC: "Mercador Lenhador.txt". Formato igual ao das
    // missões — um item por bloco.
    //
    // [Mead]                 prefab do item
    // Compra = 50            quanto o jogador paga (0 ou sem a linha = o NPC não vende).
    // Venda = 20             quanto o NPC paga pro jogador (0 ou sem a linha = o NPC não compra).
    // Estoque = 20           quantas unidades o NPC tem.
    // Repor = 2 30m          volta N unidades pro estoque normal a cada intervalo (30m, 2h, 1d).
    // Qualidade = 1          qualidade do item vendido.
    // Chefe = Eikthyr        só libera depois desse chefe. Ou a chave livre: Requer = chave_global
    internal static class ShopFiles
    {
        /// <summary>
        /// Every line here starts with '#', so Parse skips the whole header when it re-reads a
        /// generated file.
        /// </summary>
        internal const string Help =
@"# =====================================================================
#  Loja deste mercador. Um item por bloco; o arquivo recarrega sozinho ao salvar.
#  O nome do arquivo é o nome do NPC (função Mercador no Shift+E).
#
#  [Mead]                 prefab do item
#  Compra = 50            quanto o jogador paga (0 ou sem a linha = o NPC não vende)
#  Venda = 20             quanto o NPC paga pro jogador (0 ou sem a linha = o NPC não compra)
#  Estoque = 20           estoque normal (sem a linha = infinito e o preço não muda)
#  Repor = 2 30m          volta 2 pro estoque normal a cada 30 minutos (30m, 2h, 1d)
#  Qualidade = 1          qualidade do item vendido
#  Chefe = Eikthyr        só libera depois desse chefe (ou Requer = chave_global)
#                         Chefes: Eikthyr, Anciao, Bonemass, Moder, Yagluth, Rainha, Fader
#                         Antes disso o item aparece apagado com ""Libera ao derrotar X""
#                         (config MostrarItensBloqueados = false esconde)
#
#  Economia viva: com pouco estoque o preço sobe (até +50%), com muito o preço cai
#  (até -50%). Quando os jogadores vendem, o estoque enche e o NPC paga menos.
#  Todo dia um item entra em promoção (config PromocaoDoDiaPorcento).
# =====================================================================
";

        /// <summary>
        /// Shop folder; when null or empty, LoadAll returns an empty dictionary and FilesStamp
        /// returns "".
        /// </summary>
        internal static string Dir;
        /// <summary>
        /// Stamp from the last load or example creation, meant to be compared against a fresh
        /// FilesStamp().
        /// </summary>
        internal static string Stamp = "";

        const string Example =
@"
[Mead]
Compra = 60
Estoque = 20
Repor = 2 30m

[Wood]
Compra = 4
Venda = 2
Estoque = 200
Repor = 20 1h

[Resin]
Compra = 6
Venda = 3
Estoque = 100
Repor = 10 1h

[TrophyBoar]
Venda = 15
Estoque = 30
Repor = 3 1h

# ---- liberados conforme os chefes caem ----

[FineWood]
Compra = 10
Venda = 4
Estoque = 100
Repor = 10 1h
Chefe = Eikthyr

[QueenBee]
Compra = 400
Estoque = 3
Repor = 1 6h
Chefe = Anciao

[SurtlingCore]
Compra = 120
Venda = 40
Estoque = 10
Repor = 1 2h
Chefe = Anciao

[RoundLog]
Compra = 12
Venda = 5
Estoque = 100
Repor = 10 1h
Chefe = Anciao

[ElderBark]
Compra = 15
Venda = 6
Estoque = 60
Repor = 5 1h
Chefe = Bonemass

[YggdrasilWood]
Compra = 40
Venda = 15
Estoque = 40
Repor = 4 2h
Chefe = Yagluth
";

        internal static Dictionary<string, List<ShopItem>> LoadAll()
        {
            // Lookups ignore case, so two files whose names differ only by case end up as a single
            // entry.
            var dict = new Dictionary<string, List<ShopItem>>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrEmpty(Dir)) return dict;
            // Creating the folder first keeps GetFiles from throwing on a first run; it does
            // nothing if the folder exists.
            Directory.CreateDirectory(Dir);
            foreach (string file in Directory.GetFiles(Dir, "*.txt"))
            {
                // Each file has its own try, so an unreadable file is logged and left out while
                // the others still load.
                try
                {
                    string name = Path.GetFileNameWithoutExtension(file);
                    dict[name] = Parse(File.ReadAllText(file), Path.GetFileName(file));
                }
                catch (Exception e)
                {
                    Plugin.Log.LogError("Erro lendo " + Path.GetFileName(file) + ": " + e.Message);
                }
            }
            Stamp = FilesStamp();
            return dict;
        }

        internal static string FilesStamp()
        {
            if (string.IsNullOrEmpty(Dir) || !Directory.Exists(Dir)) return "";
            // Sorting makes the same set of files always give the same string, and any change to a
            // file's name, length or UTC write ticks changes the result.
            return string.Join("|", Directory.GetFiles(Dir, "*.txt").OrderBy(p => p, StringComparer.OrdinalIgnoreCase)
                .Select(p => { var fi = new FileInfo(p); return fi.Name + ":" + fi.Length + ":" + fi.LastWriteTimeUtc.Ticks; }));
        }

        // Primeiro mercador sem arquivo: cria um já explicado na pasta e entrega a loja de exemplo.
        internal static List<ShopItem> CreateExample(string npc)
        {
            string path = Path.Combine(Dir, Storage.SafeName(npc) + ".txt");
            try
            {
                Directory.CreateDirectory(Dir);
                // An existing file is never overwritten; its current contents are parsed instead.
                // The file is written as UTF-8 without a byte order mark.
                if (!File.Exists(path)) File.WriteAllText(path, Help + Example, new UTF8Encoding(false));
                // Refreshing Stamp here means the next FilesStamp comparison does not treat this
                // write as an outside edit.
                Stamp = FilesStamp();
                return Parse(File.ReadAllText(path), Path.GetFileName(path));
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Erro criando " + path + ": " + e.Message);
                // On failure the caller gets an empty shop, not null.
                return new List<ShopItem>();
            }
        }

        /// <summary>
        /// Works line by line: a [prefab] header starts a new item that becomes cur, and the key =
        /// value lines after it fill that item's fields.
        /// </summary>
        internal static List<ShopItem> Parse(string text, string fileName)
        {
            var items = new List<ShopItem>();
            ShopItem cur = null;
            int lineNo = 0;
            // Null text counts as empty. Splitting on '\n' leaves '\r' on CRLF lines, and Trim
            // removes it.
            foreach (string raw in (text ?? "").Split('\n'))
            {
                lineNo++;
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal) ||
                    line.StartsWith("//", StringComparison.Ordinal)) continue;
                if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal))
                {
                    // "[ Mead ]" gives prefab "Mead". "[]" gives an empty prefab, which is removed
                    // at the end.
                    cur = new ShopItem { prefab = line.Substring(1, line.Length - 2).Trim() };
                    items.Add(cur);
                    continue;
                }
                int eq = line.IndexOf('=');
                // A key line before any header, or one with no '=' or with '=' as its first
                // character, is logged and ignored.
                if (cur == null || eq <= 0)
                {
                    Plugin.Log.LogWarning(string.Format("{0} linha {1}: não entendi \"{2}\".", fileName, lineNo, line));
                    continue;
                }
                string key = QuestFiles.Key(line.Substring(0, eq));
                string val = line.Substring(eq + 1);
                // Only the value loses an inline comment, so "Compra = 50 # caro" gives "50".
                int hash = val.IndexOf('#');
                if (hash >= 0) val = val.Substring(0, hash);
                val = val.Trim();
                string[] parts = QuestFiles.Words(val);
                switch (key)
                {
                    case "compra": case "buy": case "preco":
                        // Negative prices are clamped to 0, which reads the same as "does not
                        // sell".
                        cur.buy = Math.Max(0, QuestFiles.Int(val, 0)); break;
                    case "venda": case "sell":
                        cur.sell = Math.Max(0, QuestFiles.Int(val, 0)); break;
                    case "stock": case "estoque":
                        cur.stock = Math.Max(0, QuestFiles.Int(val, 0)); break;
                    case "repor": case "restock":
                        // For "Repor = 2 30m", parts is ["2", "30m"], so restock is 2. A missing
                        // or zero count becomes 1.
                        cur.restock = parts.Length > 0 ? Math.Max(1, QuestFiles.Int(parts[0], 1)) : 1;
                        // Multiplying the result of Hours by 60 gives minutes. A missing interval
                        // means 30 minutes, and the value never drops below 1 minute.
                        cur.restockMinutes = parts.Length > 1 ? Math.Max(1f, QuestFiles.Hours(parts[1]) * 60f) : 30f;
                        break;
                    case "quality": case "qualidade":
                        cur.quality = Math.Max(1, QuestFiles.Int(val, 1)); break;
                    case "chefe": case "boss":
                        // A known boss name is replaced by its value from QuestFiles.Bosses; any
                        // other text is stored as given.
                        cur.requires = QuestFiles.Bosses.TryGetValue(QuestFiles.Key(val), out string g) ? g : val;
                        break;
                    case "requer": case "requires":
                        cur.requires = val; break;
                    default:
                        Plugin.Log.LogWarning(string.Format("{0} linha {1}: \"{2}\" não existe.", fileName, lineNo, line.Substring(0, eq).Trim()));
                        break;
                }
            }
            // Removes blocks with no prefab and blocks that are neither sold nor bought. A block
            // with only Venda, like [TrophyBoar], stays, while one with only Estoque is dropped.
            items.RemoveAll(i => string.IsNullOrEmpty(i.prefab) || (i.buy <= 0 && !(i.sell > 0)));
            return items;
        }
    }
}
