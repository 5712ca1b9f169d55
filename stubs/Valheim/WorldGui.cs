// Stand-in for the game Valheim (game windows: chat, terminal, console, hud, messages, inventory, store, menu, map helpers):
// written from the plug-in's calls, not from the game.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>Stand-in only: builds the game's windows under one canvas when the host starts a world, and tears them down.</summary>
public static class GameGui
{
    public static GameObject Root;
    public static void Start()
    {
        if (Root != null) return;
        Root = new GameObject("GUI", typeof(RectTransform));
        Root.AddComponent<Canvas>();
        Root.AddComponent<UnityEngine.EventSystems.EventSystem>();
        Object.DontDestroyOnLoad(Root);
        if (GameCamera.instance == null) { var cam = new GameObject("Main Camera") { tag = "MainCamera" }; cam.AddComponent<Camera>(); cam.AddComponent<GameCamera>(); cam.AddComponent<ShieldDomeImageEffect>(); }
        Add<Hud>("Hud"); Add<MessageHud>("MessageHud"); Add<EnemyHud>("EnemyHud"); Add<Minimap>("Minimap"); Add<Chat>("Chat"); Add<Console>("Console");
        Add<InventoryGui>("Inventory_screen"); Add<StoreGui>("Store_Screen"); Add<TextInput>("TextInput"); Add<Menu>("Menu");
        // The game's own text fonts (their glyphs are not drawn here): each with its material and a character table.
        foreach (var name in new[] { "AveriaSerifLibre SDF", "Norse SDF" })
        {
            var font = new TMPro.TMP_FontAsset { name = name, hashCode = TMPro.TMP_TextUtilities.GetHashCode(name), material = new Material((Shader)null) { name = name + " Material" } };
            for (uint c = 32; c < 127; c++) font.characterTable.Add(new TMPro.TMP_Character(c));
        }
    }
    static T Add<T>(string name) where T : Component { var go = new GameObject(name, typeof(RectTransform)); go.transform.SetParent(Root.transform, false); return go.AddComponent<T>(); }
    public static void Stop()
    {
        if (Root != null) Object.Destroy(Root);
        if (GameCamera.instance != null) Object.Destroy(GameCamera.instance.gameObject);
        Root = null;
    }
}

/// <summary>Stand-in only: small builders for the windows' UI objects.</summary>
internal static class GameUi
{
    static readonly Dictionary<string, Sprite> Sprites = new Dictionary<string, Sprite>();
    /// <summary>A named plain sprite (the game's atlas sprites are looked up by name).</summary>
    internal static Sprite Sprite(string name, Color color)
    {
        if (Sprites.TryGetValue(name, out var s) && s != null) return s;
        var tex = new Texture2D(8, 8, TextureFormat.RGBA32, false) { name = name };
        var px = new Color[64]; for (int i = 0; i < px.Length; i++) px[i] = color;
        tex.SetPixels(px); tex.Apply();
        s = UnityEngine.Sprite.Create(tex, new Rect(0, 0, 8, 8), new Vector2(0.5f, 0.5f), 100f);
        s.name = name;
        Object.DontDestroyOnLoad(s);
        return Sprites[name] = s;
    }
    internal static Sprite Wood(string name) => Sprite(name, new Color(0.36f, 0.25f, 0.16f, 1f));
    internal static RectTransform Rect(Transform parent, string name, float w = 100f, float h = 30f)
    {
        var go = new GameObject(name, typeof(RectTransform));
        var rt = (RectTransform)go.transform;
        rt.SetParent(parent, false);
        rt.sizeDelta = new Vector2(w, h);
        return rt;
    }
    internal static Image Panel(Transform parent, string name, Sprite sprite, float w, float h)
    {
        var img = Rect(parent, name, w, h).gameObject.AddComponent<Image>();
        img.sprite = sprite;
        return img;
    }
    internal static TMP_Text Text(Transform parent, string name, string text, float size = 16f)
    {
        var t = Rect(parent, name, 200f, 30f).gameObject.AddComponent<TextMeshProUGUI>();
        t.text = text; t.fontSize = size;
        return t;
    }
    internal static Button Button(Transform parent, string name, string label, UnityEngine.Events.UnityAction onClick)
    {
        var img = Panel(parent, name, Sprite("button", new Color(0.5f, 0.4f, 0.3f, 1f)), 120f, 32f);
        var b = img.gameObject.AddComponent<Button>();
        b.targetGraphic = img;
        Text(img.transform, "Text", label);
        if (onClick != null) b.onClick.AddListener(onClick);
        return b;
    }
    internal static TMP_InputField Input(Transform parent, string name)
    {
        var rt = Rect(parent, name, 400f, 30f);
        var f = rt.gameObject.AddComponent<TMP_InputField>();
        var area = Rect(rt, "Text Area", 400f, 30f);
        f.placeholder = Text(area, "Placeholder", "");
        f.textComponent = Text(area, "Text", "");
        return f;
    }
    internal static bool Key(KeyCode k) => ZInput.GetKeyDown(k, false);
}

