// Apelidos dos comandos do chat (guilda, sussurro, grupo, global) e ajuda
// desses comandos no chat.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ValheimNPCs {
    /// <summary>
    /// Postfix on Terminal.InitTerminal, so the commands are added after the game builds its own
    /// terminal commands.
    /// </summary>
    [HarmonyPatch]
    internal static class GuildChatCommandPatch {
        static MethodBase TargetMethod() {
            return AccessTools.Method(typeof(Terminal), "InitTerminal");
        }

        static bool Prepare() {
            return TargetMethod() != null;
        }

        /// <summary>
        /// Each alias in a group gets its own ConsoleCommand with the same translated help text and
        /// handler, so all aliases in a group behave the same.
        /// </summary>
        static void Postfix() {
            foreach (string alias in new[] { "g", "guilda" })
                new Terminal.ConsoleCommand(alias, Translations.Get("cmd_guild_chat"), args => {
                    Client.SendGuildChat(Text(args.FullLine));
                });
            foreach (string alias in new[] { "pm", "sus", "sussurro" })
                new Terminal.ConsoleCommand(alias, Translations.Get("cmd_pm"), args => {
                    Client.SendWhisper(Text(args.FullLine));
                });
            foreach (string alias in new[] { "r", "responder" })
                new Terminal.ConsoleCommand(alias, Translations.Get("cmd_reply"), args => {
                    Client.ReplyWhisper(Text(args.FullLine));
                });
            foreach (string alias in new[] { "p", "grupo", "party" })
                new Terminal.ConsoleCommand(alias, Translations.Get("cmd_party_chat"), args => {
                    Client.SendPartyChat(Text(args.FullLine));
                });
            foreach (string alias in new[] { "gl", "global" })
                new Terminal.ConsoleCommand(alias, Translations.Get("cmd_global_chat"), args => {
                    Client.SendGlobalChat(Text(args.FullLine));
                });
        }

        /// <summary>
        /// Strips the command word by returning everything after the first space. "pm x hello"
        /// gives "x hello", while "g" alone or a null line gives "".
        /// </summary>
        static string Text(string line) {
            line = line ?? "";
            int space = line.IndexOf(' ');
            return (space >= 0) ? line.Substring(space + 1) : "";
        }
    }

    // Nome de quem fala no chat passa pela decoração do cliente.
    [HarmonyPatch]
    internal static class ChatNamePatch {
        static MethodBase TargetMethod() {
            return AccessTools.Method(typeof(Chat), "OnNewChatMessage");
        }

        static bool Prepare() {
            return TargetMethod() != null;
        }

        /// <summary>
        /// Before the game handles a new chat message, this checks every argument whose runtime
        /// type is named UserInfo. Such a type is matched by name rather than by a compiled
        /// reference. Its Name field is replaced by Client.Decorate(value, false). Arguments
        /// without that field, or with a null name, are left alone.
        /// </summary>
        static void Prefix(object[] __args) {
            if (__args == null) return;
            foreach (object arg in __args) {
                if (arg == null || arg.GetType().Name != "UserInfo") continue;
                Traverse name = Traverse.Create(arg).Field("Name");
                if (!name.FieldExists()) continue;
                string value = name.GetValue() as string;
                if (value != null) name.SetValue(Client.Decorate(value, false));
            }
        }
    }

    // A ajuda dos comandos de chat entra no chat quando ele é criado.
    [HarmonyPatch]
    internal static class ChatHelpPatch {
        static MethodBase TargetMethod() {
            return AccessTools.Method(typeof(Chat), "Awake");
        }

        static bool Prepare() {
            return TargetMethod() != null;
        }

        /// <summary>
        /// Adds five translated help lines once the chat is created. If m_chatBuffer can't be read,
        /// the lines go through Client.AddChatLine one at a time instead.
        /// </summary>
        static void Postfix(Chat __instance) {
            try {
                string[] all = {
                    Translations.Get("chat_help_pm"),
                    Translations.Get("chat_help_reply"),
                    Translations.Get("chat_help_party"),
                    Translations.Get("chat_help_guild"),
                    Translations.Get("chat_help_global"),
                };
                List<string> buffer = Traverse.Create(__instance).Field("m_chatBuffer").GetValue<List<string>>();
                if (buffer == null) {
                    foreach (string line in all) Client.AddChatLine(__instance, line);
                    return;
                }
                // The lines are inserted before a trailing empty entry if there is one. For
                // example, ["a","b",""] gives n = 2, so the help lands before the blank, while
                // ["a"] gives n = 1 and the help is appended.
                var n = buffer.Count > 0 && string.IsNullOrEmpty(buffer[buffer.Count - 1]) ? buffer.Count - 1 : buffer.Count;
                buffer.InsertRange(n, all);
                // Refreshes the chat display after the buffer was edited directly.
                Traverse.Create(__instance).Method("UpdateChat").GetValue();
            } catch (Exception e) {
                Plugin.Log.LogDebug("Ajuda do chat: " + e.Message);
            }
        }
    }

    // Nome do próprio jogador na placa acima dele enquanto o admin está em
    // modo debug; fora disso a placa própria sai.
    [HarmonyPatch]
    internal static class OwnNameplatePatch {
        /// <summary>
        /// ShowHud and m_huds are reflective handles, and Prepare needs both of them plus
        /// UpdateHuds.
        /// </summary>
        static readonly MethodInfo Show = AccessTools.Method(typeof(EnemyHud), "ShowHud");
        static readonly FieldInfo Huds = AccessTools.Field(typeof(EnemyHud), "m_huds");

        static MethodBase TargetMethod() {
            return AccessTools.Method(typeof(EnemyHud), "UpdateHuds");
        }

        static bool Prepare() {
            return TargetMethod() != null && Show != null && Huds != null;
        }

        /// <summary>
        /// Runs before UpdateHuds. In admin debug mode it creates a hud for the local player
        /// through ShowHud(me, false), but only when none exists.
        /// </summary>
        static void Prefix(EnemyHud __instance) {
            try {
                Player me = Player.m_localPlayer;
                if (me == null) return;
                var dict = Huds.GetValue(__instance) as IDictionary;
                if (dict == null) return;

                if (Client.IsAdmin && Client.InDebugMode) {
                    if (!dict.Contains(me)) Show.Invoke(__instance, new object[] { me, false });
                    return;
                }
                if (!dict.Contains(me)) return;
                // Outside debug mode, the own hud's m_gui object is destroyed before the entry is
                // removed from the dictionary, so its GameObject doesn't stay behind.
                GameObject gui = Traverse.Create(dict[me]).Field("m_gui").GetValue() as GameObject;
                if (gui != null) UnityEngine.Object.Destroy(gui);
                dict.Remove(me);
            } catch (Exception e) {
                Plugin.Log.LogDebug("Nome próprio no debugmode: " + e.Message);
            }
        }
    }
}
