/*
 * Reads implement definitions from an XML file, one implement per child of the root element, each
 * with a width, a name, numbered rows, sections and an inline offset. Sections are laid out left
 * to right across the width, centred on zero. Rows are spread evenly over that width and placed in
 * the section that covers their share. Small classes also pair an implement with a card machine
 * and list application types.
 */
using TorraNor.LandeFen.CardManager;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;

namespace TorraNor.LandeFen.CardManagers.Trimble
{
    public class TrimbleImplements : List<TrimbleImplement>
    {
        public static TrimbleImplements CreateFromXmlFile(string fileName)
        {
            var d = new XmlDocument();
            // A null resolver stops the document from fetching external resources, such as DTDs or
            // entities, while it loads.
            d.XmlResolver = null;
            d.Load(fileName);

            var impls = new TrimbleImplements();

            foreach (XmlNode node in d.DocumentElement.ChildNodes)
            {
                var imp = new TrimbleImplement();
                // The .// path searches every descendant, so the first matching item at any depth
                // is used. A missing or empty width leaves Width at 0, and non-numeric text makes
                // double.Parse throw.
                var widthNode = node.SelectSingleNode(".//item[@name='width']");
                if (widthNode != null && widthNode.InnerText.Length > 0)
                    imp.Width = double.Parse(widthNode.InnerText, CultureInfo.InvariantCulture);
                var nameNode = node.SelectSingleNode(".//item[@name='name']");
                if (nameNode!=null && nameNode.InnerText.Length>0)
                    imp.Name = nameNode.InnerText;

                // Setup offsets based on cross-track values for rows
                var rowsNode = node.SelectSingleNode(".//item[@name='row_numbering']");
                if (rowsNode != null)
                {
                    // Fill Rows list
                    var idx = 1;
                    // Rows get a 1-based index in document order, and the row-to-section split
                    // later divides that index by the row count. RowNumber keeps the raw text
                    // unparsed.
                    foreach (var row in rowsNode.SelectNodes(".//item[@name='row_number']"))
                    {
                        var rowNum = (row as XmlNode).InnerText;
                        imp.Rows.Add(new TrimbleRow() { RowIndex = idx, RowNumber = rowNum });
                        idx++;
                    }
                }

                // Sections
                var sectsNode = node.SelectSingleNode(".//item[@name='sections']");
                if (sectsNode != null)
                {
                    // Fill Sections collection
                    var idx = 0;
                    foreach (var sect in sectsNode.SelectNodes(".//item[@name='section']"))
                    {
                        // Section text is parsed without an empty check, so empty or non-numeric
                        // text throws and ends the whole load.
                        var w = double.Parse((sect as XmlNode).InnerText, CultureInfo.InvariantCulture);
                        imp.Sections.Add(new TrimbleImplementSection() { Width = w, SectionIndex = idx });
                        idx++;
                    }

                    // Calc Section Xtrack widths
                    var xTrack = -(imp.Width / 2);
                    var leftFactor = (double)0;
                    foreach (var sect in imp.Sections)
                    {
                        sect.LeftOffset = xTrack;
                        sect.RightOffset = xTrack + sect.Width;
                        xTrack = sect.RightOffset;

                        // Setup Left and Right offset width factors
                        sect.LeftOffsetFactor = leftFactor;
                        sect.RightOffsetFactor = (sect.Width / imp.Width) + sect.LeftOffsetFactor;
                        leftFactor = sect.RightOffsetFactor;
                    }

                    // Assign rows to sections
                    foreach (var row in imp.Rows)
                    {
                        foreach (var sect in imp.Sections)
                        {
                            // A row's position is RowIndex divided by the row count, and the row
                            // goes to the first section whose range holds it, with the left edge
                            // excluded and the right edge included. With 4 rows and the 0.5 split
                            // above, rows 1 and 2 (0.25, 0.5) go to section 0 and rows 3 and 4 go
                            // to section 1. A row that fits no range joins no section.
                            var factor = (double)row.RowIndex / imp.Rows.Count;
                            if (factor > sect.LeftOffsetFactor && factor <= sect.RightOffsetFactor)
                            {
                                sect.Rows.Add(row);
                                break;
                            }
                        }
                    }

                }
                else
                {
                    // Create default section
                    var lOff = -(imp.Width / 2);
                    var rOff = (imp.Width / 2);
                    // Without a sections item, the whole implement becomes one section from
                    // -Width/2 to Width/2, with zero factors and no rows assigned.
                    imp.Sections.Add(new TrimbleImplementSection() { Width = imp.Width, SectionIndex = 0, LeftOffset = lOff, RightOffset = rOff });
                }

                // Hitch to Drag Offset (Inline)
                var hitchNode = node.SelectSingleNode(".//item[@name='hitch_to_drag']");
                if (hitchNode != null && hitchNode.InnerText.Length > 0)
                    imp.InlineOffset = double.Parse(hitchNode.InnerText, CultureInfo.InvariantCulture);

                impls.Add(imp);
            }
            return impls;
        }
    }
    public class TrimbleImplement
    {
        public TrimbleImplement()
        {
            Sections = new List<TrimbleImplementSection>();
            Rows = new List<TrimbleRow>();
        }
        public string Name { get; set; }
        public double Width { get; set; }
        public List<TrimbleImplementSection> Sections { get; set; }
        public double InlineOffset { get; set; }
        public List<TrimbleRow> Rows { get; set; }
    }
    public class TrimbleImplementSection
    {
        public TrimbleImplementSection()
        {
            Rows = new List<TrimbleRow>();
        }
        public int SectionIndex { get; set; }
        public double Width { get; set; }
        public double LeftOffset { get; set; }
        public double RightOffset { get; set; }
        public List<TrimbleRow> Rows { get; set; }
        public double LeftOffsetFactor { get; set; }
        public double RightOffsetFactor { get; set; }

        public string RowRange
        {
            get
            {
                // Rows are added in ascending RowIndex order, so this gives the section's first
                // and last row numbers, or "none" when it holds no rows.
                if (Rows.Count==0)
                    return "none";
                return $"{Rows.First().RowNumber}-{Rows.Last().RowNumber}";
            }
        }
    }
    public class TrimbleRow
    {
        public int RowIndex { get; set; }
        public string RowNumber { get; set; }
    }
    public class TrimbleMachine
    {
        /// <summary>
        /// Both references are set only here.
        /// </summary>
        public TrimbleMachine(TrimbleImplement implement, mpnCardMachine machine)
        {
            Implement = implement;
            Machine = machine;
        }

        public TrimbleImplement Implement { get; private set; }
        public mpnCardMachine Machine { get; private set; }
    }
    public enum AppType
    {
        Seed = 0,
        Liquid = 1,
        LanvolioSeed = 2,
        LanvolioFertilizer = 3,
        Anhydrous = 4,
        NoMaterial = 6,
        Harvest = 7
    }
}
