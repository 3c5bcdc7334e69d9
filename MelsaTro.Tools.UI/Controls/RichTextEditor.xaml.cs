using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace MelsaTro.Tools.UI.Controls;

/// <summary>
/// Rich text editor shared by the modules: the document goes in and out as XAML (stored
/// signatures), as plain text (emptiness checks) and as HTML (mail bodies).
/// </summary>
public partial class RichTextEditor : UserControl
{
    public RichTextEditor()
    {
        InitializeComponent();
    }

    private TextRange WholeDocument => new(Editor.Document.ContentStart, Editor.Document.ContentEnd);

    /// <summary>
    /// Replaces the document with the given XAML, as produced by <see cref="GetXaml"/>.
    /// </summary>
    public void SetXaml(string xaml)
    {
        using var stream = new MemoryStream(Encoding.UTF8.GetBytes(xaml));
        WholeDocument.Load(stream, DataFormats.Xaml);
    }

    public string GetXaml()
    {
        using var stream = new MemoryStream();
        WholeDocument.Save(stream, DataFormats.Xaml);
        return Encoding.UTF8.GetString(stream.ToArray());
    }

    public string GetPlainText() => WholeDocument.Text;

    /// <summary>
    /// One &lt;p&gt; per paragraph; text is HTML-encoded and bold, italic, underline and line
    /// breaks are kept.
    /// </summary>
    public string GetHtml()
    {
        var html = new StringBuilder();
        foreach (var paragraph in Editor.Document.Blocks.OfType<Paragraph>())
        {
            html.Append("<p>");
            AppendInlines(html, paragraph.Inlines);
            html.Append("</p>");
        }
        return html.ToString();
    }

    private static void AppendInlines(StringBuilder html, InlineCollection inlines)
    {
        foreach (var inline in inlines)
        {
            switch (inline)
            {
                case Run run:
                    AppendRun(html, run);
                    break;
                case LineBreak:
                    html.Append("<br />");
                    break;
                case Span span:
                    AppendInlines(html, span.Inlines);
                    break;
            }
        }
    }

    private static void AppendRun(StringBuilder html, Run run)
    {
        // FontWeight and FontStyle are inherited from enclosing Bold or Italic spans; underline is
        // not, so it is looked up on the run and its enclosing spans.
        var bold = run.FontWeight.ToOpenTypeWeight() >= FontWeights.Bold.ToOpenTypeWeight();
        var italic = run.FontStyle == FontStyles.Italic;
        var underline = IsUnderlined(run);

        if (bold) html.Append("<b>");
        if (italic) html.Append("<i>");
        if (underline) html.Append("<u>");
        html.Append(WebUtility.HtmlEncode(run.Text));
        if (underline) html.Append("</u>");
        if (italic) html.Append("</i>");
        if (bold) html.Append("</b>");
    }

    private static bool IsUnderlined(Inline inline)
    {
        for (DependencyObject? element = inline; element is Inline current; element = current.Parent)
        {
            if (current.TextDecorations?.Any(d => d.Location == TextDecorationLocation.Underline) == true)
                return true;
        }
        return false;
    }
}
