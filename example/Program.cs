// The start: does the host's part (what BepInEx and the game do) and nothing more. It loads the
// plug-in through the stand-in Chainloader, starts a world and reads typed lines (README).
using System;

using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using API = ValheimNPCs.ValheimNPCsAPI;

var o = new GameHost.Options();
bool mods = false;
for (int i = 0; i < args.Length; i++)
{
    string Next() => i + 1 < args.Length ? args[++i] : throw new ArgumentException("missing value after " + args[i]);
    switch (args[i])
    {
        case "--server": o.Dedicated = true; break;
        case "--connect": o.Connect = Next(); break;
        case "--port": o.Port = int.Parse(Next()); break;
        case "--name": o.Name = Next(); break;
        case "--world": o.World = Next(); break;
        case "--data": o.Data = Next(); break;
        case "--mods": mods = true; break;
        case "--language": o.Language = Next(); break;
        default: System.Console.Error.WriteLine("unknown option " + args[i]); return 2;
    }
}
Application.isBatchMode = o.Dedicated;
Paths.SetRoot(o.Data);
// The other mods' stand-ins (stubs/Mods) load first, only when asked, so both branches can run.
if (mods) Chainloader.LoadPlugins(System.Reflection.Assembly.Load("ValheimMods"));
Chainloader.LoadPlugin(typeof(ValheimNPCs.Plugin));
// The start as another mod using the plug-in's public API: its events printed as they fire, its queries on `api QUESTID`.
API.QuestCompleted += id => System.Console.WriteLine("api: QuestCompleted " + id);
API.ItemBought += (item, n) => System.Console.WriteLine($"api: ItemBought {item} {n}");
API.ItemSold += (item, n) => System.Console.WriteLine($"api: ItemSold {item} {n}");
API.HuntKilled += (prefab, killer) => System.Console.WriteLine($"api: HuntKilled {prefab} {killer}");
API.OrderFilled += (item, n) => System.Console.WriteLine($"api: OrderFilled {item} {n}");
string Api(string id) => $"api: HasCompleted {id} {API.HasCompleted(id)} · Balance {API.Balance()} · GuildName {API.GuildName()}\n";
GameHost.Start(o);
System.Console.Write(GameHost.Changes());
// Lines are read on their own thread, so frames keep running (and a server keeps answering) while idle.
var lines = new System.Collections.Concurrent.BlockingCollection<string>();
new System.Threading.Thread(() => { for (string l; (l = System.Console.ReadLine()) != null;) lines.Add(l); lines.CompleteAdding(); }) { IsBackground = true }.Start();
while (GameHost.Running && !lines.IsCompleted)
{
    if (lines.TryTake(out var line, 16)) System.Console.Write(line.StartsWith("api ") ? Api(line.Substring(4).Trim()) : GameHost.Do(line));
    else Engine.Frame();
}
if (GameHost.Running) GameHost.Do("quit");
return 0;
