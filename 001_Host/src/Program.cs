/*
 * Builds the bridge host from command-line arguments and runs it until shutdown.
 */
using ProSimGsxBridge.Host;

await BridgeHost.Build(args).RunAsync();
