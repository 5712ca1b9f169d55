namespace ValheimNPCs
{
    internal static class GuildCapeMirror
    {
        internal class Info { }
    }
}
