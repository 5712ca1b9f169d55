namespace ValheimNPCs;

internal static class Net
{
    internal const string RpcC2S = "VNPC_C2S"; // client -> server
    internal const string RpcS2C = "VNPC_S2C"; // server -> all clients

    /// Registers handlers on whoever this process is (server, or host+client),
    /// and makes sure the server state is loaded.
    internal static void Register()
    {
        // Without ZRoutedRpc, nothing is registered and the server state is not loaded.
        if (ZRoutedRpc.instance == null) return;
        ZRoutedRpc.instance.Register<ZPackage>(RpcC2S, Server.Handle);
        ZRoutedRpc.instance.Register<ZPackage>(RpcS2C, Client.Handle);
        Server.EnsureLoaded();
    }
}