/// <summary>The game's wrapper over Unity input; the plug-in patches GetKey/GetKeyDown (KeyCode, bool) by name.</summary>
public class ZInput
{
    [MethodImpl(MethodImplOptions.NoInlining)] public static bool GetKey(KeyCode key, bool logWarning = true) => UnityEngine.Input.GetKey(key);
    [MethodImpl(MethodImplOptions.NoInlining)] public static bool GetKeyDown(KeyCode key, bool logWarning = true) => UnityEngine.Input.GetKeyDown(key);
    [MethodImpl(MethodImplOptions.NoInlining)] public static bool GetKeyUp(KeyCode key, bool logWarning = true) => UnityEngine.Input.GetKeyUp(key);
    public static Vector3 pointerPosition => UnityEngine.Input.mousePosition;
}

public class UITooltip : MonoBehaviour { public string m_text = ""; public string m_topic = ""; }
public class UIGamePad : MonoBehaviour { public KeyCode m_keyCode; public GameObject m_hint; }
public class ButtonSfx : MonoBehaviour { public GameObject m_sfxPrefab; }
/// <summary>A sound effect object: plays once (nothing to hear here) and removes itself.</summary>
public class ZSFX : MonoBehaviour { void Start() => Destroy(gameObject); }
/// <summary>
/// The camera keeps a fixed offset behind the player here, with no mouse look or zoom, unlike the
/// game's camera.
/// </summary>
public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }
    /// Behind and above the local player, looking where the player looks.
    void LateUpdate() { var p = Player.m_localPlayer; if (p != null) { transform.rotation = p.transform.rotation; transform.position = p.transform.position + Vector3.up * 2f - p.transform.forward * 3f; } }
}
public interface Hoverable { string GetHoverText(); string GetHoverName(); }
public interface Interactable { bool Interact(Humanoid user, bool hold, bool alt); bool UseItem(Humanoid user, ItemDrop.ItemData item); }
/// <summary>Who wrote a chat line.</summary>
public class UserInfo { public string Name = ""; public string UserId = ""; }

/// <summary>Steers the local player; answers whether the player may take input now.</summary>
public class PlayerController : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TakeInput() => !(Chat.instance != null && Chat.instance.HasFocus()) && !Console.IsVisible() && !TextInput.IsVisible()
        && !Menu.IsVisible() && !InventoryGui.IsVisible() && !StoreGui.IsVisible() && !Minimap.IsOpen();
}

