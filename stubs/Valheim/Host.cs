// Stand-in for the game Valheim (the host's part: starting a world the way the game does, and the
// player's verbs that the start reads as typed lines). Written from the plug-in's calls, not from the game.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.UI;

public static partial class GameHost
{
    public class Options
    {
        public bool Dedicated; public string Connect, Name = "Host", World = "World", Data = ".", Language = "English";
        public int Port = 2456;
    }
    public static bool Running { get; private set; }
    static string s_screen = "";

    /// The game's prefabs: items, creatures, the player and the pieces (the hammer's PieceTable holds the pieces).
    static List<GameObject> Prefabs()
    {
        var all = CharacterPrefabs.All();
        all.AddRange(WorldPrefabs.Pieces(CharacterPrefabs.GetItem));
        return all;
    }

    /// Starts a world as the game does: ObjectDB and ZNetScene wake (the plug-in follows both), the session
    /// starts (listen server with a local player, dedicated server, or a client of another process), the
    /// windows are built where there is a screen, Game.Start runs, and the local player spawns.
    public static void Start(Options o)
    {
        Directory.CreateDirectory(o.Data);
        var save = Path.Combine(o.Data, "save");
        Directory.CreateDirectory(save);
        if (!Application.isBatchMode) GameGui.Start();
        Localization.instance.SetLanguage(o.Language);   // the game's settings: the player's language
        CharacterPrefabs.Items();   // first: the items' Hammer then holds every piece (the pieces' costs look the items up)
        if (o.Connect != null)
        {
            var hp = o.Connect.Split(':');
            ZNet.Connect(hp[0], hp.Length > 1 ? int.Parse(hp[1], CultureInfo.InvariantCulture) : o.Port, o.Name, save, Prefabs());
        }
        else ZNet.StartServer(o.World, save, o.Dedicated, o.Name, Prefabs(), o.Port);
        // The world's scene: ZNetScene wakes first, then ObjectDB (the plug-in's pieces wait for the scene's prefabs).
        CharacterPrefabs.StartObjectDB(WorldPrefabs.Pieces(CharacterPrefabs.GetItem).Where(p => p.GetComponent<ItemDrop>() != null));
        CharacterPrefabs.SetupSpawns();
        Engine.Frame();
        if (!o.Dedicated) CharacterPrefabs.SpawnLocalPlayer(o.Name, ZNet.UidOf(o.Name), Game.StartSpot());
        Running = true;
        Run(1f);
    }

    /// Leaves the world the game's way: the session objects are destroyed (ZNet.OnDestroy saves).
    public static void Stop()
    {
        if (!Running) return;
        Running = false;
        Game.instance?.SavePlayerProfile(false, true);
        if (Player.m_localPlayer != null) UnityEngine.Object.Destroy(Player.m_localPlayer.gameObject);
        GameGui.Stop();
        ZNet.StopServer();
        Engine.Frame();
    }

    public static void Run(float seconds) => Engine.Run(seconds);

    /// What changed on the screen since the last call: the lines of the screen that are new.
    public static string Changes()
    {
        var now = ScreenText.Render();
        var before = new HashSet<string>(s_screen.Split('\n'));
        s_screen = now;
        var sb = new StringBuilder();
        foreach (var l in now.Split('\n')) if (l.Trim().Length > 0 && !before.Contains(l)) sb.Append(l).Append('\n');
        return sb.ToString();
    }

