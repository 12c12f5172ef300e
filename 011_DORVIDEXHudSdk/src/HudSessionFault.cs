/*
 * Pairs a fault category with its exception and exposes that exception's message directly.
 */
namespace DORVIDEX.Hud.Sdk;

public sealed record HudSessionFault(HudSessionFaultKind Kind, Exception Exception)
{
    public string Message => Exception.Message;
}
