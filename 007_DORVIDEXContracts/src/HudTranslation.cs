namespace DORVIDEX.Contracts;

/// <summary>Öffentliche Daten einer Übersetzung für ein Hosting-Profil.</summary>
public sealed record HudTranslation(
    string Language,
    string Description,
    string Author,
    string AuthorUrl,
    string ImprintUrl,
    string PrivacyUrl,
    CloudHudMedia? Preview,
    CloudHudMedia[] Gallery,
    CloudHudMedia? Demo,
    string? Terms = null,
    string? License = null);

/// <summary>Öffentliche Referenz auf Hosting-Medien.</summary>
public sealed record CloudHudMedia(
    Guid Id,
    string Language,
    string Kind,
    string ContentType,
    long Length,
    int? Width,
    int? Height,
    int Position);
