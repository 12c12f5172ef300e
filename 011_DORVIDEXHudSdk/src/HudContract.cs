namespace DORVIDEX.Hud.Sdk;

/// <summary>
/// Default SignalR method names of the HUD hub contract that <see cref="HubContractOptions"/> starts from.
/// </summary>
public static class HudContract
{
    public static class Methods
    {
        public const string ReceiveInitialMessage = "ReceiveInitialMessage";
        public const string ReceiveMessage = "ReceiveMessage";
        public const string Subscribe = "Subscribe";
        public const string Close = "Close";
    }
}
