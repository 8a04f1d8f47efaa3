/*
 * Parses a card's advanced.xml into job header fields and, optionally, its implements and regions.
 * Both factory methods load the whole document and read the start and end dates, job name, device
 * file name, and grower, farm and field names from the root. Only ReadAvpFile goes on to LoadData,
 * which builds one Implement per child of the Implements element and hands each one to Regions so
 * segments are created from it. Element paths use the "d" prefix, bound to the root's own
 * namespace URI, so queries match whatever default namespace the file declares.
 */
using TorraNor.Utilities.Xml;
using System;
using System.IO;
using System.Xml;

namespace TorraNor.LandeFen.CardManagers.Raven
{
    internal class AvpFile
    {
        /// <summary>
        /// Header-only read: Implements and Regions stay empty collections.
        /// </summary>
        public static AvpFile ScanAvpFile(string filename) { return new AvpFile(filename, false); }
        public static AvpFile ReadAvpFile(string filename) { return new AvpFile(filename, true); }

        private AvpFile(string filename, bool loadImplements = false)
        {
            this.Filename = filename;

            this.Implements = new Implements();
            this.Regions = new AvpRegions();

            // https://stackoverflow.com/questions/10023280/namespace-included-in-xml

            XmlDocument xdoc = new XmlDocument();
            xdoc.Load(filename);
            XmlNamespaceManager nsManager = new XmlNamespaceManager(xdoc.NameTable);
            // XPath names without a prefix only match elements that have no namespace, so the
            // root's default namespace needs a prefix before the "d:" paths below can match.
            nsManager.AddNamespace("d", xdoc.DocumentElement.NamespaceURI);
            nsManager.AddNamespace("xsd", "http://www.w3.org/2001/XMLSchema");
            nsManager.AddNamespace("xsi", "http://www.w3.org/2001/XMLSchema-instance");

            this.StartDate = AvpFile.ReadDateTime((XmlNode)xdoc.DocumentElement, "d:StartDate", nsManager);
            this.EndDate = AvpFile.ReadDateTime((XmlNode)xdoc.DocumentElement, "d:EndDate", nsManager);
            this.JobName = mpnXmlDocUtils.GetChildTextValue((XmlNode)xdoc.DocumentElement, "d:JobName", "", nsManager);
            this.DeviceFilename = mpnXmlDocUtils.GetChildTextValue((XmlNode)xdoc.DocumentElement, "d:DeviceFileName", "", nsManager);
            this.GrowerName = mpnXmlDocUtils.GetChildTextValue((XmlNode)xdoc.DocumentElement, "d:Customer//Name", "", nsManager);
            this.FarmName = mpnXmlDocUtils.GetChildTextValue((XmlNode)xdoc.DocumentElement, "d:Farm//Name", "", nsManager);
            this.FieldName = mpnXmlDocUtils.GetChildTextValue((XmlNode)xdoc.DocumentElement, "d:Field//Name", "", nsManager);

            if (loadImplements)
            {
                string directoryPath = Path.GetDirectoryName(filename);
                this.LoadData(xdoc.DocumentElement, directoryPath, nsManager);
            }
        }

        /// <summary>
        /// A missing element yields DateTimeOffset.MinValue. The "type" attribute defaults to
        /// LOCAL. LOCAL, compared ignoring case, builds the offset from the value's Kind, which
        /// gives the machine's local offset unless the value is UTC. Any other attribute value
        /// fixes the offset at zero.
        /// </summary>
        private static DateTimeOffset ReadDateTime(XmlNode parentNode, string elemenName, XmlNamespaceManager nsManager)
        {
            XmlNode node = parentNode.SelectSingleNode(elemenName, nsManager);
            if (node != null)
            {
                DateTime value = mpnXmlDocUtils.GetTextValue<DateTime>(node as XmlElement, DateTime.MinValue);
                string timeSpan = mpnXmlDocUtils.GetAttributeValue(node, "type", "LOCAL");
                if (timeSpan.Equals("LOCAL", System.StringComparison.OrdinalIgnoreCase))
                { return new DateTimeOffset(value); }
                else
                { return new DateTimeOffset(value, new TimeSpan(0, 0, 0)); }
            }
            return DateTimeOffset.MinValue;
        }

        public string Filename { get; private set; }
        public string DeviceFilename { get; private set; }
        public string JobName { get; private set; }
        public DateTimeOffset StartDate { get; set; }
        public DateTimeOffset EndDate { get; set; }
        public string GrowerName { get; set; }
        public string FarmName { get; set; }
        public string FieldName { get; set; }
        /// <summary>
        /// Example: grower G, farm F, field X and job J give "G-F-X: J".
        /// </summary>
        internal string DiagnosticIdentifier { get { return String.Format("{0}-{1}-{2}: {3}", this.GrowerName, this.FarmName, this.FieldName, this.JobName); } }

        public Implements Implements { get; private set; }
        public AvpRegions Regions { get; private set; }


        /// <summary>
        /// Implement keys are zero-based positions as strings, "0", "1" and so on, in document
        /// order. ImplementSegment keys are built on these.
        /// </summary>
        private void LoadData(XmlNode parentNode, string directoryPath, XmlNamespaceManager nsManager)
        {
            XmlNode node = parentNode.SelectSingleNode("d:Implements", nsManager);
            int index = 0;
            foreach (XmlNode implementNode in node)
            {
                Implement implement = new Implement((index++).ToString(), implementNode, directoryPath, nsManager, this);
                this.Implements.Add(implement);
                this.Regions.CreateSegmentsFromImplement(implement, implementNode, nsManager);
            }
        }
    }
}
