// Stand-in for Westwind.AspNetCore.Markdown (not served): the one member the core calls,
// Markdown.Parse(text, bool, bool, bool), rendering Markdown to HTML with Markdig.
using Markdig;

namespace Westwind.AspNetCore.Markdown;

public static class Markdown
{
    /// <summary>
    /// Renders markdown to HTML. The two middle flags have no counterpart here and are ignored;
    /// when <paramref name="sanitizeHtml"/> is set, raw HTML in the input is not passed through.
    /// </summary>
    public static string Parse(string markdown, bool option1 = false, bool option2 = false, bool sanitizeHtml = false)
    {
        var builder = new MarkdownPipelineBuilder().UseAdvancedExtensions();
        if (sanitizeHtml) builder.DisableHtml();
        return Markdig.Markdown.ToHtml(markdown ?? "", builder.Build());
    }
}
