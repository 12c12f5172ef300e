namespace DORVIDEX.Local;

/// <summary>
/// A connected Discord presence channel; a null activity clears the published one.
/// </summary>
public interface IDiscordPresenceClient : IAsyncDisposable
{
    Task SetActivityAsync(DiscordCastingActivity? activity, CancellationToken token);
}
