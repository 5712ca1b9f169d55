/*
 * Each economy feature is played through an in-process world: World.Do sends text commands such as
 * spawn, use, click, type, key and wait as the host player, and World.As sends raw packets as a
 * joined player such as Bob. Results are read from three places: the bag (Bag), the client's
 * mirrored state (Client.Balance, Vault, Listings, Mail and the rest), and the server's own
 * WorldData, which Data reaches by reflection so a test can also change it, for example by
 * backdating expiresAt or lastRestock. Every world test creates its World in a using block so it
 * is disposed at the end. The pure-rule tests (ItemCategories, TravelRules, VipRules, Bank) call
 * static helpers with no world.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace ValheimNPCs.Tests;

/// <summary>Economy jobs D1-D11 (JOBS.md) at the NPC of each function, and the rules they rest on.</summary>
public class EconomyTests
{
    /// An NPC of this function set up as the admin does it (QuestTests.Npc), x m east of the start.
    internal static void Npc(World w, string role, string name, int x = 0)
    {
        // The player is moved before the NPC is made, so a second NPC stands elsewhere; D8 depends
        // on this to have a carter at x 200.
        w.Do($"goto {x} 0");
        QuestTests.Npc(w, name, role);
    }
    /// <summary>
    /// Only items whose drop prefab name matches exactly are counted; items with no drop prefab
    /// never match, and an empty bag gives 0.
    /// </summary>
    static int Bag(string prefab) => Player.m_localPlayer.GetInventory().GetAllItems().Where(i => i.m_dropPrefab?.name == prefab).Sum(i => i.m_stack);

    [Fact]
    public void D1_BankDepositAndWithdrawPersonalAndGuild()
    {
        using var w = new World();
        w.Guild("Vikings", "VK");
        Npc(w, "Banker", "Banco");
        w.Do("spawn Coins 50");
        w.Do("use Banco");
        // Field 1 is the amount box. Trace: 50 spawned, deposit 20 leaves bag 30 and bank 20;
        // withdraw 5 leaves bag 35 and bank 15.
        w.Do("type 1 20"); w.Do("click Deposit");
        w.Do("type 1 5"); w.Do("click Withdraw");
        Assert.Equal(15, Client.Balance("Coins"));
        Assert.Equal(35, Bag("Coins"));
        w.Do("click Guild: Vikings");
        // The guild tab has its own balance (Balance with true): bag 35 minus 30 leaves 5, and the
        // guild holds 30.
        w.Do("type 1 30"); w.Do("click Deposit");
        Assert.Equal(30, Client.Balance("Coins", true));
        Assert.Equal(5, Bag("Coins"));
    }

    [Fact]
    public void Bank_RefusalsGuildRightAndFunds()
    {
        using var w = new World();
        w.Guild("Vikings", "VK");
        var bob = w.Join("Bob");
        void Bob(string op, string item, long n, bool guild) => World.As(bob, op, p => { p.Write(item); p.Write(n); p.Write(guild); });
        // Bob has no guild yet, so this call gives msg_no_guild. The wait keeps it ahead of the
        // invite.
        Bob("withdraw", "Coins", 5, true);
        w.Do("wait 0.3");
        Client.Send("g_invite", p => { p.Write("Bob"); p.Write(false); });
        w.Do("wait 0.3");
        World.As(bob, "g_answer", p => { p.Write(Client.MyGuild.id); p.Write(true); });
        // Bob now belongs to the guild. The deposit succeeds (msg_deposited), but a recruit's
        // withdraw is refused with msg_g_no_perm.
        Bob("deposit", "Coins", 40, true); Bob("withdraw", "Coins", 5, true);   // a recruit deposits, may not withdraw
        // A personal withdraw of 50 from an empty bank gives msg_no_bank_funds, and Wood is
        // refused by the bank with msg_bank_not_allowed.
        Bob("withdraw", "Coins", 50, false); Bob("deposit", "Wood", 5, false);
        w.Do("wait 0.5");
        var keys = new[] { "msg_no_guild", "msg_deposited", "msg_g_no_perm", "msg_no_bank_funds", "msg_bank_not_allowed" };
        // Only the listed keys are kept, so other messages don't break the check, but their order
        // must match the order of the calls.
        Assert.Equal(keys, StartTests.Received(bob).Select(m => m.key).Where(keys.Contains));
        // The guild keeps the full 40 because Bob's guild withdraw was refused.
        Assert.Equal(40, Client.Balance("Coins", true));
    }

    [Fact]
    public void D2_VaultPutTakeSortAndSlotsByVipAndGuild()
    {
        using var w = new World();
        w.Guild("Vikings", "VK");
        Npc(w, "Banker", "Banco");
        w.Do("spawn Wood 10"); w.Do("spawn Stone 7");
        w.Do("use Banco");
        // The buttons carry stack counts: "10" stores the Wood and "7" the Stone, so Wood takes
        // slot 0 and Stone slot 1.
        w.Do("click 10"); w.Do("click 7");
        Assert.Equal(new[] { "Wood", "Stone" }, Client.Vault.slots.OrderBy(s => s.slot).Select(s => s.prefab));
        Assert.Equal(0, Bag("Wood"));
        w.Do("click 10");
        Assert.Equal(10, Bag("Wood"));
        // After the Wood is taken back, only Stone is left, in slot 1; Sort moves it to slot 0.
        w.Do("click Sort");
        Assert.Equal(0, Client.Vault.slots.Single().slot);
        Assert.Equal(Plugin.VaultSlots.Value, Client.Vault.size);
        Client.Send("admin_vip", p => { p.Write(Client.MyId); p.Write(30); p.Write(2); });
        // The bank is closed and reopened so that the size raised by the VIP grant is sent again:
        // 16 slots more.
        w.Do("click X"); w.Do("use Banco");
        Assert.Equal(Plugin.VaultSlots.Value + 16, Client.Vault.size);
        w.Do("click Guild: Vikings"); w.Do("click 10");
        Assert.Equal(("Wood", Plugin.GuildVaultSlots.Value), (Client.GuildVault.slots.Single().prefab, Client.GuildVault.size));
        // Return confirms the split: half of the 10 Wood, 5, comes back to the bag.
        w.Do("click 10 shift"); w.Do("key Return");   // Shift splits the stack: half of it is taken
        Assert.Equal(5, Bag("Wood"));
        w.Do("click X"); w.Do("key O");
        Assert.Contains("Host stored 10x Wood", w.Do("click Bank"));   // the guild's log
    }

    /// <summary>
    /// The server's private data is reached through WarTests.ServerMember, so tests can read it and
    /// change it directly.
    /// </summary>
    static WorldData Data => (WorldData)WarTests.ServerMember("_data");
    /// Types into the field that now holds `now` (the chat's input, when shown, comes first).
    static void Retype(World w, string now, string text) =>
        w.Do("type " + System.Text.RegularExpressions.Regex.Match(w.Do("show"), @"\{(\d+): " + System.Text.RegularExpressions.Regex.Escape(now) + @"\}").Groups[1].Value + " " + text);
    static void Sell(World w, string item, int price)
    {
        w.Do("click Sell"); w.Do("click " + item); w.Do("type 1 " + price); w.Do("click List for sale");
    }

    /// <summary>The auction's categories (D3): by type, skill and food, a sub-category, none for all.</summary>
    [Fact]
    public void ItemCategories_MatchByTypeSkillAndFood()
    {
        using var w = new World();
        Assert.True(ItemCategories.Matches("AxeFlint", "weapons", ""));
        Assert.False(ItemCategories.Matches("AxeFlint", "armor", ""));
        Assert.True(ItemCategories.Matches("CookedMeat", "food", ""));
        // An empty category matches every item.
        Assert.True(ItemCategories.Matches("Wood", "", ""));
        Assert.True(ItemCategories.Matches("CapeLinen", "armor", ItemCategories.Subs["armor"].First(s => s.Contains("cape"))));
    }

    [Fact]
    public void D3_AuctionSellBrowseBuyCancelExpire()
    {
        using var w = new World();
        var bob = w.Join("Bob");
        Npc(w, "Auctioneer", "Leilao");
        for (int i = 0; i < 3; i++) w.Do("spawn AxeFlint");
        w.Do("spawn Wood 5");
        w.Do("use Leilao");
        Sell(w, "Flint axe", 200);
        w.Do("click Buy");
        // The axe listed at 200 appears under Weapons in the Axes sub-category.
        Assert.Contains("Axes 1", w.Do("click Weapons"));
        w.Do("type 1 wood");
        // With "wood" in the search field, the axe listing no longer shows.
        Assert.DoesNotContain("Seller: Host", w.Do("show"));
        var id = Client.Listings.Single().id;
        World.As(bob, "auc_buy", p => { p.Write(id); p.Write(200L); });
        w.Do("wait 0.5");
        // The host's bank started at 0. Bob's purchase at 200 pays 190 into it, so the sale
        // arrives with a cut taken.
        Assert.Equal(190, Client.Balance("Coins"));
        Assert.Contains(StartTests.Received(bob), m => m.op == "give_item");
        // Bob's listing bought at the window: the bag pays what the bank lacks.
        w.Do("spawn Coins 20");
        World.As(bob, "auc_sell", p => { p.Write(ItemUtil.Serialize(ItemUtil.Make("Stone", 3, 1))); p.Write("Stone"); p.Write("Stone"); p.Write(3); p.Write(1); p.Write(200L); p.Write(1); p.Write(0L); });
        // The search is cleared first so Bob's listing shows. "Buy #2" is the second Buy button.
        // Trace: the bank's 190 pays first and the bag pays the remaining 10, leaving Coins 10 in
        // the bag and a bank balance of 0.
        Retype(w, "wood", ""); w.Do("click All items"); w.Do("click Refresh"); w.Do("click Buy #2"); w.Do("click Confirm?");
        Assert.Equal((3, 10, 0L), (Bag("Stone"), Bag("Coins"), Client.Balance("Coins")));
        Sell(w, "Flint axe", 50);
        w.Do("click My listings"); w.Do("click Cancel");
        Assert.Empty(Client.Listings);
        // Of the three axes, one was sold and one was listed and then cancelled, so 2 are in the
        // bag.
        Assert.Equal(2, Bag("AxeFlint"));
        Sell(w, "Flint axe", 60);
        // An expiry time of 1 lies long in the past. The 31-second wait lets the expiry pass run,
        // and the item comes back by mail with the reason "expired".
        Data.listings.Single().expiresAt = 1;
        w.Do("wait 31");
        Assert.Empty(Data.listings);
        Assert.Equal("expired", Client.Mail.Single().reason);
    }

    [Fact]
    public void D4_MailTextCoinsAndItemBothWaysWithTheIconAndClaim()
    {
        using var w = new World();
        var bob = w.Join("Bob");
        Npc(w, "Postman", "Correio");
        w.Do("spawn Wood 5"); w.Do("spawn Coins 100");
        w.Do("use Correio");
        w.Do("click Send"); w.Do("click Choose who gets it"); w.Do("click Bob");
        w.Do("type 1 hi bob"); w.Do("type 2 30"); w.Do("click Wood"); w.Do("click Send #2");
        var got = Data.players.Single(p => p.name == "Bob").mail.Single();
        Assert.Equal(("hi bob", 30L, "Wood", 5), (got.text, got.currency, got.prefab, got.stack));
        // The 30 coins attached to the mail leave the bag: 100 becomes 70.
        Assert.Equal(70, Bag("Coins"));
        w.Do("click X");
        World.As(bob, "mail_send", p => { p.Write(ZNet.UidOf("Host")); p.Write("back"); p.Write(""); p.Write(""); p.Write(""); p.Write(0); p.Write(1); p.Write(12L); p.Write(12L); });
        // After Bob's mail arrives, the mail icon shows a count of 1.
        Assert.Contains("# ValheimNPCs_MailIcon\n  1\n  Mail", w.Do("wait 0.5"));
        w.Do("use Correio");
        Assert.Contains("From: Bob", w.Do("click Inbox"));
        w.Do("click Claim");
        // Claiming puts the mailed coins into the bank, not the bag, and the claimed mail leaves
        // the inbox.
        Assert.Equal(12, Client.Balance("Coins"));
        Assert.Empty(Client.Mail);
    }

    [Fact]
    public void D5_ShopFromItsFileBuySellPriceMovesRestockAndSale()
    {
        using var w = new World();
        Npc(w, "Merchant", "Loja");
        w.Do("spawn Coins 999"); w.Do("spawn TrophyBoar 2");
        Assert.Contains("DEAL -25%", w.Do("use Loja"));
        var file = Path.Combine(w.Dir, "loja", "Loja.txt");
        Assert.Contains("[Wood]", File.ReadAllText(file));
        ShopViewItem Wood() => Client.Shop.items.Single(i => i.prefab == "Wood");
        long before = Wood().buy;
        w.Do("type 1 100"); w.Do($"click Buy ({before})");   // paid from the bag: 100 × the shown price
        // Buying 100 Wood at the shown price costs 100 × before from the bag, and the price rises
        // afterwards.
        Assert.Equal((100, 100, 999 - 100 * before), (Bag("Wood"), Wood().stock, Bag("Coins")));
        Assert.True(Wood().buy > before);
        w.Do($"click Sell ({Client.Shop.items.Single(i => i.prefab == "TrophyBoar").sell})");
        Assert.Equal(0, Bag("TrophyBoar"));
        // The trophy sale is paid into the bank, not the bag.
        Assert.True(Client.Balance("Coins") > 0);
        // Moving lastRestock back by 3600 seconds makes a restock due; the wait lets it run, and
        // the stock becomes 120.
        Data.shops.Single(s => s.prefab == "Wood").lastRestock -= 3600;
        w.Do("wait 31");
        Assert.Equal(120, Data.shops.Single(s => s.prefab == "Wood").stock);
        File.WriteAllText(file, File.ReadAllText(file).Replace("Compra = 4\n", "Compra = 400\n"));
        w.Do("wait 4"); w.Do("click X"); w.Do("use Loja");
        // The file is read again after the 4-second wait. The bound of at least 300 allows for the
        // -25% deal: 400 less 25% is 300.
        Assert.True(Wood().buy >= 300);
    }

    [Fact]
    public void D6_OrderPostFillCancelExpire()
    {
        using var w = new World();
        var bob = w.Join("Bob");
        Npc(w, "Order board", "Quadro");
        w.Do("spawn Coins 100");
        w.Do("use Quadro");
        void Post(int reward)
        {
            w.Do("click Make an order");
            // "Choose..." only appears while no item is picked; otherwise the command returns text
            // starting with "no button".
            if (!w.Do("click Choose...").StartsWith("no button")) w.Do("click Wood");   // the item stays picked for the next order
            w.Do("type 1 20"); w.Do("type 2 " + reward); w.Do("click Post order");
        }
        Post(30);
        // The reward is held from the bag: 100 becomes 70.
        Assert.Equal((70, "Wood", 20), (Bag("Coins"), Client.Orders.Single().prefab, Client.Orders.Single().amount));
        World.As(bob, "ord_fill", p => { p.Write(Client.Orders.Single().id); p.Write("Wood"); p.Write(20); });
        w.Do("wait 0.5");
        // Filling the order pays the 30 reward into Bob's bank, and the 20 Wood reaches the host
        // by mail.
        Assert.Equal(30, Data.players.Single(p => p.name == "Bob").bank.Single().amount);
        Assert.Equal(("Wood", 20), (Client.Mail.Single().prefab, Client.Mail.Single().stack));
        w.Do("wait 11");   // the chat (and its input field 1) hides again
        Post(25);
        w.Do("click Cancel");
        // Posting takes 25 from the bag (70 to 45), and cancelling refunds those 25 to the bank.
        Assert.Equal(25, Client.Balance("Coins"));
        Post(10);
        Data.orders.Single().expiresAt = 1;
        w.Do("wait 31");
        Assert.Empty(Data.orders);
        // The expired order's 10, taken from the bag (45 to 35), does not come back to the bank.
        // The second mail next to the Wood mail is its return.
        Assert.Equal(25, Client.Balance("Coins"));
        Assert.Equal(2, Client.Mail.Count);
    }

    [Fact]
    public void D7_VanillaTraderTakesBankMoneyForWhatTheBagLacks()
    {
        using var w = new World();
        Npc(w, "Banker", "Banco");
        w.Do("spawn Coins 300"); w.Do("use Banco"); w.Do("type 1 250"); w.Do("click Deposit"); w.Do("click X");
        w.Do("spawn Haldor"); w.Do("use Haldor");
        w.Do("click capelinen");
        // The bag holds 50 after the 250 deposit, so the bank pays the other 70.
        Assert.Contains("70 Coins paid from the bank", w.Do("click Buy"));
        w.Do("wait 0.5");
        // Bag 0 and bank 250 − 70 = 180. Pending 0 means nothing is left owed to the trader.
        Assert.Equal((1, 0, 180L, 0L), (Bag("CapeLinen"), Bag("Coins"), Client.Balance("Coins"), TraderBank.Pending));
    }

    [Fact]
    public void D8_TravelToAnotherCarterPaysAndTeleports()
    {
        using var w = new World();
        Npc(w, "Carter", "Carro2", 200);
        Npc(w, "Carter", "Carro", 0);
        // Shift-use opens the NPC's settings, where Carro2 is saved as Carro's destination.
        w.Do("use Carro shift"); w.Do("click General"); w.Do("click Another carter"); w.Do("click Carro2"); w.Do("click Save"); w.Do("click X");
        w.Do("spawn Coins 300");
        Assert.Contains("Carro2", w.Do("use Carro"));
        Assert.Contains("On the way to Carro2", w.Do("click Travel"));
        w.Do("wait 2");
        Assert.Equal(200, Bag("Coins"));
        // The fare took 100 of the 300 coins, and the player now stands near Carro2 at x 200.
        Assert.InRange(Player.m_localPlayer.transform.position.x, 190f, 210f);
    }

    [Fact]
    public void TravelRules_ParseIsNeverNullAndRoundTrips()
    {
        // Null text and broken JSON both give an empty list, never null.
        Assert.Empty(TravelRules.Parse(null));
        Assert.Empty(TravelRules.Parse("{not json"));
        Assert.Equal("", TravelRules.Write(new System.Collections.Generic.List<TravelDest>()));
        var back = TravelRules.Parse(TravelRules.Write([new TravelDest { name = "Dock", x = 5, price = 40 }, new TravelDest { npc = "abc" }]));
        // After the round trip, IsNpc is true only for the destination that was given an npc.
        Assert.Equal(("Dock", 5f, 40L, false, true), (back[0].name, back[0].x, back[0].price, back[0].IsNpc, back[1].IsNpc));
    }

    [Fact]
    public void D9_VipBuyKitColourFontAndTag()
    {
        using var w = new World();
        Npc(w, "VIP", "Vipnpc");
        for (int i = 0; i < 7; i++) w.Do("spawn Coins 999");
        w.Do("use Vipnpc");
        Assert.Contains("You are VIP Ouro!", w.Do("click Buy #3"));
        // Seven spawns give 6993 coins; level 3 (Ouro) leaves 993, so it cost 6000.
        Assert.Equal((true, 3, 993), (Client.IsVip, Client.MyVipLevel, Bag("Coins")));
        w.Do("click Take kit");
        ItemDrop.ItemData Kit(string tool) => Player.m_localPlayer.GetInventory().GetAllItems().Single(i => i.m_dropPrefab?.name == tool);
        Assert.All(new[] { "Hammer", "Hoe", "Cultivator", "Scythe" }, tool => Assert.True(VipKit.Active(Kit(tool))));   // the default Ouro kit
        Assert.Contains("VIP kit: never breaks", ItemDrop.ItemData.GetTooltip(Kit("Hammer"), 1, false, 0f));
        w.Do("type 1 #FF0000"); w.Do("click Save");
        Assert.Contains("Name font saved.", w.Do("click Norse"));
        var me = Data.players.Single(p => p.name == "Host");
        Assert.Equal(("#FF0000", "Norse SDF"), (me.vipColor, me.vipFont));
        // Chat lines from this player carry the VIP tag.
        Assert.Contains("[VIP] Host: Hello all", w.Do("Hello all"));
    }

    [Fact]
    public void VipRules_LevelsPacksConversionKitAndPerks()
    {
        var levels = VipRules.ParseLevels("Bronze:8, ,Prata:x,Ouro:-3");
        // "Prata:x" and "Ouro:-3" both give 0 slots.
        Assert.Equal(("Bronze", 8, 0, 0), (levels[0].Name, levels[0].Slots, levels[1].Slots, levels[2].Slots));
        Assert.Equal("VIP", VipRules.ParseLevels("").Single().Name);
        var packs = VipRules.ParsePacks("7:70, 2:30:240, 9:10:100, 1:0:5, bad", 3);
        // The first pack, which gives no level, becomes level 1. Level 9 is lowered to 3, the
        // number of levels. The 0-day pack and "bad" are dropped.
        Assert.Equal(new[] { (1, 7, 70L), (2, 30, 240L), (3, 10, 100L) }, packs.Select(p => (p.Level, p.Days, p.Price)));
        // Day prices are 70/7 = 10, 240/30 = 8 and 100/10 = 10.
        Assert.Equal(1000, VipRules.ConvertLeft(packs, 1, 2, 1000));   // 10 a day to 8 a day: kept (never grows)
        Assert.Equal(800, VipRules.ConvertLeft(packs, 2, 3, 1000));   // 8 a day to 10 a day: shrinks
        levels[0].Kit = "Hammer, Hoe"; levels[1].Kit = "hammer,Axe";
        // Kit names are compared without case, so only Axe is in level 2's kit and missing from
        // level 1's.
        Assert.Equal(new[] { "Axe" }, VipRules.KitMissing(levels, 2, 1));
        // Half of 15 gives 7, with the fraction dropped.
        Assert.Equal((850L, 7), (VipRules.Off(999, 15), VipRules.Tax(15, new VipLevel { AucTax = 50 })));
        // A non-VIP gets 0 slots, and so does a level that doesn't exist (9).
        Assert.Equal((0, 8, 0), (VipRules.Slots(levels, false, 1), VipRules.Slots(levels, true, 1), VipRules.Slots(levels, true, 9)));
    }

    [Fact]
    public void Bank_AddGetIgnoreCaseNeverNegativeAndDropEmpty()
    {
        var bank = new System.Collections.Generic.List<BankEntry>();
        Bank.Add(bank, "Coins", 50);
        // Names are compared without case: 50 − 20 = 30.
        Bank.Add(bank, "coins", -20);
        Assert.Equal(30, Bank.Get(bank, "COINS"));
        Bank.Add(bank, "Coins", -99);
        // Going below zero removes the entry instead of keeping a negative amount.
        Assert.Empty(bank);
        Assert.Equal(0, Bank.Get(bank, "Coins"));
    }

    [Fact]
    public void Auction_FeeDurationLimitAndRefusals()
    {
        using var w = new World();
        var bob = w.Join("Bob");
        // The durations are read from the list, so only 3 and 7 days end up used.
        Plugin.ListingDays.Value = "3, 7,x,7,400"; Plugin.ListingFee.Value = 10; Plugin.MaxListings.Value = 2;
        void Sell(long price, int d, long fromBag) => World.As(bob, "auc_sell", p => { p.Write("item"); p.Write("Wood"); p.Write("Wood"); p.Write(1); p.Write(1); p.Write(price); p.Write(d); p.Write(fromBag); });
        // A price of 0 gives msg_auc_bad_price. With 0 from the bag and an empty bank, Bob cannot
        // pay the 10 fee (msg_auc_fee).
        Sell(0, 3, 0); Sell(5, 3, 0);
        // The 5-day listing is made with 3 days, the 7-day one with 7, and a third listing hits
        // the limit of 2 (msg_auc_max).
        Sell(5, 5, 10); Sell(5, 7, 10); Sell(5, 3, 10);
        w.Do("wait 0.5");
        var msgs = StartTests.Received(bob).Where(m => m.op == "msg").Select(m => m.key).ToList();
        Assert.Equal(new[] { "msg_auc_bad_price", "msg_auc_fee", "msg_auc_listed", "msg_auc_listed", "msg_auc_max" }, msgs);
        var now = System.DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // The added 60 seconds absorb the time between listing and now before dividing by the
        // 86400 seconds of a day.
        Assert.Equal(new[] { 3L, 7L }, Data.listings.Select(l => (l.expiresAt - now + 60) / 86400));
    }

    [Fact]
    public void D10_TransmogApplyHideRevertWithMarkAndTooltip()
    {
        using var w = new World();
        Npc(w, "Transmog", "Roupa");
        w.Do("spawn Coins 500"); w.Do("spawn CapeLinen"); w.Do("spawn CapeLox"); w.Do("equip CapeLinen");
        var cape = Player.m_localPlayer.GetInventory().GetAllItems().Single(i => i.m_dropPrefab?.name == "CapeLinen");
        // The wardrobe learns the looks in the bag every 3 s of game time (tm_seen); game time starts again with
        // each test's world, the scan's next time (a static) does not.
        typeof(Looks).GetField("_nextScan", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, 0f);
        w.Do("wait 1");
        w.Do("use Roupa");
        Assert.Contains("Preview (not paid yet)", w.Do("click Lox cape"));
        Assert.Contains("Look changed!", w.Do("click Apply look"));
        // Applying the look cost 100 (500 to 400), and the equipped cape's ZDO shoulder item now
        // holds the Lox hash.
        Assert.Equal(("CapeLox", 400), (Looks.LookOf(cape), Bag("Coins")));
        Assert.Equal(Looks.HashOf("CapeLox"), Player.m_localPlayer.GetComponent<ZNetView>().GetZDO().GetInt(ZDOVars.s_shoulderItem));
        Assert.Contains("Lox cape", ItemDrop.ItemData.GetTooltip(cape, 1, false, 0f));
        w.Do("click X"); w.Do("key Tab");
        // Tab opens the inventory, where exactly one slot, the changed cape, shows the transmog
        // mark.
        Assert.True(InventoryGui.instance.m_playerGrid.GetComponentsInChildren<InventoryElement>().Count(e => e.transform.Find("VNPC_Transmog")?.gameObject.activeSelf == true) == 1);
        w.Do("key Tab"); w.Do("use Roupa");
        w.Do("click Hidden"); w.Do("click Hide this piece");
        Assert.Equal("@none", Looks.LookOf(cape));
        w.Do("click Original"); w.Do("click Back to the original");
        Assert.Null(Looks.LookOf(cape));
        // Hiding and reverting cost nothing: the bag still holds 400.
        Assert.Equal(400, Bag("Coins"));
    }

    [Fact]
    public void D11_RankingsFromTheNpcAndTheInventoryButton()
    {
        using var w = new World();
        var bob = w.Join("Bob");
        // Bob has 80 in the bank and the host has 50, so Bob ranks first and the host second.
        World.As(bob, "deposit", p => { p.Write("Coins"); p.Write(80L); p.Write(false); });
        Npc(w, "Banker", "Banco");
        w.Do("spawn Coins 50"); w.Do("use Banco"); w.Do("click Deposit all"); w.Do("click X");
        Npc(w, "Ranking", "Placar", 20);
        Assert.Contains("Ranking", w.Do("use Placar"));
        w.Do("click X");
        w.Do("key Tab");
        Assert.Contains("# ValheimNPCs_Rank", w.Do("click Rank"));
        var screen = w.Do("click Richest");
        Assert.True(screen.IndexOf("Bob") < screen.IndexOf("Host"), screen);
        Assert.Contains("You: 2º (50 Coins)", screen);
    }
}
