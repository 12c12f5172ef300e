/*
 * Loads the German and English privacy policy HTML from embedded resources once, when the type is
 * first used. Template returns the one for the current language, and any language other than "en"
 * gets German.
 */
namespace DORVIDEX.Localization;

public static class PrivacyPolicyText
{
    private static readonly string German = Read("de");
    private static readonly string English = Read("en");

    public static string Template => UiText.Language == "en" ? English : German;

    private static string Read(string language)
    {
        using var stream = typeof(PrivacyPolicyText).Assembly.GetManifestResourceStream($"{typeof(PrivacyPolicyText).Namespace}.Legal.Privacy.{language}.html")!;
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }
}
