/*
 * Record carrying a webhook string, Remove and Community flags, and a revision number.
 */
namespace DORVIDEX.Contracts;
public sealed record SetHudDiscord(string Webhook, bool Remove, bool Community, long Revision);
