/*
 * Wraps the game's item and inventory calls for the local player: finding prefabs by name,
 * counting, removing, creating, giving and serializing items. It also holds a small
 * reflection-based JSON reader and writer, and code that forwards XP to other leveling plugins
 * found at runtime. Item lookups go through Prefab, which tries the game's exact lookup and then a
 * case-insensitive cache that is rebuilt when the item database changes. Deliveries go through
 * AddOrDrop: items for a missing or dead player wait in a queue until FlushWaiting, and overflow
 * is dropped on the ground. Remove and AddOrDrop request a delayed profile save, which SaveTick
 * performs later.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace ValheimNPCs
{
    // Ligações com os itens (achar, criar, entregar, serializar), o JSON do mod e a
    // progressão de XP, num arquivo só.
    internal static class ItemUtil
    {
        // Cache de ícones por prefab, o HUD pede o mesmo sprite a cada tick.
        private static readonly Dictionary<string, Sprite> Icons = new Dictionary<string, Sprite>(StringComparer.OrdinalIgnoreCase);

        // Cache dos prefabs do ObjectDB, do nome pro GameObject (substitui varrer todos os items em cada chamada)
        private static ObjectDB _byLowerDb;       // ObjectDB de onde o cache foi tirado (nova sessão = novo)
        /// <summary>
        /// Item count at the time the cache was built. A different count on the same database
        /// triggers a rebuild, so items registered later are still found.
        /// </summary>
        private static int _byLowerCount;         // medida de mudança (itens a mais carregados por outro mod)
        private static readonly Dictionary<string, GameObject> ByLowerName =
            new Dictionary<string, GameObject>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Resolves a prefab name to its GameObject. It returns null before the item database
        /// exists and for null or empty names. Example: " Axe " is trimmed to "Axe"; if the exact
        /// lookup misses, "axe" still finds it through the case-insensitive ByLowerName.
        /// </summary>
        internal static GameObject Prefab(string prefab)
        {
            ObjectDB db = ObjectDB.instance;
            if (db == null || string.IsNullOrEmpty(prefab)) return null;

            // Alguns nomes vêm com espaço ou detalhe à mais.
            prefab = prefab.Trim();

            GameObject go = db.GetItemPrefab(prefab);
            if (go != null) return go;

            // The cache is rebuilt when the database instance changed (new session) or its item
            // count changed since the last build.
            if (db != _byLowerDb || db.m_items.Count != _byLowerCount)
            {
                ByLowerName.Clear();
                foreach (GameObject g in db.m_items)
                {
                    if (g == null) continue;
                    // Null entries are skipped. On duplicate names the first item in m_items wins,
                    // because later ones never overwrite an existing key.
                    if (!ByLowerName.ContainsKey(g.name)) ByLowerName[g.name] = g;
                }
                _byLowerDb = db;
                _byLowerCount = db.m_items.Count;
            }

            return ByLowerName.TryGetValue(prefab, out go) ? go : null;
        }

        /// <summary>
        /// Returns null when the prefab is unknown or has no ItemDrop component. Most helpers below
        /// start here and treat null as "not an item".
        /// </summary>
        internal static ItemDrop Drop(string prefab)
        {
            GameObject go = Prefab(prefab);
            return go != null ? go.GetComponent<ItemDrop>() : null;
        }

        // Nome do item traduzido pelo jogo.
        internal static string ItemName(string prefab)
        {
            return QuestText.Loc(SharedName(prefab));
        }

        // Nome compartilhado do item ($item_...), ou o próprio prefab quando não acha o item.
        internal static string SharedName(string prefab)
        {
            ItemDrop drop = Drop(prefab);
            return drop != null ? drop.m_itemData.m_shared.m_name : prefab;
        }

        internal static Sprite Icon(string prefab)
        {
            if (string.IsNullOrEmpty(prefab)) return null;

            // Keys ignore case, like ByLowerName. A cached sprite that Unity reports as null
            // (destroyed) is not returned and is looked up again.
            if (Icons.TryGetValue(prefab, out Sprite cached) && cached != null)
                return cached;

            ItemDrop drop = Drop(prefab);
            // Prefab sem ícone no cliente (outro mod, mundo nem completo ainda) não deve
            // derrubar o HUD/picker da frente.
            Sprite s;
            try { s = drop != null ? drop.m_itemData.GetIcon() : null; }
            catch { s = null; }

            // Não cachea o null (o ícone aparece, por exemplo, só um frame depois de montado),
            // cachea cedo demais travaria o sprite em branco pra sempre.
            if (s != null) Icons[prefab] = s;
            return s;
        }

        /// <summary>
        /// Counts by the item's shared name, so every stack in the inventory with that name is
        /// summed. Returns 0 with no local player or an unknown prefab.
        /// </summary>
        internal static int Count(string prefab)
        {
            Player p = Player.m_localPlayer;
            ItemDrop drop = Drop(prefab);
            if (p == null || drop == null) return 0;

            return p.GetInventory().CountItems(drop.m_itemData.m_shared.m_name, -1, false);
        }

        /// <summary>
        /// Does nothing for amount &lt;= 0. Removal also matches by shared name, and a delayed save
        /// is then requested so the profile reflects the change.
        /// </summary>
        internal static void Remove(string prefab, int amount)
        {
            Player p = Player.m_localPlayer;
            ItemDrop drop = Drop(prefab);
            if (p == null || drop == null || amount <= 0) return;

            p.GetInventory().RemoveItem(drop.m_itemData.m_shared.m_name, amount, -1, false);
            SaveSoon();
        }

        // Quantos itens dá pra guardar hoje somando o que cabe em células livres e nos empilhados com carga livre.
        // 0 slots vazios NÃO impede: uma pilha incompleta do mesmo item ainda guarda mais.
        internal static int FreeSpace(string prefab, int quality = 1)
        {
            Player p = Player.m_localPlayer;
            ItemDrop drop = Drop(prefab);
            if (p == null || drop == null) return 0;

            Inventory inv = p.GetInventory();
            ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
            int max = Mathf.Max(1, shared.m_maxStackSize);
            List<ItemDrop.ItemData> all = inv.GetAllItems();

            // Worked example: an 8x4 inventory holding 30 items has 2 free cells, which is 100
            // with a max stack of 50. A same-name, same-quality stack of 40 adds 10 more, giving
            // 110. Non-stackable items (max 1) skip the loop because a stack of 1 is already full.
            int space = Mathf.Max(0, inv.GetWidth() * inv.GetHeight() - all.Count) * max;
            if (max > 1)
                foreach (ItemDrop.ItemData it in all)
                    if (it.m_shared.m_name == shared.m_name && it.m_quality == quality && it.m_stack < max)
                        space += max - it.m_stack;
            return space;
        }

        // Mostra o aviso de falta de espaço antes de mandar.
        internal static bool CheckSpace(string prefab, int amount, int quality = 1)
        {
            // Zero or negative amounts always pass. For an unknown prefab the exact space can't be
            // computed, so one empty cell counts as enough. On failure the no-space message is
            // shown before returning false.
            if (amount <= 0) return true;
            bool has = Drop(prefab) != null ? FreeSpace(prefab, quality) >= amount : EmptySlots() > 0;
            if (!has) Client.Show(Translations.Get("msg_no_space"));
            return has;
        }

        internal static int EmptySlots()
        {
            Player p = Player.m_localPlayer;
            if (p == null) return 0;

            Inventory inv = p.GetInventory();
            return Mathf.Max(0, inv.GetWidth() * inv.GetHeight() - inv.GetAllItems().Count);
        }

        /// <summary>
        /// Upper bound for a single transfer: 32 full stacks. Example: a max stack of 50 gives
        /// 1600, and an unknown prefab assumes 100 per stack, giving 3200. The 32L literal makes
        /// the product a long.
        /// </summary>
        internal static long MaxTransfer(string prefab)
        {
            ItemDrop drop = Drop(prefab);
            int maxStack = drop != null ? Mathf.Max(1, drop.m_itemData.m_shared.m_maxStackSize) : 100;
            return maxStack * 32L;
        }

        // Cria o item sem entregar.
        internal static ItemDrop.ItemData Make(string prefab, int stack, int quality)
        {
            // Works like one pass of Give but returns the item instead of placing it. The stack is
            // used as given, with no split or clamp, and world level and cheat flag stay as
            // cloned.
            GameObject go = Prefab(prefab);
            ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
            if (drop == null) return null;

            // Cloning leaves the prefab's template ItemData untouched, and the clone is pointed
            // back at its prefab.
            ItemDrop.ItemData item = drop.m_itemData.Clone();
            item.m_dropPrefab = go;
            item.m_stack = stack;
            // Quality is kept within 1..m_maxQuality, and a prefab reporting max quality 0 still
            // allows 1. Example: quality 5 on an item with max 4 becomes 4. Durability is then set
            // to full for that quality.
            item.m_quality = Mathf.Clamp(quality, 1, Mathf.Max(1, item.m_shared.m_maxQuality));
            item.m_durability = item.GetMaxDurability();
            return item;
        }

        internal static int MaxStack(string prefab)
        {
            ItemDrop drop = Drop(prefab);
            return drop != null ? Mathf.Max(1, drop.m_itemData.m_shared.m_maxStackSize) : 1;
        }

        // Cria o item e entrega em pilhas, o que não cabe vai pro chão na
        // frente do jogador.
        internal static void Give(string prefab, int amount, int quality = 1)
        {
            // Example: 120 of an item with max stack 50 goes out as fresh stacks of 50, 50 and 20.
            // With no local player, AddOrDrop queues the stacks in Waiting and reports no drop, so
            // the message appears only when something actually hit the ground.
            GameObject go = Prefab(prefab);
            ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
            if (drop == null || amount <= 0) return;

            int stack = Mathf.Max(1, drop.m_itemData.m_shared.m_maxStackSize);
            bool dropped = false;
            while (amount > 0)
            {
                int part = Mathf.Min(stack, amount);

                ItemDrop.ItemData item = drop.m_itemData.Clone();
                item.m_dropPrefab = go;
                item.m_stack = part;
                item.m_quality = Mathf.Clamp(quality, 1, Mathf.Max(1, item.m_shared.m_maxQuality));
                item.m_durability = item.GetMaxDurability();
                // Each stack is stamped with the current world level and marked not cheated, two
                // fields that Make leaves as cloned.
                item.m_worldLevel = Game.m_worldLevel;
                item.m_cheated = false;
                dropped |= AddOrDrop(item);
                amount -= part;
            }
            if (dropped) Client.Show(Translations.Get("msg_dropped"));
        }

        // Clona o item e escreve no mesmo formato que o jogo escreve o inventário.
        internal static string Serialize(ItemDrop.ItemData item)
        {
            try
            {
                // A 1x1 temporary inventory holds exactly one stack, so the saved package carries
                // only this item. If the item doesn't fit, AddItem fails and null is returned.
                Inventory inv = new Inventory("vnpc", null, 1, 1);
                ItemDrop.ItemData clone = item.Clone();
                // The clone is unequipped so the stored copy carries no equipped state. The
                // caller's item is not changed.
                clone.m_equipped = false;
                if (!inv.AddItem(clone)) return null;

                ZPackage pkg = new ZPackage();
                inv.Save(pkg);
                // Deserialize reads this base64 string back.
                return pkg.GetBase64();
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Não deu pra serializar o item: " + e.Message);
                return null;
            }
        }

        // Leitura do inverso do Serialize, sem entregar.
        internal static ItemDrop.ItemData Deserialize(string b64)
        {
            try
            {
                // Loads into the same 1x1 layout, and the first item is cloned so it no longer
                // belongs to the temporary inventory. An empty package yields null, and any read
                // error is logged and also yields null.
                Inventory inv = new Inventory("vnpc", null, 1, 1);
                inv.Load(new ZPackage(b64));
                List<ItemDrop.ItemData> all = inv.GetAllItems();
                return all.Count > 0 ? all[0].Clone() : null;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Não deu pra ler o item: " + e.Message);
                return null;
            }
        }

        internal static void GiveSerialized(string b64)
        {
            // An unreadable string delivers nothing and shows no message.
            ItemDrop.ItemData item = Deserialize(b64);
            if (item == null) return;

            if (AddOrDrop(item))
                Client.Show(Translations.Get("msg_dropped"));
        }

        internal static void FlushWaiting()
        {
            Player p = Player.m_localPlayer;
            // Delivers items queued while the player was missing or dead. It runs only when the
            // queue has items and the player is alive.
            if (Waiting.Count == 0 || p == null || p.IsDead()) return;
            // The queue is copied and emptied before delivery, so anything AddOrDrop queues again
            // goes into the fresh list rather than the one being walked.
            List<ItemDrop.ItemData> items = new List<ItemDrop.ItemData>(Waiting);
            Waiting.Clear();
            bool dropped = false;
            foreach (ItemDrop.ItemData it in items) dropped |= AddOrDrop(it);
            if (dropped) Client.Show(Translations.Get("msg_dropped"));
        }

        internal static void ClearWaiting()
        {
            // Discards the queued items without delivering them.
            Waiting.Clear();
        }

        /// <summary>
        /// Items waiting for a live local player. AddOrDrop fills it, and FlushWaiting or
        /// ClearWaiting empties it.
        /// </summary>
        private static readonly List<ItemDrop.ItemData> Waiting = new List<ItemDrop.ItemData>();

        /// <summary>
        /// Time a save is due, or -1 when none is pending. _lastSave starts at -10 so the first
        /// save isn't held back by the 2 second gap.
        /// </summary>
        private static float _saveAt = -1f;
        private static float _lastSave = -10f;

        // Pede um save do personagem pouco depois de mexer no inventário, pra não pegar
        // no meio de um Give/Drop.
        internal static void SaveSoon()
        {
            // Only the first request sets the time, so later calls before the save don't push it
            // back. Example: requests at 10.0s and 10.3s lead to one save at 10.5s or later.
            if (_saveAt < 0f) _saveAt = Time.time + 0.5f;
        }

        // Faz o save pedido, no máximo um a cada 2 segundos.
        internal static void SaveTick()
        {
            // Must be called repeatedly. Nothing happens until a request is due and 2 seconds have
            // passed since the last save, so a request made 1 second after a save waits until the
            // 2 second mark.
            if (_saveAt < 0f || Time.time < _saveAt || Time.time - _lastSave < 2f) return;

            Player p = Player.m_localPlayer;
            // With no game, or a missing or dead player, the request stays pending and is tried
            // again on a later tick.
            if (Game.instance == null || p == null || p.IsDead()) return;

            // The pending time is cleared before saving. A failing save is therefore logged once
            // and not retried until a new request comes in.
            _saveAt = -1f;
            _lastSave = Time.time;
            try
            {
                Game.instance.SavePlayerProfile(false, false);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Não deu pra salvar o personagem: " + e.Message);
            }
        }

        // Coloca um item no inventário, o que não couber cai no chão na frente do player, nunca some.
        internal static bool AddOrDrop(ItemDrop.ItemData data)
        {
            // Returns true only when the item went to the ground. A missing or dead player gets
            // the item queued in Waiting, and the method returns false.
            Player p = Player.m_localPlayer;
            if (p == null || p.IsDead())
            {
                Waiting.Add(data);
                return false;
            }

            Inventory inv = p.GetInventory();
            SaveSoon();
            // The save request comes before the add, so it covers both outcomes. If CanAddItem
            // refuses or AddItem fails, the whole stack is dropped instead.
            if (inv.CanAddItem(data, -1) && inv.AddItem(data)) return false;

            // The drop point is one unit in front of the player and one unit up.
            Vector3 spot = p.transform.position + p.transform.forward + Vector3.up;
            ItemDrop.DropItem(data, data.m_stack, spot, Quaternion.identity); // quantidade sem espaço vai pro chão invés de sumir.
            return true;
        }
    }

    // Leitor e escritor de JSON do mod. Aceita só a forma usada por esses payloads:
    // objetos, listas e os primitivos. Os campos saem na ordem dos campos públicos do tipo.
    internal static class Json
    {
        /// <summary>
        /// Public instance fields for each type, looked up once and reused by both writing and
        /// reading.
        /// </summary>
        private static readonly Dictionary<Type, FieldInfo[]> FieldCache = new Dictionary<Type, FieldInfo[]>();

        /// <summary>
        /// Output is compact by default. With pretty set, each member goes on its own line,
        /// indented two spaces per depth level.
        /// </summary>
        internal static string Serialize(object obj, bool pretty = false)
        {
            StringBuilder sb = new StringBuilder();
            Write(sb, obj, pretty, 0);
            return sb.ToString();
        }

        /// <summary>
        /// Any value not matched by the cases below, including other numeric types, is written as
        /// an object of its public instance fields. Properties are not written.
        /// </summary>
        private static void Write(StringBuilder sb, object v, bool pretty, int depth)
        {
            switch (v)
            {
                case null:
                    sb.Append("null");
                    break;
                case string s:
                    WriteString(sb, s);
                    break;
                case bool b:
                    sb.Append(b ? "true" : "false");
                    break;
                case int n:
                    sb.Append(n.ToString(CultureInfo.InvariantCulture));
                    break;
                case long n:
                    sb.Append(n.ToString(CultureInfo.InvariantCulture));
                    break;
                case float f:
                    // The round-trip "R" format with invariant culture keeps a dot as separator
                    // and enough digits to read the same value back, e.g. 0.1f prints as 0.1.
                    sb.Append(f.ToString("R", CultureInfo.InvariantCulture));
                    break;
                case double d:
                    sb.Append(d.ToString("R", CultureInfo.InvariantCulture));
                    break;
                // Any IList, arrays and List<T> included, becomes a JSON array. An empty list
                // prints as [] with no line break inside.
                case IList list:
                    sb.Append('[');
                    for (int i = 0; i < list.Count; i++)
                    {
                        if (i > 0) sb.Append(',');
                        Newline(sb, pretty, depth + 1);
                        Write(sb, list[i], pretty, depth + 1);
                    }
                    if (list.Count > 0) Newline(sb, pretty, depth);
                    sb.Append(']');
                    break;
                // Fields holding null are written as null, not left out. A type with no public
                // fields prints as {}.
                default:
                    sb.Append('{');
                    bool first = true;
                    foreach (FieldInfo f in Fields(v.GetType()))
                    {
                        if (!first) sb.Append(',');
                        first = false;
                        Newline(sb, pretty, depth + 1);
                        WriteString(sb, f.Name);
                        sb.Append(pretty ? ": " : ":");
                        Write(sb, f.GetValue(v), pretty, depth + 1);
                    }
                    if (!first) Newline(sb, pretty, depth);
                    sb.Append('}');
                    break;
            }
        }

        private static void Newline(StringBuilder sb, bool pretty, int depth)
        {
            if (!pretty) return;
            sb.Append('\n');
            sb.Append(' ', depth * 2);
        }

        private static void WriteString(StringBuilder sb, string s)
        {
            sb.Append('"');
            foreach (char c in s)
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4"));
                        else sb.Append(c);
                        break;
                }
            sb.Append('"');
        }

        private static FieldInfo[] Fields(Type t)
        {
            if (!FieldCache.TryGetValue(t, out FieldInfo[] fields))
            {
                fields = t.GetFields(BindingFlags.Instance | BindingFlags.Public);
                FieldCache[t] = fields;
            }
            return fields;
        }

        /// <summary>
        /// Returns null for blank input or when the parsed value doesn't convert to T. Only the
        /// first JSON value is read, and any text after it is ignored.
        /// </summary>
        internal static T Deserialize<T>(string json) where T : class
        {
            if (string.IsNullOrWhiteSpace(json)) return null;
            int index = 0;
            return Convert(Parse(json, ref index), typeof(T)) as T;
        }

        // Do valor lido para o tipo C#, a propriedade ausente no JSON fica com o valor padrão.
        private static object Convert(object node, Type type)
        {
            // Missing or null values become the type's default: 0, false or null.
            if (node == null) return type.IsValueType ? Activator.CreateInstance(type) : null;

            // Numbers asked for as string become invariant text, e.g. 5 becomes "5".
            if (type == typeof(string))
                return node as string ?? System.Convert.ToString(node, CultureInfo.InvariantCulture);
            if (type == typeof(bool))
                return node is bool b ? b : false;
            // Integers arrive as long and fractional numbers as double. Narrowing truncates, so
            // 2.9 read into an int gives 2. Any other JSON kind, such as a string, gives 0.
            if (type == typeof(int))
                return node is long il ? (int)il : node is double id ? (int)id : 0;
            if (type == typeof(long))
                return node is long ll ? ll : node is double ld ? (long)ld : 0L;
            if (type == typeof(float))
                return node is long fl ? (float)fl : node is double fd ? (float)fd : 0f;
            if (type == typeof(double))
                return node is long dl ? (double)dl : node is double dd ? dd : 0d;

            // List<T> is the only collection type handled. A non-array node gives an empty list,
            // and each element is converted to T recursively.
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                IList list = (IList)Activator.CreateInstance(type);
                Type itemType = type.GetGenericArguments()[0];
                if (node is List<object> items)
                    foreach (object it in items)
                        list.Add(Convert(it, itemType));
                return list;
            }

            // Anything else must be a JSON object, and the type needs a parameterless constructor.
            // Keys match field names exactly and case-sensitively; unknown keys are ignored, and
            // absent fields keep what the constructor set.
            Dictionary<string, object> obj = node as Dictionary<string, object>;
            if (obj == null) return null;

            object result = Activator.CreateInstance(type);
            foreach (FieldInfo f in Fields(type))
                if (obj.TryGetValue(f.Name, out object value))
                    f.SetValue(result, Convert(value, f.FieldType));
            return result;
        }

        /// <summary>
        /// Recursive descent over the string, with i advanced past everything consumed. Objects
        /// become Dictionary&lt;string, object&gt;, arrays become List&lt;object&gt;, integers
        /// become long and other numbers become double.
        /// </summary>
        private static object Parse(string s, ref int i)
        {
            SkipWs(s, ref i);
            if (i >= s.Length) return null;

            char c = s[i];
            if (c == '{')
            {
                Dictionary<string, object> obj = new Dictionary<string, object>();
                i++;
                while (true)
                {
                    SkipWs(s, ref i);
                    // Checking for the closing brace at the start of each pass accepts both {} and
                    // a trailing comma before }.
                    if (i < s.Length && s[i] == '}') { i++; return obj; }
                    string key = ParseString(s, ref i);
                    SkipWs(s, ref i);
                    Expect(s, ref i, ':');
                    // A repeated key keeps its last value.
                    obj[key] = Parse(s, ref i);
                    SkipWs(s, ref i);
                    // No comma means the object should end here, and Expect throws if the next
                    // character isn't }.
                    if (i >= s.Length || s[i] != ',') break;
                    i++;
                }
                Expect(s, ref i, '}');
                return obj;
            }

            if (c == '[')
            {
                List<object> list = new List<object>();
                i++;
                while (true)
                {
                    SkipWs(s, ref i);
                    // As with objects, both [] and a trailing comma before ] are accepted.
                    if (i < s.Length && s[i] == ']') { i++; return list; }
                    list.Add(Parse(s, ref i));
                    SkipWs(s, ref i);
                    if (i >= s.Length || s[i] != ',') break;
                    i++;
                }
                Expect(s, ref i, ']');
                return list;
            }

            if (c == '"') return ParseString(s, ref i);

            // Literals are matched case-sensitively at the current position.
            if (s.Length - i >= 4 && string.CompareOrdinal(s, i, "true", 0, 4) == 0) { i += 4; return true; }
            if (s.Length - i >= 5 && string.CompareOrdinal(s, i, "false", 0, 5) == 0) { i += 5; return false; }
            if (s.Length - i >= 4 && string.CompareOrdinal(s, i, "null", 0, 4) == 0) { i += 4; return null; }

            // A number is the longest run of sign, digit, dot and exponent characters. Its form is
            // checked only by the parse below, which throws on a run such as a lone -.
            int start = i;
            while (i < s.Length && "+-0123456789.eE".IndexOf(s[i]) >= 0) i++;
            if (start == i)
                throw new FormatException(string.Format("JSON inválido perto da posição {0}", i));

            string num = s.Substring(start, i - start);
            // Examples: "42" becomes long 42, "4.2" and "1e3" become double, and an integer too
            // large for long falls back to double.
            if (num.IndexOfAny(new[] { '.', 'e', 'E' }) < 0
                && long.TryParse(num, NumberStyles.Integer, CultureInfo.InvariantCulture, out long n))
                return n;
            return double.Parse(num, NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Reads from the opening quote up to the closing quote and leaves i just past it.
        /// </summary>
        private static string ParseString(string s, ref int i)
        {
            SkipWs(s, ref i);
            Expect(s, ref i, '"');
            StringBuilder sb = new StringBuilder();
            while (i < s.Length)
            {
                char c = s[i++];
                if (c == '"') return sb.ToString();
                if (c != '\\')
                {
                    sb.Append(c);
                    continue;
                }
                if (i >= s.Length) break;

                char e = s[i++];
                switch (e)
                {
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'u':
                        sb.Append((char)System.Convert.ToInt32(s.Substring(i, 4), 16));
                        i += 4;
                        break;
                    // Any other escaped character is kept as is, which covers \", \\ and \/.
                    default: sb.Append(e); break;
                }
            }
            // Reached when the input ends before the closing quote or right after a backslash.
            throw new FormatException("JSON inválido: texto sem fechar aspas");
        }

        private static void SkipWs(string s, ref int i)
        {
            while (i < s.Length && char.IsWhiteSpace(s[i])) i++;
        }

        private static void Expect(string s, ref int i, char c)
        {
            // Consumes exactly the expected character, or throws FormatException naming that
            // character and the position.
            if (i >= s.Length || s[i] != c)
                throw new FormatException(string.Format("JSON inválido: esperava '{0}' na posição {1}", c, i));
            i++;
        }
    }

    /// <summary>
    /// Forwards XP earned in this mod to other leveling plugins when they are loaded. Their entry
    /// points are found by reflection once and cached. Each target has its own try/catch, so a
    /// failure in one does not stop the others.
    /// </summary>
    internal static class LevelXp
    {
        internal const string PovGuid = "treextr.pathofvalheiman";
        internal const string EpicGuid = "WackyMole.EpicMMOSystem";

        // Path of Valheim: kind 0 é Combate, 1 é abates.
        internal const int PovCombat = 0;
        internal const int PovKills = 1;

        /// <summary>
        /// Set after the first lookup attempt whether it succeeded or not, so a missing method is
        /// searched for and warned about only once.
        /// </summary>
        private static bool _povLooked;
        private static bool _epicLooked;
        private static MethodInfo _povGrant;
        private static Type _povKind;
        private static MethodInfo _epicAdd;
        private static Func<object> _epicTarget;

        /// <summary>
        /// Checked against the loaded plugin table on every access. Any also accepts a third plugin
        /// ID, so Party goes ahead when only that one is loaded.
        /// </summary>
        internal static bool Pov => Chainloader.PluginInfos.ContainsKey(PovGuid);
        internal static bool Epic => Chainloader.PluginInfos.ContainsKey(EpicGuid);
        internal static bool Any => Pov || Epic || Chainloader.PluginInfos.ContainsKey("ZenouvIX.LevelingSystemRevival");

        // O XP é entregue em pedaços de no máximo este tamanho.
        private const int PovMaxPerCall = 5000;

        // XP da missão vai pros mods de nível instalados.
        internal static void Quest(long xp, string source)
        {
            if (xp <= 0 || Player.m_localPlayer == null) return;
            // Sends the XP to all three targets, and each one checks on its own whether its plugin
            // or component is present.
            GivePov(xp, PovCombat, source);
            GiveEpic(xp);
            GiveLeveling(xp);
        }

        // Caça conta como abate.
        internal static void Hunt(long xp)
        {
            if (xp <= 0 || Player.m_localPlayer == null) return;
            // Unlike Quest and Party, Hunt sends nothing to GiveEpic.
            GivePov(xp, PovKills, "ValheimNPCs: hunt");
            GiveLeveling(xp);
        }

        // XP do grupo conta como abate e mostra o aviso no canto.
        internal static void Party(long xp)
        {
            // Party is the only one that requires a leveling plugin, and it shows a top-left
            // message with the amount.
            if (xp <= 0 || Player.m_localPlayer == null || !Any) return;
            GivePov(xp, PovKills, "ValheimNPCs: party");
            GiveEpic(xp);
            GiveLeveling(xp);
            Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft, Translations.F("msg_party_xp", xp), 0, null, false);
        }

        private static void GivePov(long xp, int kind, string source)
        {
            if (!Pov) return;
            try
            {
                if (!_povLooked)
                {
                    _povLooked = true;
                    // Types are found by name in the assembly of the plugin's instance. The grant
                    // method must be public static and take (float, XpKind, string).
                    Assembly asm = Chainloader.PluginInfos[PovGuid].Instance?.GetType().Assembly;
                    Type grant = asm?.GetType("Valheiman.Api.Grant");
                    _povKind = asm?.GetType("Valheiman.Api.XpKind");
                    if (grant != null && _povKind != null)
                        _povGrant = grant.GetMethod("TreeXp", BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(float), _povKind, typeof(string) }, null);
                    if (_povGrant == null)
                        Plugin.Log.LogWarning("Path of Valheim: não achei Valheiman.Api.Grant.TreeXp (versão diferente?)");
                }
                if (_povGrant == null) return;
                // The int kind becomes a value of the plugin's enum type so the reflected call
                // accepts it.
                var kindValue = Enum.ToObject(_povKind, kind);
                long left = xp;
                // Example: 12,345 XP is sent as 5000, 5000 and 2345. The loop stops after 200
                // calls, so at most 1,000,000 XP is passed per call and any rest is not sent.
                for (int n = 0; left > 0 && n < 200; n++)
                {
                    float chunk = (float)Math.Min(left, PovMaxPerCall);
                    _povGrant.Invoke(null, new object[] { chunk, kindValue, source });
                    left -= (long)chunk;
                }
            }
            catch (Exception e)
            {
                // An exception stops the remaining chunks and is only logged at debug level.
                Plugin.Log.LogDebug("Path of Valheim XP: " + e.Message);
            }
        }

        private static void GiveEpic(long xp)
        {
            if (!Epic) return;
            try
            {
                if (!_epicLooked)
                {
                    _epicLooked = true;
                    FindEpic();
                    if (_epicAdd == null) Plugin.Log.LogWarning("EpicMMO: não achei o AddExp (versão diferente?)");
                }
                if (_epicAdd == null) return;

                // The target is fetched on every call, so a singleton created later is picked up.
                // An instance method with no instance yet is skipped silently.
                object target = _epicTarget?.Invoke();
                if (!_epicAdd.IsStatic && target == null) return;
                // Clamped to int range, e.g. 3,000,000,000 is sent as int.MaxValue.
                _epicAdd.Invoke(target, new object[] { (int)Math.Min(int.MaxValue, xp) });
            }
            catch (Exception e)
            {
                Plugin.Log.LogDebug("EpicMMO XP: " + e.Message);
            }
        }

        private static void FindEpic()
        {
            // Fills _epicAdd, and also _epicTarget when the method belongs to an instance. If
            // GetTypes fails partway, only the types that did load are searched.
            Assembly asm = Chainloader.PluginInfos[EpicGuid].Instance?.GetType().Assembly;
            if (asm == null) return;
            Type[] types;
            try { types = asm.GetTypes(); }
            catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }

            // Primeiro o LevelSystem, com AddExp estático ou numa instância única.
            foreach (Type t in types.Where(t => t.Name == "LevelSystem"))
            {
                // Any visibility, static or instance, with a single int parameter.
                MethodInfo m = t.GetMethod("AddExp", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static, null,
                    new[] { typeof(int) }, null);
                if (m == null) continue;
                if (m.IsStatic) { _epicAdd = m; return; }
                // An instance method needs a static Instance property, or a static field named
                // instance or Instance, to reach its object; the property is preferred. A
                // LevelSystem with neither is skipped.
                var instance = t.GetProperty("Instance", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                var field = t.GetField("instance", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)
                         ?? t.GetField("Instance", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                if (instance != null) _epicTarget = () => instance.GetValue(null);
                else if (field != null) _epicTarget = () => field.GetValue(null);
                else continue;
                _epicAdd = m;
                return;
            }
            // Senão, qualquer AddExp(int) público e estático.
            foreach (Type t in types)
            {
                // Fallback: the first public static AddExp(int) on any type, in the order GetTypes
                // returns them.
                MethodInfo m = t.GetMethod("AddExp", BindingFlags.Public | BindingFlags.Static,
                    null, new[] { typeof(int) }, null);
                if (m != null) { _epicAdd = m; return; }
            }
        }

        private static void GiveLeveling(long xp)
        {
            Player p = Player.m_localPlayer;
            if (p == null) return;
            try
            {
                // Mod de nível que fica como componente no jogador.
                foreach (MonoBehaviour c in p.GetComponents<MonoBehaviour>())
                {
                    // Matched by type name only among the player's MonoBehaviours. The first match
                    // is used, and the loop stops there even if that component has no
                    // AddExperience(int).
                    if (c == null || c.GetType().Name != "PlayerLevelProgression") continue;
                    // AccessTools also finds non-public methods. If the method is missing, the ?.
                    // skips the call, and the XP is clamped to int range like GiveEpic.
                    AccessTools.Method(c.GetType(), "AddExperience", new[] { typeof(int) })
                              ?.Invoke(c, new object[] { (int)Math.Min(int.MaxValue, xp) });
                    break;
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogDebug("LevelingSystem XP: " + e.Message);
            }
        }
    }
}
