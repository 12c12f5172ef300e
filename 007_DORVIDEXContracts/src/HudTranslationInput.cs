/*
 * Record of one language's HUD text, where only Language is required and the other seven strings
 * default to null when omitted.
 */
namespace DORVIDEX.Contracts;
public sealed record HudTranslationInput(string Language, string Description = null, string Author = null, string AuthorUrl = null, string ImprintUrl = null, string PrivacyUrl = null, string Terms = null, string License = null);