// ------------------------------------------------------------------ terminal, chat, console
public class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);
    public class ConsoleEventArgs
    {
        public string[] Args; public string FullLine; public Terminal Context;
        public ConsoleEventArgs(string line, Terminal context) { FullLine = line; Context = context; Args = line.Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries); }
        public int Length => Args.Length;
        public string this[int i] => Args[i];
    }
    public class ConsoleCommand
    {
        public string Command, Description; public bool IsCheat; public ConsoleEvent action;
        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false)
        {
            Command = command.ToLowerInvariant(); Description = description; this.action = action; IsCheat = isCheat;
            commands[Command] = this;
        }
        public void RunAction(ConsoleEventArgs args) => action?.Invoke(args);
    }
    public static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();
    protected static bool m_cheat;
    static bool m_terminalInitialized;
    public GameObject m_chatWindow;
    public TMP_InputField m_input;
    public TMP_Text m_output;
    protected List<string> m_chatBuffer = new List<string>();
    public int m_maxBufferLength = 40;

    protected virtual void Awake() => InitTerminal();

    /// <summary>Registers the game's own commands once; the plug-in adds its commands after this.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void InitTerminal()
    {
        if (m_terminalInitialized) return;
        m_terminalInitialized = true;
        new ConsoleCommand("help", "Shows the commands", a => { foreach (var c in commands.Values) a.Context?.AddString(c.Command + " - " + c.Description); });
        new ConsoleCommand("devcommands", "Toggles cheats", a => { m_cheat = !m_cheat; a.Context?.AddString("Dev commands: " + m_cheat); });
        new ConsoleCommand("raiseskill", "[skill] [amount] Raises a skill", a => { if (a.Length > 2) Player.m_localPlayer?.GetSkills()?.CheatRaiseSkill(a[1], float.Parse(a[2], System.Globalization.CultureInfo.InvariantCulture)); });
        new ConsoleCommand("setkey", "[name] Sets a global key", a => { if (a.Length > 1) ZoneSystem.instance?.SetGlobalKey(a[1]); });
        new ConsoleCommand("skiptime", "[seconds] Skips time", a => ZNet.instance?.SetNetTime(ZNet.instance.GetTimeSeconds() + (a.Length > 1 ? double.Parse(a[1], System.Globalization.CultureInfo.InvariantCulture) : 240.0)));
        new ConsoleCommand("randomevent", "Starts a random event (raid)", a => RandEventSystem.instance?.StartRandomEvent());
        new ConsoleCommand("debugmode", "Toggles debug mode", a => { Player.m_debugMode = !Player.m_debugMode; a.Context?.AddString("Debugmode " + Player.m_debugMode); }, true);
    }

    /// <summary>Builds the window: output text and an input line; submitting the input runs InputText.</summary>
    protected void BuildWindow(string title)
    {
        if (m_chatWindow != null) return;
        m_chatWindow = GameUi.Panel(transform, title, GameUi.Sprite("panel_bkg", new Color(0f, 0f, 0f, 0.5f)), 500f, 300f).gameObject;
        m_output = GameUi.Text(m_chatWindow.transform, "Output", "");
        m_input = GameUi.Input(m_chatWindow.transform, "Input");
        m_input.onSubmit.AddListener(_ => InputText());
    }

    public void AddString(string text)
    {
        m_chatBuffer.Add(text);
        while (m_chatBuffer.Count > m_maxBufferLength) m_chatBuffer.RemoveAt(0);
        UpdateChat();
    }
    protected void UpdateChat() { if (m_output != null) m_output.text = string.Join("\n", m_chatBuffer); }

    /// <summary>Sends what is in the input line: `/command` (or any line in the console) runs a command, plain chat text is said.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InputText()
    {
        if (m_input == null) return;
        string text = m_input.text ?? "";
        m_input.text = "";
        if (text.Trim().Length == 0) return;
        if (this is Chat chat && !text.StartsWith("/")) { chat.SendText(text); return; }
        if (!TryRunCommand(text.TrimStart('/'))) AddString("Unknown command: " + text);
    }
    /// <summary>Stand-in only: the host types a whole line and sends it (Return: the input then lets go of the keys).</summary>
    public void TypeLine(string text) { if (m_input != null) { m_input.text = text; InputText(); m_input.DeactivateInputField(); } }

    public bool TryRunCommand(string line)
    {
        var args = new ConsoleEventArgs(line, this);
        if (args.Length == 0 || !commands.TryGetValue(args[0].ToLowerInvariant(), out var cmd)) return false;
        if (cmd.IsCheat && !m_cheat) { AddString("Cheats are off: " + cmd.Command); return true; }
        cmd.RunAction(args);
        return true;
    }

    protected virtual void Update() {}
}

public class Chat : Terminal
{
    public static Chat instance;
    public float m_hideDelay = 10f;
    float m_hideTimer = 9999f;
    ZRoutedRpc m_rpc;
    TMP_Text m_npcTextOut;
    class NpcText { public GameObject Talker; public string Text; public float Until; }
    readonly List<NpcText> m_npcTexts = new List<NpcText>();

