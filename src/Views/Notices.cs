/*
 * Reads notice texts from resources embedded in the running assembly. Eula and Privacy pick the
 * Arabic or English file by the right-to-left flag. ThirdParty turns markdown into plain text and
 * appends the PDFium license when it is present.
 */
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using PdfApp.Localization;

namespace PdfApp.Views;

internal static class Notices
{
    public static string Eula => Text(Loc.IsRightToLeft ? "EULA.ar.txt" : "EULA.en.txt");

    public static string Privacy => Text(Loc.IsRightToLeft ? "PRIVACY.ar.txt" : "PRIVACY.en.txt");

    public static string ThirdParty()
    {
        StringBuilder text = new();
        List<string> paragraph = [];
        // Joins the gathered lines with spaces and adds a blank line after them; when nothing was
        // gathered it writes nothing.
        void EndParagraph()
        {
            if (paragraph.Count > 0)
            {
                text.AppendLine(string.Join(" ", paragraph)).AppendLine();
            }

            paragraph.Clear();
        }

        string markdown = Read("THIRD-PARTY-NOTICES.md");
        foreach (string line in markdown.Replace("\r\n", "\n").Split('\n'))
        {
            // A link "[A](b)" becomes "A (b)", and backticks are dropped.
            string value = Regex.Replace(line.Trim(), @"\[([^\]]+)\]\(([^)]+)\)", "$1 ($2)").Replace("`", string.Empty);
            if (value.Length == 0)
            {
                EndParagraph();
            }
            else if (value.StartsWith('#'))
            {
                EndParagraph();
                // A heading such as "## Notes" becomes "NOTES" with its own blank line.
                text.AppendLine(value.TrimStart('#', ' ').ToUpperInvariant()).AppendLine();
            }
            else
            {
                paragraph.Add(value);
            }
        }

        // Flushes the last paragraph when the file does not end with a blank line.
        EndParagraph();
        string pdfium = Read("PDFium-LICENSE.txt");
        if (pdfium.Length > 0)
        {
            text.AppendLine("PDFIUM-LICENSE.TXT");
            text.AppendLine();
            text.Append(pdfium);
        }

        return text.ToString();
    }

    private static string Text(string name)
    {
        return Read(name).Replace("\r\n", "\n").TrimEnd();
    }

    private static string Read(string name)
    {
        using Stream? stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(name);
        // A missing resource reads as an empty string rather than an error.
        if (stream is null)
        {
            return string.Empty;
        }

        using StreamReader reader = new(stream);
        return reader.ReadToEnd();
    }
}
