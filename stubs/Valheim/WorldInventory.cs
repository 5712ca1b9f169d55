// Stand-in for the game Valheim (inventory window, crafting, grids, store and traders): written from the plug-in's calls, not from the game.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;


public class InventoryElement : MonoBehaviour { public Vector2i Position; public Image m_icon; public TMP_Text m_amount; }

public class InventoryGrid : MonoBehaviour
{
    public GameObject m_elementPrefab;
    public RectTransform m_gridRoot;
    Inventory m_inventory;
    List<InventoryElement> m_elements = new List<InventoryElement>();
    int m_width = -1, m_height = -1;

    void Awake()
    {
        m_gridRoot = (RectTransform)transform;
        // The slot template: a frame image with an icon and an amount text under it.
        var slot = GameUi.Panel(transform, "InventoryElement", GameUi.Sprite("item_background", new Color(0.2f, 0.2f, 0.2f, 1f)), 64f, 64f);
        GameUi.Panel(slot.transform, "icon", null, 56f, 56f);
        GameUi.Text(slot.transform, "amount", "");
        m_elementPrefab = slot.gameObject;
        m_elementPrefab.SetActive(false);
    }
    public Inventory GetInventory() => m_inventory;
    public void UpdateInventory(Inventory inventory, Player player, ItemDrop.ItemData dragItem)
    {
        m_inventory = inventory;
        UpdateGui(player, dragItem);
    }
    /// <summary>One element per slot of the inventory, showing the item there (name and stack).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void UpdateGui(Player player, ItemDrop.ItemData dragItem)
    {
        if (m_inventory == null) return;
        int w = m_inventory.GetWidth(), h = m_inventory.GetHeight();
        if (w != m_width || h != m_height)
        {
            foreach (var e in m_elements) if (e != null) Destroy(e.gameObject);
            m_elements.Clear();
            m_width = w; m_height = h;
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    var go = Instantiate(m_elementPrefab, m_gridRoot, false);
                    go.name = "Slot " + x + "," + y;
                    go.SetActive(true);
                    var el = go.AddComponent<InventoryElement>();
                    el.Position = new Vector2i(x, y);
                    el.m_icon = go.transform.Find("icon").GetComponent<Image>();
                    el.m_amount = go.transform.Find("amount").GetComponent<TMP_Text>();
                    ((RectTransform)go.transform).anchoredPosition = new Vector2(x * 70f, -y * 70f);
                    m_elements.Add(el);
                }
        }
        foreach (var el in m_elements)
        {
            var item = m_inventory.GetItemAt(el.Position.x, el.Position.y);
            el.m_icon.sprite = item != null ? item.GetIcon() : null;
            el.m_icon.enabled = item != null;
            el.m_amount.text = item == null ? "" : item.m_shared.m_name + (item.m_stack > 1 ? " x" + item.m_stack : "");
        }
    }
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public RectTransform m_inventoryRoot, m_player, m_container, m_crafting;
    public InventoryGrid m_playerGrid, m_containerGrid;
    public Button m_takeAllButton, m_craftButton;
    public TMP_Text m_recipeName, m_containerName;
    TMP_Text m_recipeDecription;
    public Toggle m_pvp;
    Recipe m_craftRecipe;
    ItemDrop.ItemData m_craftUpgradeItem;
    Container m_currentContainer;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake()
    {
        instance = this;
        m_inventoryRoot = GameUi.Rect(transform, "root", 900f, 700f);
        m_player = GameUi.Panel(m_inventoryRoot, "Player", GameUi.Wood("woodpanel_playerinventory"), 600f, 300f).rectTransform;
        m_playerGrid = GameUi.Rect(m_player, "PlayerGrid", 560f, 280f).gameObject.AddComponent<InventoryGrid>();
        // The bar of icon buttons beside the player's grid, PvP toggle last (the plug-in adds its ranking button there).
        var bar = GameUi.Rect(m_player, "Buttons", 300f, 40f);
        float x = 0f;
        foreach (var n in new[] { "Trophies", "Skills", "Texts" })
        {
            var b = GameUi.Button(bar, n, "", null);   // icon buttons: no text, a tooltip
            ((RectTransform)b.transform).anchoredPosition = new Vector2(x += 40f, 0f);
            var tip = b.gameObject.AddComponent<UITooltip>(); tip.m_text = n; tip.m_topic = n;
            GameUi.Panel(b.transform, "icon", GameUi.Sprite("icon_" + n.ToLowerInvariant(), Color.white), 24f, 24f);
        }
        var pvpImg = GameUi.Panel(bar, "PVP", GameUi.Sprite("toggle", Color.gray), 32f, 32f);
        ((RectTransform)pvpImg.transform).anchoredPosition = new Vector2(x + 40f, 0f);
        m_pvp = pvpImg.gameObject.AddComponent<Toggle>();
        m_pvp.targetGraphic = pvpImg;
        GameUi.Text(pvpImg.transform, "Label", "PvP");
        m_pvp.onValueChanged.AddListener(on => Player.m_localPlayer?.SetPVP(on));

        m_container = GameUi.Panel(m_inventoryRoot, "Container", GameUi.Wood("woodpanel_container"), 600f, 300f).rectTransform;
        m_containerName = GameUi.Text(m_container, "container_name", "");
        m_containerGrid = GameUi.Rect(m_container, "ContainerGrid", 560f, 240f).gameObject.AddComponent<InventoryGrid>();
        m_takeAllButton = GameUi.Button(m_container, "TakeAll", "Take all", OnTakeAll);
        m_takeAllButton.gameObject.AddComponent<ButtonSfx>().m_sfxPrefab = SfxPrefab();
        m_takeAllButton.GetComponentInChildren<TMP_Text>(true).gameObject.AddComponent<Localize>();
        var hint = GameUi.Text(m_takeAllButton.transform, "gamepad_hint", "(X)").gameObject;
        m_takeAllButton.gameObject.AddComponent<UIGamePad>().m_hint = hint;
        m_container.gameObject.SetActive(false);

        m_crafting = GameUi.Panel(m_inventoryRoot, "Crafting", GameUi.Wood("woodpanel_crafting"), 600f, 300f).rectTransform;
        m_recipeName = GameUi.Text(m_crafting, "RecipeName", "", 20f);
        m_recipeName.color = new Color(1f, 0.63f, 0.24f, 1f);
        m_recipeDecription = GameUi.Text(m_crafting, "RecipeDescription", "");
        // The craft button calls DoCrafting at once, so the item is made on the click; in Valheim
        // the button starts a timed craft with a progress bar, and the item appears only when that
        // finishes.
        m_craftButton = GameUi.Button(m_crafting, "CraftButton", "Craft", () => { if (Player.m_localPlayer != null) DoCrafting(Player.m_localPlayer); });
        var scroll = GameUi.Rect(m_crafting, "RecipeList", 200f, 280f).gameObject.AddComponent<ScrollRect>();
        scroll.scrollSensitivity = 35f;
        m_inventoryRoot.gameObject.SetActive(false);
        // The game's other panels (trophies, settings) share the wood sprites the plug-in looks up.
        GameUi.Wood("woodpanel_trophys"); GameUi.Wood("woodpanel_settings");
    }
    static GameObject _sfx;
    static GameObject SfxPrefab()
    {
        if (_sfx != null) return _sfx;
        _sfx = new GameObject("sfx_gui_button");
        _sfx.SetActive(false);
        DontDestroyOnLoad(_sfx);
        _sfx.AddComponent<ZSFX>();
        return _sfx;
    }
    void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsVisible() => instance != null && instance.m_inventoryRoot != null && instance.m_inventoryRoot.gameObject.activeSelf;
    public bool IsContainerOpen() => m_currentContainer != null;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Show(Container container, int activeGroup = 1)
    {
        m_currentContainer = container;
        m_container.gameObject.SetActive(container != null);
        if (container != null) m_containerName.text = container.m_name;
        m_inventoryRoot.gameObject.SetActive(true);
        UpdateGrids();
    }
    public void Hide()
    {
        m_currentContainer = null;
        if (m_inventoryRoot != null) m_inventoryRoot.gameObject.SetActive(false);
    }
    void UpdateGrids()
    {
        var p = Player.m_localPlayer;
        if (p == null) return;
        m_playerGrid.UpdateInventory(p.GetInventory(), p, null);
        if (m_currentContainer != null) m_containerGrid.UpdateInventory(m_currentContainer.GetInventory(), p, null);
    }
    void Update()
    {
        if (GameUi.Key(KeyCode.Tab) && !(Chat.instance != null && Chat.instance.HasFocus())) { if (IsVisible()) Hide(); else Show(null); }
        if (!IsVisible()) return;
        if (m_currentContainer == null && m_container.gameObject.activeSelf) m_container.gameObject.SetActive(false);
        UpdateGrids();
    }

    /// <summary>Picks the recipe that DoCrafting makes (the list click of the game; the host's `craft ITEM`).</summary>
    public void SetRecipe(Recipe recipe, ItemDrop.ItemData upgradeItem = null)
    {
        m_craftRecipe = recipe; m_craftUpgradeItem = upgradeItem;
        m_recipeName.text = recipe != null && recipe.m_item != null ? recipe.m_item.m_itemData.m_shared.m_name : "";
        m_recipeDecription.text = recipe != null && recipe.m_item != null ? recipe.m_item.m_itemData.m_shared.m_description : "";
    }

    /// <summary>Makes the selected recipe: takes the requirements from the player's inventory and adds the product.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void DoCrafting(Player player)
    {
        var r = m_craftRecipe;
        // Only the recipe's item, its enabled flag and its resource counts are checked here; the
        // recipe's crafting station and station level are ignored, unlike Valheim, where most
        // recipes need a nearby workbench or other station of a high enough level.
        if (player == null || r == null || r.m_item == null || !r.m_enabled) return;
        var inv = player.GetInventory();
        foreach (var req in r.m_resources ?? new Piece.Requirement[0])
            if (req.m_resItem != null && inv.CountItems(req.m_resItem.m_itemData.m_shared.m_name, -1, true) < req.m_amount)
            { player.Message(MessageHud.MessageType.Center, "$msg_missingrequirement"); return; }
        var made = r.m_item.m_itemData.Clone();
        made.m_stack = Mathf.Max(1, r.m_amount);
        made.m_dropPrefab = r.m_item.gameObject;
        if (!inv.CanAddItem(made, -1)) { player.Message(MessageHud.MessageType.Center, "$inventory_full"); return; }
        foreach (var req in r.m_resources ?? new Piece.Requirement[0])
            if (req.m_resItem != null && req.m_amount > 0) inv.RemoveItem(req.m_resItem.m_itemData.m_shared.m_name, req.m_amount, -1, true);
        inv.AddItem(made);
        player.Message(MessageHud.MessageType.TopLeft, "$msg_crafted " + made.m_shared.m_name, made.m_stack, made.GetIcon());
    }

    void OnTakeAll()
    {
        var p = Player.m_localPlayer;
        if (p == null || m_currentContainer == null) return;
        var from = m_currentContainer.GetInventory(); var to = p.GetInventory();
        foreach (var item in new List<ItemDrop.ItemData>(from.GetAllItems()))
            if (to.CanAddItem(item, -1)) { from.RemoveItem(item); to.AddItem(item); }
    }
}

