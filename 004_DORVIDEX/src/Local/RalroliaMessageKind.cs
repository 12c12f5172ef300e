/*
 * Severity levels of a Ralrolia message, in order from Info to Error.
 */
namespace DORVIDEX.Local;

public enum RalroliaMessageKind
{
    Info,
    Success,
    Warning,
    Error,
}
