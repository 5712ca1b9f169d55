/*
 * Tests the quest system in two ways. Most tests play it through a World: they create a
 * quest-giving NPC with Npc, write its quest file with Quests and wait for the server's background
 * reload, take a quest with Accept, then act in the world and read Client state, balances and
 * files. The last tests call QuestFiles.Parse and Write and QuestRules directly with handmade
 * QuestDef and QuestState values. They pin down parsing, round-tripping, the order of refusals,
 * cooldown arithmetic, ordered objectives and the daily pool. One test subscribes to the public
 * API events and always unsubscribes in a finally block.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace ValheimNPCs.Tests;

/// <summary>Jobs C1-C7 (JOBS.md): quest files, the dialog at a quest NPC, objectives, journal, editor, guild
/// quests and events, the public API; then the rules they rest on (QuestFiles, QuestRules).</summary>
public class QuestTests
{
    /// <summary>An NPC placed beside the player, named and given its function (quest giver) in its config window (AltPlace+E).</summary>
    internal static void Npc(World w, string name, string function = "Quests")
    {
        // The regex reads the number the window shows before the Name field, so typing goes into
        // the name box even when the chat field is listed first.
        w.Do("spawn ValheimNPC"); w.Do("use NPC shift"); w.Do("click General");   // it reopens on the page it was left at
        var field = System.Text.RegularExpressions.Regex.Match(w.Do("show"), @"Name  \{(\d+): ").Groups[1].Value;   // the chat's field may come first
        foreach (var l in new[] { $"type {field} {name}", "click " + function, "click Save", "key Escape" }) w.Do(l);
    }

    /// <summary>Writes missoes/NPC.txt and waits for the server to reload it.</summary>
    internal static void Quests(World w, string npc, string text)
    {
        // The file name is the NPC's name. Its quests are tied to that NPC unless a quest sets
        // another NPC itself.
        File.WriteAllText(Path.Combine(w.Dir, "missoes", npc + ".txt"), text);
        // The server looks at the files every 3 s on a background task.
        for (int i = 0; i < 40 && !Client.Quests.Any(q => q.npc == npc); i++) { w.Do("wait 0.5"); System.Threading.Thread.Sleep(20); }
    }

    internal static void Accept(World w, string npc, string quest)
    {
        // Takes a quest through the dialog (open the NPC, pick the quest, accept) and then checks
        // that it became active.
        w.Do("use " + npc); w.Do("click " + quest); w.Do("click I accept"); w.Do("wait 0.3");
        Assert.True(Client.IsActive(Client.Quest(quest)));
    }

    [Fact]
    public void C1_ExamplesWrittenEditsAndAdminReloadReadTheFiles()
    {
        using var w = new World();
        // A new world writes example files, including one for quests with no NPC, and the client
        // already knows their quests.
        Assert.Contains("[cacar_javalis]", File.ReadAllText(Path.Combine(w.Dir, "missoes", "_sem_npc.txt")));
        Assert.NotNull(Client.Quest("cacar_javalis"));
        Quests(w, "Ferreiro", "[nova]\nNome = Nova\nMatar = Wolf 2\n");
        Assert.Equal("Ferreiro", Client.Quest("nova")?.npc);
        Assert.Equal("Nova", Client.Quest("nova").title);
        // This edit is made without waiting, so the old title stays until the admin reload button
        // in the quest editor reads the files again.
        File.WriteAllText(Path.Combine(w.Dir, "missoes", "Ferreiro.txt"), "[nova]\nNome = Renomeada\n");
        foreach (var l in new[] { "key F8", "click Quests", "click + New quest" }) w.Do(l);
        Assert.Contains("Quests reloaded", w.Do("click Reload quest files"));
        Assert.Equal("Renomeada", Client.Quest("nova").title);
        foreach (var l in new[] { "key Escape", "key F8", "click Players" }) w.Do(l);   // F8 opens on the last page: leave it on the first
    }

    [Fact]
    public void C3_CraftBuildPlantCookHarvestFishTameAdvanceTheirObjectives()
    {
        using var w = new World();
        Npc(w, "Ferreiro");
        Quests(w, "Ferreiro", "[oficios]\nFabricar = KnifeFlint 1\nConstruir = wood_pole 1\nPlantar = sapling_carrot 1\nCozinhar = CookedMeat 1\n" +
            "Colher = Raspberry 1\nPescar = Fish1 1\nDomar = Boar 1\n");
        Accept(w, "Ferreiro", "oficios");
        foreach (var l in new[] { "spawn Wood 3", "spawn Stone 1", "craft KnifeFlint", "spawn Hammer", "equip Hammer", "spawn CarrotSeeds", "place wood_pole",
                     "place sapling_carrot", "spawn RawMeat", "spawn piece_cookingstation", "cook RawMeat", "spawn RaspberryBush", "pick Raspberry",
                     "fish Fish1", "spawn Boar", "tame Boar", "wait 0.5" })
            w.Do(l);
        // Each kind of action advances only its own objective, and all seven reach 1 of 1.
        Assert.Equal(new[] { 1, 1, 1, 1, 1, 1, 1 }, Client.State("oficios").progress);
    }

    [Fact]
    public void C2_AcceptAbandonTurnInRewardsToBagOrMailAndChoices()
    {
        using var w = new World();
        Npc(w, "Ferreiro");
        // Recompensa takes prefab, amount and quality, so the axe comes as 1 item at quality 2. An
        // Escolha line with an arrow to an "@" text replies with that text, and one pointing at a
        // quest id accepts that hidden quest.
        Quests(w, "Ferreiro", "[entrega]\nColetar = Wood 2\nMoeda = 30\nRecompensa = AxeFlint 1 2\nTreino = Cooking 3\nRepetir = sim\n\n" +
            "[conversa]\nEscolha = Conta mais -> @Lobos no norte\nEscolha = Eu vou -> escondida\n\n[escondida]\nOculta = sim\nMatar = Wolf 1\n");
        Accept(w, "Ferreiro", "entrega");
        foreach (var l in new[] { "use Ferreiro", "click entrega", "click Abandon", "wait 0.3" }) w.Do(l);
        // Abandoning removes the quest state entirely rather than marking it.
        Assert.Null(Client.State("entrega"));
        Accept(w, "Ferreiro", "entrega");
        foreach (var l in new[] { "spawn Wood 2", "use Ferreiro", "click entrega", "click Turn in", "wait 0.5" }) w.Do(l);
        Assert.Equal(1, Client.State("entrega").timesDone);
        // The first turn-in pays 30 coins, sets Cooking to level 3 and gives the axe in the bag.
        Assert.Equal(30, Client.Balance(Client.Currency));
        Assert.Equal(3f, Player.m_localPlayer.GetSkills().GetSkillLevel(Skills.SkillType.Cooking));
        Assert.Contains(Player.m_localPlayer.GetInventory().GetAllItems(), i => i.m_dropPrefab.name == "AxeFlint" && i.m_quality == 2);
        // With the bag full the item goes by mail.
        Accept(w, "Ferreiro", "entrega");
        // Keeps spawning stone until the reply says the inventory is full, so the reward cannot
        // fit in the bag.
        while (!w.Do("spawn Stone 50").Contains("full")) { }
        foreach (var l in new[] { "use Ferreiro", "click entrega", "click Turn in", "wait 0.5" }) w.Do(l);
        Assert.Equal(2, Client.State("entrega").timesDone);
        // With no room, the reward goes to mail with the same prefab and quality, and timesDone
        // still counts up to 2.
        Assert.Contains(Client.Mail, m => m.prefab == "AxeFlint" && m.quality == 2);
        // Choices: a reply, then one that accepts a hidden quest.
        foreach (var l in new[] { "key Escape", "use Ferreiro", "click conversa" }) w.Do(l);
        Assert.Contains("Lobos no norte", w.Do("click Conta mais"));
        w.Do("click Eu vou"); w.Do("wait 0.3");
        Assert.True(Client.IsActive(Client.Quest("escondida")));
    }

    [Fact]
    public void C3_KillDeliverExploreTalkSkillOneAtATime()
    {
        using var w = new World();
        Npc(w, "Ferreiro");
        // Ordem = sim makes the objectives unlock one at a time in file order: kill, deliver,
        // explore, talk, skill.
        Quests(w, "Ferreiro", "[passos]\nOrdem = sim\nMatar = Boar 1\nLevar = Wood 3 Ferreiro\nExplorar = 100 100 10\nFalar = Ferreiro\nHabilidade = Swords 5\n");
        Accept(w, "Ferreiro", "passos");
        var progress = () => string.Join(",", Client.State("passos").progress);
        w.Do("spawn Wood 3");
        // Holding the wood is not enough, because the deliver button only appears after the kill
        // step is done.
        Assert.DoesNotContain("Deliver items", w.Do("use Ferreiro") + w.Do("click passos"));   // the kill comes first
        foreach (var l in new[] { "key Escape", "spawn Boar", "hit Boar 100", "use Ferreiro", "click passos", "click Deliver items", "key Escape" }) w.Do(l);
        // Delivering moved the second objective to 3, but the talk step is still 0 since exploring
        // has not happened yet.
        Assert.Equal("1,3,0,0,0", progress());   // talking waits for the explore step
        foreach (var l in new[] { "goto 100 100", "wait 1.5", "goto 0 0", "use Ferreiro", "key Escape" }) w.Do(l);
        // Standing inside the 10 m radius around (100, 100) for a moment completes exploring, and
        // the next talk to the NPC completes talking.
        Assert.Equal("1,3,1,1,0", progress());
        Assert.False(Client.IsComplete(Client.Quest("passos")));
        w.Do("/raiseskill Swords 5");
        // The skill objective reads the current skill level, so raising Swords to 5 completes the
        // quest with no further action.
        Assert.True(Client.IsComplete(Client.Quest("passos")));
    }

    [Fact]
    public void C7_ModConditionAndTheApisEventsAndQueries()
    {
        using var w = new World(mods: true);
        Npc(w, "Ferreiro");
        Quests(w, "Ferreiro", "[inverno]\nCondicao = estacao Inverno\nColetar = Wood 1\nMoeda = 7\n");
        w.Do("use Ferreiro");
        // A quest whose condition is not met can be seen and opened, but accepting it is refused
        // with the requirements message.
        Assert.Contains("You don't meet this quest's requirements.", w.Do("click inverno"));
        w.Do("/skiptime 36000");   // day 30: winter for the seasons mod
        Accept(w, "Ferreiro", "inverno");
        string done = null;
        System.Action<string> seen = id => done = id;
        ValheimNPCsAPI.QuestCompleted += seen;
        foreach (var l in new[] { "spawn Wood 1", "use Ferreiro", "click inverno", "click Turn in", "wait 0.5" }) w.Do(l);
        // The handler is removed right after the turn-in, so later tests are not affected by it.
        ValheimNPCsAPI.QuestCompleted -= seen;
        Assert.Equal("inverno", done);
        Assert.True(ValheimNPCsAPI.HasCompleted("inverno"));
        Assert.Equal(7, ValheimNPCsAPI.Balance());
        // Without a guild, GuildName returns an empty string rather than null.
        Assert.Equal("", ValheimNPCsAPI.GuildName());
    }

    [Fact]
    public void C4_JournalTrackerToastAndMapMarkers()
    {
        using var w = new World();
        Plugin.QuestToasts.Value = true;
        Npc(w, "Ferreiro");
        Quests(w, "Ferreiro", "[mapa]\nNome = Mapa\nExplorar = 100 100 10 Pedra\nColetar = Wood 1\n");
        // An NPC with a quest to take shows a "!" under its name tag.
        Assert.Contains("# NpcTag\n  Ferreiro\n  !", w.Do("wait 1.5") + w.Do("show"));   // a quest to take
        Accept(w, "Ferreiro", "mapa");
        Assert.Contains("Quests  (J)\n  Mapa\n     Go to Pedra", w.Do("show"));
        Assert.Contains("Go to Pedra", w.Do("key J"));
        // Taking the quest out of the on-screen tracker stores its id in TrackerHidden, and
        // putting it back clears the setting.
        w.Do("click On screen list: yes");   // out of the tracker (MissoesForaDaLista), then back
        Assert.Equal("mapa", Plugin.TrackerHidden.Value);
        Assert.DoesNotContain("Quests  (J)", w.Do("show"));
        w.Do("click On screen list: no");
        Assert.Equal("", Plugin.TrackerHidden.Value);
        w.Do("key Escape");
        // QuestToasts was turned on at the start, so finishing an objective shows a toast with a
        // check mark.
        Assert.Contains("✔ Bring Wood", w.Do("spawn Wood 1") + w.Do("wait 1.5"));   // the toast
        w.Do("key M");
        var map = w.Do("show");
        Assert.Contains("Pedra (Mapa)", map);
        // The map shows the explore objective's label with the quest title in brackets, and lists
        // the quest NPC in the minimap section.
        Assert.Contains("  Ferreiro", map.Substring(map.IndexOf("# Minimap")));
    }

    [Fact]
    public void C5_EditorCreatesEditsAndDeletesAQuest()
    {
        using var w = new World();
        var file = Path.Combine(w.Dir, "missoes", "_sem_npc.txt");
        // A quest made in the editor without an NPC is written to the no-NPC file. Field 1 is the
        // name, and field 4 is the kill amount after Wolf is chosen.
        foreach (var l in new[] { "key F8", "click Quests", "click + New quest", "type 1 Lobos", "click Choose...", "click Wolf", "type 4 2", "click Save", "wait 0.3" }) w.Do(l);
        var q = Client.Quests.Single(x => x.title == "Lobos");
        Assert.Equal(("kill", "Wolf", 2), (q.objectives[0].type, q.objectives[0].target, q.objectives[0].amount));
        Assert.Contains("Nome = Lobos\nMatar = Wolf 2", File.ReadAllText(file));
        foreach (var l in new[] { "type 1 Lobos do norte", "click Save", "wait 0.3" }) w.Do(l);
        Assert.Equal("Lobos do norte", Client.Quest(q.id).title);
        foreach (var l in new[] { "click Delete quest", "click Click again", "wait 0.3" }) w.Do(l);
        Assert.Null(Client.Quest(q.id));
        // Deleting needs a second click and also takes the quest out of the file.
        Assert.DoesNotContain("Nome = Lobos do norte", File.ReadAllText(file));
        foreach (var l in new[] { "key Escape", "key F8", "click Players" }) w.Do(l);
    }

    [Fact]
    public void C6_GuildQuestAndGuildEvent()
    {
        using var w = new World();
        w.Guild("Vikings", "VK");
        Npc(w, "Ferreiro");
        Quests(w, "Ferreiro", "[gq]\nNome = Javalis\nTipo = Guilda\nMatar = Boar 1\nColetar = Wood 2\nMoeda = 50\n\n" +
            "[ev]\nNome = Festa\nTipo = Evento\nMatar = Boar 1\nColetar = Wood 2\nMoeda = 40\n");
        foreach (var l in new[] { "use Ferreiro", "click Javalis", "click accept", "spawn Boar", "hit Boar 100", "spawn Wood 2", "key O", "click Quests",
                     "click Deliver 2", "key Escape", "use Ferreiro", "click Javalis", "click Turn in", "wait 0.5", "key Escape" }) w.Do(l);
        // A guild quest's coins go to the guild balance, which is read with the second argument
        // set to true.
        Assert.Equal(50, Client.Balance(Client.Currency, true));
        w.Do("key F8"); w.Do("click Guild events");
        // The event quest button shows the last pick (kept while the game runs) or "Pick an event quest".
        w.Do("click " + System.Text.RegularExpressions.Regex.Match(w.Do("show"), @"Event quest:  \[([^\]]+)\]").Groups[1].Value);
        foreach (var l in new[] { "click Festa", "click Start now", "wait 0.5", "key Escape",
                     "spawn Boar", "hit Boar 100", "spawn Wood 2", "key O", "click Quests", "click Deliver 2", "wait 1", "click Members", "key Escape" }) w.Do(l);
        // The event quest adds its 40 to the guild's 50.
        Assert.Equal(90, Client.Balance(Client.Currency, true));
        foreach (var l in new[] { "key F8", "click Guild events", "click End event now" }) w.Do(l);
        // Ending the event reports which guilds completed it, and the reply text is only checked
        // after confirming.
        Assert.Contains("1 guild(s) completed it: Vikings", w.Do("click Confirm") + w.Do("wait 0.5"));
        w.Do("click Schedule");
        Assert.Single(Client.Event.schedules);
        w.Do("click Remove"); w.Do("wait 0.5");
        // One schedule exists after Schedule is clicked, and Remove takes it away again.
        Assert.Empty(Client.Event.schedules);
        foreach (var l in new[] { "click Festa", "click Nothing", "click Players" }) w.Do(l);   // leave the panel as found
    }

    /// <summary>A guild member's kill counts for the others within DistanciaProgressoDividido (50 m), not beyond.</summary>
    [Fact]
    public void KillsAreSharedWithGuildMembersNearby()
    {
        using var w = new World();
        w.Guild("Vikings", "VK");
        var bob = w.Join("Bob");
        Client.Send("g_invite", p => { p.Write("Bob"); p.Write(false); });
        w.Do("wait 0.5");
        // Sends an operation as Bob and then waits half a second so the server can handle it.
        void Bob(string op, System.Action<ZPackage> args) { World.As(bob, op, args); w.Do("wait 0.5"); }
        Bob("g_answer", p => { p.Write(Client.MyGuild.id); p.Write(true); });
        Client.Send("accept", p => p.Write("cacar_javalis"));
        w.Do("wait 3.5");   // the host's position reaches the server
        var at = Player.m_localPlayer.transform.position;
        // Bob kills a boar 30 m away and then one 80 m away. The first counts for the host's
        // quest, and the second leaves progress at 1 since it is beyond 50 m.
        foreach (var (dx, progress) in new[] { (30f, 1), (80f, 1) })
        {
            Bob("g_pos", p => { p.Write(at.x + dx); p.Write(at.y); p.Write(at.z); p.Write(0f); });
            Bob("kill", p => { p.Write("Boar"); p.Write(10f); });
            Assert.Equal(progress, Client.State("cacar_javalis").progress[0]);
        }
    }

    [Fact]
    public void QuestFiles_EveryKeyParsesAndWhatIsWrittenReadsBackTheSame()
    {
        var warnings = new List<string>();
        var text = "# comentário\n[q1]\nNome = Lobos\nTipo = Diária\nTexto = Um\nTexto = Dois\nConcluir = Valeu\nMatar = Wolf,Wolf_cub 5\nObjetivo = Mate lobos\n" +
            "Coletar = WolfPelt 3\nLevar = WolfPelt 2 Velho Taverneiro\nFalar = Taverneiro\nExplorar = 120 -340,5 30 Ruínas antigas\nHabilidade = Swords 20\n" +
            "Fabricar = KnifeFlint\nConstruir = wood_pole 2\nCozinhar = CookedMeat x\nPlantar = sapling_carrot 1\nColher = Raspberry 4\nPescar = Fish1 1\nDomar = Wolf 1\n" +
            "Ordem = sim\nTirar = não\nRecompensa = SwordIron 1 3\nRecompensa = Coins\nMoeda = 100\nXP = 500\nTreino = Swords 2\nRepetir = 2d\nRequer = outra\n" +
            "Chefe = Ancião\nEntregar = Taverneiro\nNPC = Ferreiro\nSorteio = sim\nOculta = sim\nEscolha = Claro! -> outra\nEscolha = Hmm\nCondicao = dado  clan   red\n" +
            "Raca = Elfo\nbobagem = 1\nsem igual\n";
        var q = QuestFiles.Parse(text, "Pixie", "Pixie.txt", warnings.Add).Single();
        // Only those last two lines cause warnings. A bad amount falls back to 1 without a
        // warning.
        Assert.Equal(2, warnings.Count);   // the unknown key and the line without '='
        // Tipo = Diária becomes "diaria", Repetir = 2d makes the quest repeatable with a 48 h
        // cooldown, and repeated Texto lines are joined with a newline.
        Assert.Equal(("q1", "Lobos", "diaria", true, 48f, "Um\nDois", "Valeu"), (q.id, q.title, q.kind, q.repeatable, q.cooldownHours, q.description, q.completeText));
        Assert.Equal("kill Wolf,Wolf_cub 5 Mate lobos|collect WolfPelt 3 |deliver WolfPelt 2 |talk Taverneiro 1 |explore Ruínas antigas 1 |skill Swords 20 |" +
            "craft KnifeFlint 1 |build wood_pole 2 |cook CookedMeat 1 |plant sapling_carrot 1 |harvest Raspberry 4 |fish Fish1 1 |tame Wolf 1 ",
            string.Join("|", q.objectives.Select(o => $"{o.type} {o.target} {o.amount} {o.label}")));
        // "-340,5" is read as -340.5. For the deliver step the words after the amount are the
        // NPC's name, and for explore they are the label.
        Assert.Equal(("Velho Taverneiro", 120f, -340.5f, 30f), (q.objectives[2].npc, q.objectives[4].x, q.objectives[4].z, q.objectives[4].radius));
        Assert.Equal((true, 2, 100, 500, "Swords", 2), (q.ordered, q.takeItems, q.rewardCurrency, q.rewardXp, q.rewardSkill, q.rewardSkillLevels));
        Assert.Equal("SwordIron 1 3,Coins 1 1", string.Join(",", q.rewardItems.Select(r => $"{r.prefab} {r.amount} {r.quality}")));
        // Chefe is stored as the boss's global key, and Entregar sets the NPC the quest is turned
        // in to.
        Assert.Equal(("outra", "defeated_gdking", "Taverneiro", "Ferreiro", true, true), (q.requiredQuest, q.requiredGlobalKey, q.turnInNpc, q.npc, q.pool, q.hidden));
        // A choice with no arrow gets the action "fim".
        Assert.Equal("Claro!>outra,Hmm>fim", string.Join(",", q.choices.Select(c => c.text + ">" + c.action)));
        // Runs of spaces in a condition's value collapse to one, and Raca becomes a "raca"
        // condition.
        Assert.Equal("dado=clan red,raca=Elfo", string.Join(",", q.conditions.Select(c => c.key + "=" + c.value)));
        var again = QuestFiles.Parse(QuestFiles.Write(new[] { q }, "Pixie"), "Pixie", "Pixie.txt", warnings.Add).Single();
        // Writing and parsing again gives the same quest field for field, checked by comparing
        // JSON, and adds no warnings.
        Assert.Equal(Json.Serialize(q, false), Json.Serialize(again, false));
        Assert.Equal(2, warnings.Count);
        q.cooldownHours = 20f;   // a pooled daily's own default
        // The written file keeps a 20 h cooldown, so parsing it back does not restore the 48 h
        // from 2d.
        Assert.Equal(20f, QuestFiles.Parse(QuestFiles.Write(new[] { q }, "Pixie"), "Pixie", "Pixie.txt", warnings.Add).Single().cooldownHours);
    }

    [Fact]
    public void QuestRules_CanAcceptRefusesInOrderWithCooldown()
    {
        using var w = new World();   // the world's global keys
        long now = 1_000_000;
        // A cooldown of 1.5 hours is 5400 seconds.
        var def = new QuestDef { id = "a", requiredQuest = "b", requiredGlobalKey = "defeated_eikthyr", cooldownHours = 1.5f };
        var b = new QuestState { id = "b", status = QuestRules.Active };
        var states = new List<QuestState> { b };
        // CanAccept returns a translation key naming the first reason to refuse, or null when the
        // quest can be taken.
        string Why(int max = 5) => QuestRules.CanAccept(def, states, now, max);
        Assert.Equal("msg_quest_unknown", QuestRules.CanAccept(null, states, now, 5));
        // A required quest that is active but has never been turned in keeps the quest locked.
        Assert.Equal("msg_quest_locked", Why());   // b taken but never turned in
        b.timesDone = 1;
        Assert.Equal("msg_quest_locked", Why());   // the boss's global key
        ZoneSystem.instance.SetGlobalKey("defeated_eikthyr");
        Assert.Null(Why());
        // Max 1 is refused because b is already active and fills the only slot.
        Assert.Equal("msg_quest_max", Why(1));
        var a = new QuestState { id = "A", status = QuestRules.Active };
        states.Add(a);
        // The state id "A" still matches quest "a". An active copy is reported before the max
        // check, even with max 0.
        Assert.Equal("msg_quest_active", Why(0));
        a.status = QuestRules.Done; a.timesDone = 1; a.completedAt = now - 3600;
        // A done quest that is not repeatable is refused for good.
        Assert.Equal("msg_quest_done", Why());
        def.repeatable = true;
        // Done 3600 s ago is less than 5400, so it is still cooling down. At exactly 5400 s it can
        // be accepted again.
        Assert.Equal("msg_quest_cooldown", Why());
        a.completedAt = now - 5400;
        Assert.Null(Why());
    }

    [Fact]
    public void QuestRules_OrderedObjectivesAndThePoolOfTheDay()
    {
        var def = new QuestDef { ordered = true, objectives = { new QuestObjective { type = "kill", amount = 2 }, new QuestObjective { type = "collect" }, new QuestObjective { type = "talk" } } };
        var st = new QuestState { progress = { 1, 0, 0 } };
        // With ordered objectives, objective 1 stays locked while objective 0 is at 1 of 2.
        Assert.False(QuestRules.Unlocked(def, st, 1));
        st.progress[0] = 2;
        Assert.True(QuestRules.Unlocked(def, st, 1));
        // For objective 2, the predicate decides whether the collect step counts as done. It is
        // only true for index 0 here, so the talk step stays locked.
        Assert.False(QuestRules.Unlocked(def, st, 2, k => k == 0));   // the collect step is judged by the caller
        Assert.True(QuestRules.Unlocked(def, st, 2, k => true));
        def.ordered = false;
        // Without ordering, every objective is unlocked whatever the progress.
        Assert.True(QuestRules.Unlocked(def, new QuestState(), 2, k => false));

        var pool = Enumerable.Range(0, 6).Select(i => new QuestDef { id = "p" + i, npc = "Pixie", pool = true }).ToList();
        pool.Add(new QuestDef { id = "hidden", npc = "Pixie", pool = true, hidden = true });
        // day is a whole multiple of 86400, so day + 10 and day + 86399 fall in the same day.
        long day = 86400L * 20000;
        var today = pool.Where(d => QuestRules.InPoolToday(d, pool, day + 10, 2)).Select(d => d.id).ToList();
        // With a limit of 2, exactly two of the pool's quests are offered, and the hidden one is
        // never among them.
        Assert.Equal(2, today.Count);
        Assert.DoesNotContain("hidden", today);
        var reversed = Enumerable.Reverse(pool).ToList();   // the same subset whatever the order, all day long
        // Reversing the list and asking near the end of the day returns the same two quests in the
        // same order.
        Assert.Equal(today, pool.Where(d => QuestRules.InPoolToday(d, reversed, day + 86399, 2)).Select(d => d.id).ToList());
        // When the limit is at least the pool's size, every quest is in, the hidden one included.
        Assert.Equal(7, pool.Count(d => QuestRules.InPoolToday(d, pool, day, 7)));
        Assert.True(QuestRules.InPoolToday(new QuestDef { npc = "Pixie" }, pool, day, 2));   // not a pool quest
    }

    /// <summary>The API's events as another mod hears them: buying and selling at a shop, a hunt's creature killed,
    /// another player's order filled at the board.</summary>
    [Fact]
    public void C7_ApiEventsOfShopHuntAndOrder()
    {
        using var w = new World();
        var seen = new List<string>();
        System.Action<string, int> bought = (p, n) => seen.Add($"bought {p} {n}"), sold = (p, n) => seen.Add($"sold {p} {n}");
        System.Action<string, string> hunted = (p, k) => seen.Add($"hunt {p} {k}");
        System.Action<string, int> filled = (p, n) => seen.Add($"order {p} {n}");
        // Handlers are added before any action and removed in finally, so a failed test does not
        // leave them on the static events.
        ValheimNPCsAPI.ItemBought += bought; ValheimNPCsAPI.ItemSold += sold; ValheimNPCsAPI.HuntKilled += hunted; ValheimNPCsAPI.OrderFilled += filled;
        try
        {
            Npc(w, "Loja", "Merchant");
            // "type 1 2" puts 2 in the shop's quantity field, and the buy and sell buttons show
            // the prices read from Client.Shop.
            foreach (var l in new[] { "spawn Coins 999", "spawn TrophyBoar 1", "use Loja", "type 1 2" }) w.Do(l);
            w.Do($"click Buy ({Client.Shop.items.Single(i => i.prefab == "Wood").buy})");
            w.Do($"click Sell ({Client.Shop.items.Single(i => i.prefab == "TrophyBoar").sell})");
            w.Do("click X");
            // A troll hunt is started with WarTests.TrollHunt, and killing the troll raises
            // HuntKilled with the hunter's name.
            WarTests.TrollHunt();
            foreach (var l in new[] { "wait 0.5", "hit Troll 1000", "wait 0.5" }) w.Do(l);
            // Bob's order: 2 Wood for 5 coins paid from his bag
            World.As(w.Join("Bob"), "ord_post", p => { p.Write("Wood"); p.Write(2); p.Write(5L); p.Write(1); p.Write(""); p.Write(5L); });
            // The player moves away from the shop NPC first, so the order board is placed at
            // another spot.
            w.Do("goto 10 0");
            Npc(w, "Quadro", "Order board");
            foreach (var l in new[] { "use Quadro", "click Deliver (2/2)", "wait 0.5" }) w.Do(l);
        }
        finally { ValheimNPCsAPI.ItemBought -= bought; ValheimNPCsAPI.ItemSold -= sold; ValheimNPCsAPI.HuntKilled -= hunted; ValheimNPCsAPI.OrderFilled -= filled; }
        // The events are checked in the order they were raised.
        Assert.Equal(new[] { "bought Wood 2", "sold TrophyBoar 1", "hunt Troll Host", "order Wood 2" }, seen);
    }
}