    /// One typed line (README: the start's commands); returns what changed on the screen, or the answer.
    public static string Do(string line)
    {
        line = (line ?? "").Trim();
        if (line.Length == 0) { Run(0.2f); return Changes(); }
        string verb = line.Split(' ')[0].ToLowerInvariant(), rest = line.Substring(verb.Length).Trim();
        string answer = null;
        var me = Player.m_localPlayer;
        switch (verb)
        {
            case "quit": Stop(); return "world left\n";
            case "show": Run(0.1f); Changes(); return ScreenText.Render();
            case "wait": Run(Parse(rest, 1f)); break;
            case "key": Key(rest); break;
            case "click":   // `click TEXT shift`: with Shift held
                {
                    bool shift = rest.EndsWith(" shift");
                    if (shift) { rest = rest.Substring(0, rest.Length - 6); Input.Hold(KeyCode.LeftShift); }
                    answer = ScreenText.Click(rest) ? null : "no button: " + rest;
                    if (shift) Input.Release(KeyCode.LeftShift);
                    Run(0.2f); break;
                }
            case "type":
                {
                    var sp = rest.Split(new[] { ' ' }, 2);
                    answer = ScreenText.Type((int)Parse(sp[0], 0), sp.Length > 1 ? sp[1] : "") ? null : "no field " + sp[0];
                    Run(0.2f); break;
                }
            case "inv":
                if (me == null) return "no player\n";
                if (rest.Length > 0)   // `inv ITEM`: its tooltip, as the inventory shows it on hover
                {
                    var it = me.GetInventory().GetAllItems().FirstOrDefault(i => Is(i, rest));
                    return it == null ? "no item: " + rest + "\n" : ScreenText.StripTags(Localization.instance.Localize(ItemDrop.ItemData.GetTooltip(it, it.m_quality, false, it.m_worldLevel))) + "\n";
                }
                return string.Join("", me.GetInventory().GetAllItems().Select(i => $"{i.m_dropPrefab?.name ?? i.m_shared.m_name} x{i.m_stack}" + (i.m_quality > 1 ? $" q{i.m_quality}" : "") + (i.m_equipped ? " (equipped)" : "") + "\n"));
            case "spawn": answer = Spawn(rest); Run(0.2f); break;
            case "goto":
                {
                    if (me == null) return "no player\n";
                    var sp = rest.Split(' ');
                    var p = new Vector3(Parse(sp[0], 0f), 0f, Parse(sp.Length > 1 ? sp[1] : "0", 0f));
                    float h = p.y; ZoneSystem.instance?.GetGroundHeight(p, out h); p.y = h;
                    me.transform.position = p;
                    Run(0.5f); break;
                }
            case "point":   // `point X Z`: the pointer over that world spot of the open map (its screen-to-world maths is linear)
                {
                    if (Minimap.instance == null) return "no map\n";
                    var sp = rest.Split(' ');
                    Vector3 o0 = Minimap.instance.ScreenToWorldPoint(Vector3.zero), d = Minimap.instance.ScreenToWorldPoint(Vector3.one) - o0;
                    Input.mousePosition = new Vector3((Parse(sp[0], 0f) - o0.x) / d.x, (Parse(sp.Length > 1 ? sp[1] : "0", 0f) - o0.z) / d.z, 0f);
                    Run(0.1f); break;
                }
            case "use":
                {
                    bool alt = rest.EndsWith(" alt"), shift = rest.EndsWith(" shift");
                    var name = alt || shift ? rest.Substring(0, rest.LastIndexOf(' ')) : rest;
                    answer = Use(name, alt, shift); break;
                }
            case "hit": answer = Hit(rest); break;
            case "dig":   // the equipped pickaxe hits the ground 2 m in front
                {
                    var tool = me?.GetRightItem();
                    if (tool?.m_shared.m_attack.m_spawnOnHitTerrain == null) return "no digging tool equipped\n";
                    int before = UnityEngine.Object.FindObjectsOfType<TerrainOp>().Length;
                    tool.m_shared.m_attack.Setup(me, tool);
                    tool.m_shared.m_attack.HitTerrain(me.transform.position + me.transform.forward * 2f);
                    Run(0.3f);
                    answer = UnityEngine.Object.FindObjectsOfType<TerrainOp>().Length > before ? null : "nothing dug"; break;
                }
            case "remove": answer = me == null ? "no player" : me.RequestRemove() ? null : "nothing removed"; Run(0.3f); break;
            case "drop":
                {
                    var item = me?.GetInventory().GetAllItems().FirstOrDefault(i => Is(i, rest));
                    answer = item == null ? "no item: " + rest : me.DropItem(me.GetInventory(), item, item.m_stack) ? null : "not dropped";
                    Run(0.3f); break;
                }
            case "me":
                if (me == null) return "no player\n";
                return FormattableString.Invariant($"{me.GetPlayerName()}: health {me.GetHealth():0}/{me.GetMaxHealth():0}{(me.IsDead() ? " (dead)" : "")}, PvP {(me.IsPVPEnabled() ? "on" : "off")}, at {me.transform.position.x:0} {me.transform.position.z:0}\n");
            case "pvp":   // the PvP toggle of the inventory screen
                if (me == null) return "no player\n";
                me.SetPVP(rest.ToLowerInvariant() != "off");
                answer = "PvP " + (me.IsPVPEnabled() ? "on" : "off"); Run(0.2f); break;
            case "place": answer = Place(rest); break;
            case "craft": answer = Craft(rest); break;
            case "pick": answer = Pick(rest); break;
            case "cook": answer = Cook(rest); break;
            case "fish": answer = Fish(rest); break;
            case "tame": answer = Tame(rest); break;
            case "equip":
                {
                    var item = me?.GetInventory().GetAllItems().FirstOrDefault(i => Is(i, rest));
                    answer = item == null ? "no item: " + rest : me.EquipItem(item) ? null : "not equipped";
                    Run(0.2f); break;
                }
            default:
                if (Chat.instance == null) return "no chat here\n";
                Chat.instance.TypeLine(line);
                Run(0.2f); break;
        }
        return (answer != null ? answer + "\n" : "") + Changes();
    }

