namespace DORVIDEX.Local;

/// <summary>
/// Cancel is the default, so an unanswered prompt never starts HLAE.
/// </summary>
public enum HlaeConsentChoice
{
    Cancel,
    ConfirmOnce,
    ConfirmOnThisPc,
}
