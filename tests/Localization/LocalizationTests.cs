using Bunit;
using DORVIDEX.Localization;
using Xunit;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Dorvidex.Tests.Localization;

public sealed class LocalizationTests : BunitContext
{
    private sealed class Probe : LocalizedComponent
    {
        protected override void BuildRenderTree(RenderTreeBuilder builder)
            => builder.AddContent(0, $"{InterfaceLanguage}: {UiText.T("Verbunden")}");
    }

    [Fact]
    public void LanguageSwitchTranslatesAndRerenders()
    {
        JSInterop.Mode = JSRuntimeMode.Loose;
        UiText.SetDesktopLanguage("de");
        try
        {
            var root = Render<LocalizedRoot>(p => p.Add(r => r.ComponentType, typeof(Probe)));
            Assert.Equal("de: Verbunden", root.Markup);
            UiText.SetDesktopLanguage("en");
            root.WaitForAssertion(() => Assert.Equal("en: Connected", root.Markup));
        }
        finally
        {
            UiText.SetDesktopLanguage("de");
        }
    }

    [Theory]
    [InlineData("[x](javascript:alert(1))", "<p>x</p>")]
    [InlineData("[x](https://a.example/)", "<p><a href=\"https://a.example/\" rel=\"nofollow noopener noreferrer\">x</a></p>")]
    [InlineData("<b>x</b>", "<p>&lt;b&gt;x&lt;/b&gt;</p>")]
    [InlineData("# T", "<h3>T</h3>")]
    [InlineData("#### T", "<h6>T</h6>")]
    public void MarkdownRendersSafely(string markdown, string html)
        => Assert.Equal(html, HudMarkdown.Render(markdown).Trim());
}
