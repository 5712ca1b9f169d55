/*
 * Serializable quest conditions and dialog choices; a choice's action string decides whether it
 * replies into another section or ends the dialog.
 */
using System;

namespace ValheimNPCs
{
    [Serializable]
    public class QuestCondition
    {
        public string key = "";
        public string value = "";
    }

    // An answer in a quest dialog.
    [Serializable]
    public class QuestChoice
    {
        public string text = "";
        public string action = "";      // "fim"/"end" to end, "@section" to reply

        internal bool IsReply
        {
            // Ordinal comparison, so only a literal leading "@" marks a reply.
            get { return action.StartsWith("@", StringComparison.Ordinal); }
        }

        internal bool IsEnd
        {
            // Matches "fim" or "end" in any letter case, so "FIM" and "End" both end the dialog.
            get
            {
                return string.Equals(action, "fim", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(action, "end", StringComparison.OrdinalIgnoreCase);
            }
        }
    }
}
