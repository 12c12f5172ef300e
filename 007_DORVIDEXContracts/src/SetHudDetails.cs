/*
 * Has the same shape as CloudHudDetails, a revision plus translations, but uses
 * HudTranslationInput entries.
 */
namespace DORVIDEX.Contracts;
public sealed record SetHudDetails(long Revision, HudTranslationInput[] Translations);
