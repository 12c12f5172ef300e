namespace DORVIDEX.Local;

/// <summary>
/// StaleOwner tells a producer that its session was replaced and it should stop pushing.
/// </summary>
public enum PlayercamPushResult
{
    Accepted,
    Invalid,
    StaleOwner,
    NeedKeyframe,
    MemoryLimit,
}
