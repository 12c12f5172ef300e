/*
 * Immutable record holding Discord webhook and community flags, a revision, and delivery-state
 * strings.
 */
namespace DORVIDEX.Contracts;
public sealed record CloudHudDiscord(bool HasWebhook, bool Community, long Revision, bool CommunityAvailable, bool CommunityAllowed, string[] DeliveryStates);
