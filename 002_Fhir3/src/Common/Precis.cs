/*
 * Builds a consultation summary as text or as a PDF. Strings gathers the non-blank parts of one
 * line and joins them with commas. PrecisData keeps titled sections of non-empty lines in the
 * order they were added. Its text, line and PDF views all read that one section list, so sections
 * must be added before they are read.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using PdfSharpCore.Drawing;
using PdfSharpCore.Pdf;

namespace Common
{
    /// <summary>
    /// Collects the parts of one summary line.
    /// </summary>
    public class Strings
    {
        private readonly List<string> items = new List<string>();

        /// <summary>
        /// A record dated on the encounter day needs no date of its own.
        /// </summary>
        public void AddDate(string date, string encounterDate)
        {
            // Equal dates are left out: both "01/02/2020" adds nothing. A null date with an
            // encounter date set reaches AddText, which drops it.
            if (date != encounterDate)
            {
                AddText(date);
            }
        }

        public void AddText(string text)
        {
            if (!string.IsNullOrWhiteSpace(text))
            {
                items.Add(text);
            }
        }

        public void AddTextIfNew(string text)
        {
            // Contains uses exact, case-sensitive equality, so "BP" and "bp" are both kept.
            if (!items.Contains(text))
            {
                AddText(text);
            }
        }

        public void AddQuantity(string display, decimal? value, string unit)
        {
            // For example, "Weight", 70.5 and "kg" give "Weight 70.5 kg", with the invariant
            // culture's "." as the decimal point. A null value gives "Weight kg", and all-blank
            // parts give an empty string that AddText drops.
            AddText(Utils.SeparatedStrings(" ", display, value?.ToString(CultureInfo.InvariantCulture), unit));
        }

        public string AsCommaString()
        {
            return string.Join(", ", items);
        }
    }

    /// <summary>
    /// The consultation summary: its sections, each a title and its lines.
    /// </summary>
    public class PrecisData
    {
        private const double Margin = 50;
        private const double LineHeight = 14;
        private readonly List<KeyValuePair<string, List<string>>> sections = new List<KeyValuePair<string, List<string>>>();

        public string EncounterDate { get; set; }
        public string Patient { get; set; }

        public string Title => $"Consultation summary {EncounterDate}";

        /// <summary>
        /// True when no section has a line.
        /// </summary>
        public bool Invalid => sections.Count == 0;

        public IEnumerable<string> AsLines => sections.SelectMany(s => new[] { s.Key }.Concat(s.Value)).ToList();

        public string AsText => string.Join(Environment.NewLine, AsLines);

        /// <summary>
        /// Null and empty lines are dropped, and a section with no line left is left out.
        /// </summary>
        public void AddSection(string title, IEnumerable<string> lines)
        {
            // A null lines argument leaves kept null, and ItemCount counts that as 0, so the
            // section is skipped.
            var kept = lines?.Where(line => !string.IsNullOrEmpty(line)).ToList();
            if (kept.ItemCount() > 0)
            {
                sections.Add(new KeyValuePair<string, List<string>>(title, kept));
            }
        }

        /// <summary>
        /// A PDF of the title and the sections, wrapped to the page and onto further pages.
        /// </summary>
        public byte[] AsPdfBinary()
        {
            var document = new PdfDocument();
            document.Info.Title = Title;
            var heading = new XFont("DejaVu Sans", 14, XFontStyle.Bold);
            var bold = new XFont("DejaVu Sans", 10, XFontStyle.Bold);
            var regular = new XFont("DejaVu Sans", 10);

            // No page exists until the first Write, which creates it through gfx ?? NewPage().
            XGraphics gfx = null;
            PdfPage page = null;
            double y = 0;
            void Write(string text, XFont font)
            {
                // Arguments run left to right, so NewPage sets page before page.Width is read on
                // the first call.
                foreach (var line in Wrap(gfx ?? NewPage(), text, font, page.Width - 2 * Margin))
                {
                    // A new page starts when the next line would cross the bottom margin. The
                    // first line of every page sits at y = Margin.
                    if (y + LineHeight > page.Height - Margin)
                    {
                        NewPage();
                    }
                    gfx.DrawString(line, font, XBrushes.Black, Margin, y, XStringFormats.TopLeft);
                    y += LineHeight;
                }
            }
            XGraphics NewPage()
            {
                // The previous page's graphics are disposed before the next page is drawn on.
                gfx?.Dispose();
                page = document.AddPage();
                gfx = XGraphics.FromPdfPage(page);
                y = Margin;
                return gfx;
            }

            Write(Title, heading);
            // A blank line follows the title, and each section ends with a half-line gap.
            y += LineHeight;
            foreach (var section in sections)
            {
                Write(section.Key, bold);
                section.Value.ForEach(line => Write(line, regular));
                y += LineHeight / 2;
            }
            // Write(Title) always creates a page, so gfx is not null here.
            gfx.Dispose();

            using (var stream = new MemoryStream())
            {
                // The false argument leaves the stream open for ToArray.
                document.Save(stream, false);
                return stream.ToArray();
            }
        }

        private static IEnumerable<string> Wrap(XGraphics gfx, string text, XFont font, double width)
        {
            // Carriage returns are removed, so CRLF and LF both split paragraphs, and an empty
            // paragraph gives a blank line.
            foreach (var paragraph in text.Replace("\r", string.Empty).Split('\n'))
            {
                var line = string.Empty;
                foreach (var word in paragraph.Split(' '))
                {
                    var candidate = line.Length == 0 ? word : line + " " + word;
                    // The first word of a line is always placed, so a word wider than the page
                    // stands alone on its own line unsplit. For example, if "a b" fits but "a b c"
                    // does not, "a b" is yielded and "c" starts the next line.
                    if (line.Length > 0 && gfx.MeasureString(candidate, font).Width > width)
                    {
                        yield return line;
                        candidate = word;
                    }
                    line = candidate;
                }
                yield return line;
            }
        }
    }
}
