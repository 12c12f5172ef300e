/*
 * Immutable record pairing a revision number with an array of HudTranslation entries.
 */
namespace DORVIDEX.Contracts;
public sealed record CloudHudDetails(long Revision, HudTranslation[] Translations);