    static float Parse(string s, float d) => float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : d;
    static bool Is(ItemDrop.ItemData i, string name) =>
        string.Equals(i.m_dropPrefab != null ? i.m_dropPrefab.name : "", name, StringComparison.OrdinalIgnoreCase)
        || string.Equals(Localization.instance.Localize(i.m_shared.m_name), name, StringComparison.OrdinalIgnoreCase);

    /// `key F8`, `key LeftAlt+E`: the modifiers are held while the last key is pressed for one frame.
    static void Key(string keys)
    {
        var names = keys.Split('+').Select(k => k.Trim()).ToList();
        var codes = names.Select(n => Enum.TryParse(n, true, out KeyCode k) ? k : KeyCode.None).ToList();
        for (int i = 0; i < codes.Count - 1; i++) Input.Hold(codes[i]);
        Input.Press(codes[codes.Count - 1]);
        Engine.Frame();
        for (int i = 0; i < codes.Count - 1; i++) Input.Release(codes[i]);
        Run(0.2f);
    }

    /// The game's `spawn` dev command: an item goes into the inventory, a creature appears beside the player.
    static string Spawn(string args)
    {
        var sp = args.Split(' ');
        var prefab = ZNetScene.instance?.GetPrefab(sp[0]);
        if (prefab == null) return "no prefab: " + sp[0];
        int n = sp.Length > 1 ? (int)Parse(sp[1], 1) : 1, level = sp.Length > 2 ? (int)Parse(sp[2], 1) : 1;
        var me = Player.m_localPlayer;
        if (prefab.GetComponent<ItemDrop>() != null)
        {
            if (me == null) return "no player";
            return me.GetInventory().AddItem(prefab.name, n, Math.Max(1, level), 0, 0L, "") != null ? null : "inventory full";
        }
        var at = me != null ? me.transform.position + me.transform.forward * 3f : Vector3.zero;
        for (int i = 0; i < n; i++)
        {
            var go = UnityEngine.Object.Instantiate(prefab, at + Vector3.right * i, Quaternion.identity);
            go.GetComponent<Character>()?.SetLevel(level);
        }
        return null;
    }