    protected override void Awake()
    {
        instance = this;
        BuildWindow("Chat_box");
        m_chatWindow.SetActive(false);
        m_npcTextOut = GameUi.Text(transform, "NpcTexts", "");
        base.Awake();
    }
    void OnDestroy() { if (instance == this) instance = null; }

    public bool HasFocus() => m_input != null && m_input.isFocused;
    /// <summary>Stand-in only: a line typed into the chat, which shows it (and what the line answers) for its hide delay.</summary>
    public new void TypeLine(string text) { m_hideTimer = 0f; base.TypeLine(text); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void Update()
    {
        if (ZRoutedRpc.instance != null && m_rpc != ZRoutedRpc.instance)
        {
            m_rpc = ZRoutedRpc.instance;
            m_rpc.Register<ZPackage>("ChatMessage", RPC_ChatMessage);
        }
        if (m_input != null && !HasFocus() && GameUi.Key(KeyCode.Return)) { m_hideTimer = 0f; m_input.ActivateInputField(); }
        m_hideTimer += Time.deltaTime;
        if (m_chatWindow != null) { bool show = m_hideTimer < m_hideDelay || HasFocus(); if (m_chatWindow.activeSelf != show) m_chatWindow.SetActive(show); }
        if (m_npcTexts.RemoveAll(t => t.Talker == null || Time.time > t.Until) > 0) ShowNpcTexts();
    }

    /// <summary>Says a line to everybody: the local player's name and position travel with it.</summary>
    public void SendText(string text)
    {
        var p = Player.m_localPlayer;
        string name = p != null ? p.GetPlayerName() : "";
        Vector3 pos = p != null ? p.transform.position : Vector3.zero;
        if (ZRoutedRpc.instance == null) { OnNewChatMessage(null, 0L, pos, 1, new UserInfo { Name = name }, text); return; }
        var pkg = new ZPackage();
        pkg.Write(pos.x); pkg.Write(pos.y); pkg.Write(pos.z); pkg.Write(1); pkg.Write(name); pkg.Write(text);
        ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, "ChatMessage", pkg);
    }
    void RPC_ChatMessage(long sender, ZPackage pkg)
    {
        var pos = new Vector3(pkg.ReadSingle(), pkg.ReadSingle(), pkg.ReadSingle());
        int type = pkg.ReadInt();
        var user = new UserInfo { Name = pkg.ReadString() };
        OnNewChatMessage(null, sender, pos, type, user, pkg.ReadString());
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnNewChatMessage(GameObject go, long senderID, Vector3 pos, int type, UserInfo user, string text)
    {
        // The line only goes to the chat window here, while the game also shows a player's chat
        // line above their head in the world.
        AddString((user != null ? user.Name : "") + ": " + text);
        m_hideTimer = 0f;
    }
    /// <summary>A line said by a non-player above its head for ttl seconds.</summary>
    public void SetNpcText(GameObject talker, Vector3 offset, float cullDistance, float ttl, string topic, string text, bool large)
    {
        m_npcTexts.RemoveAll(t => t.Talker == talker);
        m_npcTexts.Add(new NpcText { Talker = talker, Text = (string.IsNullOrEmpty(topic) ? talker.name : topic) + ": " + text, Until = Time.time + ttl });
        ShowNpcTexts();
    }
    void ShowNpcTexts() { if (m_npcTextOut != null) m_npcTextOut.text = string.Join("\n", m_npcTexts.ConvertAll(t => t.Text)); }
}

public class Console : Terminal
{
    public static Console instance;
    protected override void Awake()
    {
        instance = this;
        BuildWindow("Console");
        m_chatWindow.SetActive(false);
        base.Awake();
    }
    void OnDestroy() { if (instance == this) instance = null; }
    public static bool IsVisible() => instance != null && instance.m_chatWindow != null && instance.m_chatWindow.activeSelf;
    public bool IsCheatsEnabled() => m_cheat;
    protected override void Update()
    {
        if (GameUi.Key(KeyCode.F5)) { m_chatWindow.SetActive(!m_chatWindow.activeSelf); if (m_chatWindow.activeSelf) m_input.ActivateInputField(); }
    }
}

public class TextInput : MonoBehaviour
{
    public static TextInput instance;
    public GameObject m_panel;
    void Awake() { instance = this; m_panel = GameUi.Rect(transform, "panel").gameObject; m_panel.SetActive(false); }
    void OnDestroy() { if (instance == this) instance = null; }
    public static bool IsVisible() => instance != null && instance.m_panel != null && instance.m_panel.activeSelf;
}

public class Menu : MonoBehaviour
{
    public static Menu instance;
    public GameObject m_root;
    void Awake()
    {
        instance = this;
        m_root = GameUi.Panel(transform, "MenuRoot", GameUi.Wood("woodpanel_settings"), 300f, 300f).gameObject;
        GameUi.Text(m_root.transform, "Title", "Menu");
        GameUi.Button(m_root.transform, "Continue", "Continue", () => m_root.SetActive(false));
        m_root.SetActive(false);
    }
    void OnDestroy() { if (instance == this) instance = null; }
    public static bool IsVisible() => instance != null && instance.m_root != null && instance.m_root.activeSelf;
    [MethodImpl(MethodImplOptions.NoInlining)]
    void Update()
    {
        if (!GameUi.Key(KeyCode.Escape)) return;
        if (InventoryGui.IsVisible()) { InventoryGui.instance.Hide(); return; }
        if (StoreGui.instance != null && StoreGui.instance.m_rootPanel.activeSelf) { StoreGui.instance.Hide(); return; }
        if (Minimap.IsOpen()) { Minimap.instance.SetMapMode(Minimap.MapMode.Small); return; }
        m_root.SetActive(!m_root.activeSelf);
    }
}

// ------------------------------------------------------------------ hud, messages, nameplates
public class Hud : MonoBehaviour
{
    public static Hud instance;
    public GameObject m_rootObject;
    public TMP_Text m_hoverName;
    public Image m_crosshair, m_crosshairBow;
    public bool m_userHidden;
    /// <summary>What the local player looks at (set by the host's `use NAME`).</summary>
    public GameObject m_hoverObject;
    void Awake()
    {
        instance = this;
        m_rootObject = GameUi.Rect(transform, "hudroot").gameObject;
        m_hoverName = GameUi.Text(m_rootObject.transform, "HoverName", "");
        m_crosshair = GameUi.Panel(m_rootObject.transform, "crosshair", GameUi.Sprite("crosshair", Color.white), 8f, 8f);
        m_crosshairBow = GameUi.Panel(m_rootObject.transform, "crosshair_bow", GameUi.Sprite("crosshair_bow", Color.white), 8f, 8f);
    }
    void OnDestroy() { if (instance == this) instance = null; }
    public static bool IsUserHidden() => instance != null && instance.m_userHidden;
    void Update()
    {
        if (GameUi.Key(KeyCode.F3) && ZInput.GetKey(KeyCode.LeftControl, false)) { m_userHidden = !m_userHidden; m_rootObject.SetActive(!m_userHidden); }
        if (Player.m_localPlayer != null) UpdateCrosshair(Player.m_localPlayer, 0f);
    }
    /// <summary>Hover text of the looked-at object, crosshair white over something usable.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void UpdateCrosshair(Player player, float bowDrawPercentage)
    {
        var h = Hovering(m_hoverObject);
        m_hoverName.text = h != null ? h.GetHoverText() : "";
        m_crosshair.color = h != null ? Color.white : new Color(1f, 1f, 1f, 0.5f);
        m_crosshairBow.color = new Color(1f, 1f, 1f, bowDrawPercentage > 0f ? 1f : 0f);
    }
    /// <summary>The looked-at component's own hover: a piece's words only where nothing else on its object hovers (a fire shows its fuel).</summary>
    internal static Hoverable Hovering(GameObject go)
    {
        for (var t = go != null ? go.transform : null; t != null; t = t.parent)
        {
            foreach (var c in t.GetComponents<MonoBehaviour>()) if (c is Hoverable h && !(c is Piece)) return h;
            if (t.GetComponent<Piece>() is Piece p) return p;
        }
        return null;
    }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }
    public static MessageHud instance;
    public TMP_Text m_messageText, m_messageTopLeft;
    public float m_messageTime = 4f;
    float m_centerTimer;
    readonly List<KeyValuePair<string, float>> m_topLeft = new List<KeyValuePair<string, float>>();
    void Awake()
    {
        instance = this;
        m_messageText = GameUi.Text(transform, "CenterMessage", "", 24f);
        m_messageTopLeft = GameUi.Text(transform, "TopLeftMessages", "");
    }
    void OnDestroy() { if (instance == this) instance = null; }
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool showToPlayer = false)
    {
        if (amount > 1) text += " x" + amount;
        // A new centre message replaces the shown one at once here, while the game queues centre
        // messages and shows them one after another.
        if (type == MessageType.Center) { m_messageText.text = text; m_centerTimer = m_messageTime; }
        else { m_topLeft.Add(new KeyValuePair<string, float>(text, Time.time + m_messageTime)); ShowTopLeft(); }
    }
    public void QueueUnlockMsg(Sprite icon, string topic, string description) => ShowMessage(MessageType.TopLeft, topic + ": " + description);
    void ShowTopLeft() { var l = new List<string>(); foreach (var kv in m_topLeft) l.Add(kv.Key); m_messageTopLeft.text = string.Join("\n", l); }
    void Update()
    {
        if (m_centerTimer > 0f && (m_centerTimer -= Time.deltaTime) <= 0f) m_messageText.text = "";
        if (m_topLeft.RemoveAll(kv => Time.time > kv.Value) > 0) ShowTopLeft();
    }
}

