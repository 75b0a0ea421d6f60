using System.Windows;
using System.Windows.Documents;

namespace MiteZo.Helpers;

/// <summary>
/// Turns release notes written as plain text into a document with headings and bullets. The
/// notes use three line marks: "# " starts a heading, "## " a smaller heading, and "- " or "* "
/// a bullet. Other lines are text; lines that follow each other form one paragraph, and an empty
/// line ends it.
/// </summary>
public static class ReleaseNotesFormatter
{
    public static FlowDocument Build(string notes)
    {
        var document = new FlowDocument
        {
            FontFamily = SystemFonts.MessageFontFamily,
            FontSize = 13,
            PagePadding = new Thickness(12)
        };

        List? list = null;
        Paragraph? paragraph = null;

        foreach (var rawLine in notes.Replace("\r\n", "\n").Split('\n'))
        {
            var line = rawLine.Trim();

            if (line.Length == 0)
            {
                list = null;
                paragraph = null;
                continue;
            }

            if (line.StartsWith("## ") || line.StartsWith("# "))
            {
                bool main = line.StartsWith("# ");
                document.Blocks.Add(new Paragraph(new Run(line.TrimStart('#').Trim()))
                {
                    FontSize = main ? 20 : 16,
                    FontWeight = FontWeights.Bold,
                    Margin = new Thickness(0, main ? 0 : 8, 0, 4)
                });
                list = null;
                paragraph = null;
            }
            else if (line.StartsWith("- ") || line.StartsWith("* "))
            {
                if (list == null)
                {
                    list = new List { MarkerStyle = TextMarkerStyle.Disc, Margin = new Thickness(0, 0, 0, 8) };
                    document.Blocks.Add(list);
                }

                list.ListItems.Add(new ListItem(new Paragraph(new Run(line[2..].Trim())) { Margin = new Thickness(0, 0, 0, 2) }));
                paragraph = null;
            }
            else if (paragraph == null)
            {
                paragraph = new Paragraph(new Run(line)) { Margin = new Thickness(0, 0, 0, 8) };
                document.Blocks.Add(paragraph);
                list = null;
            }
            else
            {
                paragraph.Inlines.Add(new Run(" " + line));
            }
        }

        return document;
    }
}