    /// The nearest live object (not the player) with something to hover whose object name or hover name holds the name.
    static GameObject Find(string name) => Nearest<MonoBehaviour>(name, hoverableOnly: true)?.gameObject;

    /// Looks at the object and presses E (the game's interact): Alt held for `alt`, AltPlace for `shift`.
    static string Use(string name, bool alt, bool shift)
    {
        var me = Player.m_localPlayer;
        if (me == null) return "no player";
        var go = Find(name);
        if (go == null) return "nothing called " + name;
        if (Hud.instance != null) Hud.instance.m_hoverObject = go;
        if (alt) Input.Hold(KeyCode.LeftAlt);
        if (shift) Input.Hold(KeyCode.LeftShift);
        Input.Press(KeyCode.E);
        bool used = false;
        for (var t = go.transform; t != null && !used; t = t.parent)
            foreach (var c in t.GetComponents<MonoBehaviour>())
                if (c is Interactable i) { used = i.Interact(me, false, shift); break; }
        Engine.Frame();
        Input.Release(KeyCode.LeftAlt); Input.Release(KeyCode.LeftShift);
        Run(0.3f);
        return used ? null : "nothing happens";
    }

    /// `place PIECE`: the piece (prefab or shown name) of the equipped tool's PieceTable, placed in front of the player.
    static string Place(string name)
    {
        var me = Player.m_localPlayer;
        var table = me?.GetRightItem()?.m_shared.m_buildPieces;
        if (table == null) return "no building tool equipped";
        var piece = table.m_pieces.Where(p => p != null).Select(p => p.GetComponent<Piece>()).FirstOrDefault(p => p != null
            && (p.gameObject.name.Equals(name, StringComparison.OrdinalIgnoreCase) || Localization.instance.Localize(p.m_name).Equals(name, StringComparison.OrdinalIgnoreCase)));
        if (piece == null) return "no piece: " + name;
        if (piece != me.GetSelectedPiece()) me.SetSelectedPiece(piece);   // its ghost is not a placed piece
        var before = new HashSet<Piece>(UnityEngine.Object.FindObjectsOfType<Piece>());   // the old ghost may go only at the frame's end
        me.RequestPlace(piece);
        Run(0.3f);
        return UnityEngine.Object.FindObjectsOfType<Piece>().Any(p => !before.Contains(p)) ? null : "not placed";
    }

    /// `hit NAME DAMAGE [by CREATURE]`: the local player (or the nearest CREATURE) hits the nearest character (or rock, piece) of that
    /// name; a character's health after it is the answer.
    static string Hit(string args)
    {
        var by = args.Split(new[] { " by " }, 2, StringSplitOptions.None);
        Character attacker = by.Length > 1 ? Nearest<Character>(by[1].Trim()) : Player.m_localPlayer;
        if (by.Length > 1 && attacker == null) return "no creature: " + by[1].Trim();
        args = by[0];
        int cut = args.LastIndexOf(' ');
        if (cut < 0) return "hit NAME DAMAGE";
        var go = Find(args.Substring(0, cut));
        var c = go != null ? go.GetComponentInParent<Character>() : null;
        if (go == null) return "no character: " + args.Substring(0, cut);
        var hit = new HitData { m_point = go.transform.position };
        hit.m_damage.m_slash = Parse(args.Substring(cut + 1), 0f);
        hit.SetAttacker(attacker);
        // a character, else what breaks: an ore rock, a tree or rock, a built piece
        if (c != null) c.Damage(hit);
        else if (go.GetComponent<MineRock>() is MineRock rock) rock.Damage(hit);
        else if (go.GetComponent<Destructible>() is Destructible d) d.Damage(hit);
        else if (go.GetComponent<WearNTear>() is WearNTear wnt) wnt.Damage(hit);
        else return "nothing to hit: " + args.Substring(0, cut);
        Run(0.3f);
        return c != null ? FormattableString.Invariant($"{c.GetHoverName()}: health {c.GetHealth():0}/{c.GetMaxHealth():0}") : null;
    }
}