public class EnemyHud : MonoBehaviour
{
    public class HudData { public Character m_character; public GameObject m_gui; public TMP_Text m_name; public float m_hoverTimer; }
    public static EnemyHud instance;
    public GameObject m_baseHud, m_baseHudPlayer;
    public RectTransform m_hudRoot;
    public float m_maxShowDistance = 10f;
    readonly Dictionary<Character, HudData> m_huds = new Dictionary<Character, HudData>();
    void Awake()
    {
        instance = this;
        m_hudRoot = GameUi.Rect(transform, "huds");
        m_baseHud = Template("BaseHud"); m_baseHudPlayer = Template("BaseHudPlayer");
    }
    GameObject Template(string name)
    {
        var rt = GameUi.Rect(transform, name);
        GameUi.Text(rt, "Name", "");
        rt.gameObject.SetActive(false);
        return rt.gameObject;
    }
    void OnDestroy() { if (instance == this) instance = null; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    void LateUpdate()
    {
        var me = Player.m_localPlayer;
        if (me == null) return;
        foreach (var p in Player.GetAllPlayers())
            if (p != null && p != me && !m_huds.ContainsKey(p) && Vector3.Distance(p.transform.position, me.transform.position) < m_maxShowDistance) ShowHud(p, false);
        var look = Hud.instance != null && Hud.instance.m_hoverObject != null ? Hud.instance.m_hoverObject.GetComponentInParent<Character>() : null;
        if (look != null && !m_huds.ContainsKey(look)) ShowHud(look, false);
        if (look != null) m_huds[look].m_hoverTimer = 0f;
        UpdateHuds(me, Time.deltaTime);
    }
    void ShowHud(Character c, bool isMount)
    {
        if (c == null || m_huds.ContainsKey(c)) return;
        var gui = Instantiate(c is Player ? m_baseHudPlayer : m_baseHud, m_hudRoot, false);
        gui.SetActive(true);
        var name = gui.transform.Find("Name");
        m_huds[c] = new HudData { m_character = c, m_gui = gui, m_name = name != null ? name.GetComponent<TMP_Text>() : null };
    }
    /// <summary>Drops the plates of characters gone or out of range, and writes the others' names.</summary>
    void UpdateHuds(Player player, float dt)
    {
        var gone = new List<Character>();
        foreach (var kv in m_huds)
        {
            var d = kv.Value;
            d.m_hoverTimer += dt;
            if (kv.Key == null || d.m_gui == null || (kv.Key != player && d.m_hoverTimer > 5f
                && Vector3.Distance(kv.Key.transform.position, player.transform.position) > m_maxShowDistance)) { gone.Add(kv.Key); continue; }
            if (d.m_name != null) d.m_name.text = kv.Key.GetHoverName();
        }
        foreach (var c in gone) { if (m_huds[c].m_gui != null) Destroy(m_huds[c].m_gui); m_huds.Remove(c); }
    }
}