public class Trader : MonoBehaviour, Hoverable, Interactable
{
    public class TradeItem { public ItemDrop m_prefab; public int m_stack = 1; public int m_price = 100; public string m_requiredGlobalKey = ""; }
    public string m_name = "Trader";
    public List<TradeItem> m_items = new List<TradeItem>();
    public string GetHoverText() => m_name + "\n[E] Trade";
    public string GetHoverName() => m_name;
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || StoreGui.instance == null || user != Player.m_localPlayer) return false;
        StoreGui.instance.Show(this);
        return true;
    }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

public class StoreGui : MonoBehaviour
{
    public static StoreGui instance;
    public GameObject m_rootPanel;
    public RectTransform m_listRoot;
    public TMP_Text m_coinText;
    public Button m_buyButton;
    public ItemDrop m_coinPrefab;
    public float m_hideDistance = 5f;
    Trader m_trader;
    Trader.TradeItem m_selectedItem;
    readonly List<GameObject> m_itemList = new List<GameObject>();

    void Awake()
    {
        instance = this;
        m_rootPanel = GameUi.Panel(transform, "Store", GameUi.Wood("woodpanel_store"), 400f, 500f).gameObject;
        GameUi.Text(m_rootPanel.transform, "topic", "Store");
        m_listRoot = GameUi.Rect(m_rootPanel.transform, "ItemList", 380f, 400f);
        m_coinText = GameUi.Text(m_rootPanel.transform, "coins", "");
        m_buyButton = GameUi.Button(m_rootPanel.transform, "BuyButton", "Buy", BuySelectedItem);
        m_rootPanel.SetActive(false);
    }
    void OnDestroy() { if (instance == this) instance = null; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsVisible() => instance != null && instance.m_rootPanel != null && instance.m_rootPanel.activeSelf;

    public void Show(Trader trader)
    {
        m_trader = trader;
        if (m_coinPrefab == null && ObjectDB.instance != null) m_coinPrefab = ObjectDB.instance.GetItemPrefab("Coins")?.GetComponent<ItemDrop>();
        m_rootPanel.SetActive(true);
        FillList();
    }
    public void Hide() { m_trader = null; m_selectedItem = null; m_rootPanel.SetActive(false); }

    void FillList()
    {
        foreach (var go in m_itemList) if (go != null) Destroy(go);
        m_itemList.Clear();
        if (m_trader == null) return;
        foreach (var ti in m_trader.m_items)
        {
            if (ti.m_prefab == null) continue;
            var item = ti;
            string label = ti.m_prefab.m_itemData.m_shared.m_name + (ti.m_stack > 1 ? " x" + ti.m_stack : "") + " - " + ti.m_price;
            var b = GameUi.Button(m_listRoot, ti.m_prefab.name, (item == m_selectedItem ? "> " : "") + label, () => { m_selectedItem = item; FillList(); });
            m_itemList.Add(b.gameObject);
        }
        m_coinText.text = GetPlayerCoins().ToString();
    }
    void Update()
    {
        if (!IsVisible() || m_trader == null || !m_rootPanel.activeSelf) return;
        var p = Player.m_localPlayer;
        if (p == null || Vector3.Distance(p.transform.position, m_trader.transform.position) > m_hideDistance) Hide();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    int GetPlayerCoins()
    {
        var p = Player.m_localPlayer;
        return p != null && m_coinPrefab != null ? p.GetInventory().CountItems(m_coinPrefab.m_itemData.m_shared.m_name, -1, true) : 0;
    }

    /// <summary>Buys the selected item: the price must be covered (GetPlayerCoins); the bag's coins pay what they can.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void BuySelectedItem()
    {
        var p = Player.m_localPlayer;
        if (p == null || m_selectedItem == null || m_selectedItem.m_prefab == null || m_coinPrefab == null) return;
        if (GetPlayerCoins() < m_selectedItem.m_price) { p.Message(MessageHud.MessageType.Center, "$msg_notenoughcoins"); return; }
        var inv = p.GetInventory();
        var data = m_selectedItem.m_prefab.m_itemData.Clone();
        data.m_stack = m_selectedItem.m_stack;
        data.m_dropPrefab = m_selectedItem.m_prefab.gameObject;
        if (!inv.CanAddItem(data, -1)) { p.Message(MessageHud.MessageType.Center, "$msg_noroom"); return; }
        string coin = m_coinPrefab.m_itemData.m_shared.m_name;
        int pay = Mathf.Min(m_selectedItem.m_price, inv.CountItems(coin, -1, true));
        if (pay > 0) inv.RemoveItem(coin, pay, -1, true);
        inv.AddItem(data);
        p.Message(MessageHud.MessageType.Center, "$msg_bought " + data.m_shared.m_name, data.m_stack, data.GetIcon());
        FillList();
    }
}
