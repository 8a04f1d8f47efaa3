/*
 * Groups implement segments read from XML into regions, one region per segment ID, and writes the
 * collection out as indented JSON. CreateSegmentsFromImplement walks each d:Segment under an
 * implement node, finds or creates the region for its ID, and adds an ImplementSegment that has a
 * product and a key not already in that region. GetImplementSegment then searches the regions in
 * insertion order. ToJsonFile writes ToJson's output to a given path, or by default to a Raven
 * folder under My Documents.
 */
using TorraNor.LandeFen.CardManager;
using TorraNor.Utilities.Xml;
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Xml;

namespace TorraNor.LandeFen.CardManagers.Raven
{
    internal class AvpRegions : KeyedCollection<string, AvpRegion>
    {
        #region Public Methods

        protected override string GetKeyForItem(AvpRegion item)
        {
            // The segment ID is the collection key, so a second region with the same ID cannot be
            // added.
            return item.SegmentID;
        }

        public ImplementSegment GetImplementSegment(string segID, string impID)
        {
            // The first match across all regions wins; null means no region holds that segment and
            // implement pair.
            foreach (AvpRegion region in this)
            {
                ImplementSegment s = region.ImplementSegments.FindBySegmentAndImplementID(segID, impID);
                if (s != null)
                {
                    return s;
                }
            }

            return null;
        }

        public void CreateSegmentsFromImplement(Implement implement, XmlNode implementNode, XmlNamespaceManager nsManager)
        {
            var segmentFormatTag = implementNode.SelectSingleNode("d:tabFormat", nsManager);
            // Every segment of this implement gets the same SegmentFormat node list.
            var segmentFormatNodeList = segmentFormatTag.SelectNodes("d:SegmentFormat", nsManager);
            var segmentNodeList = implementNode.SelectNodes("d:Segment", nsManager);
            foreach (XmlNode segmentNode in segmentNodeList)
            {
                var segID = mpnXmlDocUtils.GetAttributeValue(segmentNode, "ID", "");
                AvpRegion region;
                // Looking up first avoids the exception KeyedCollection.Add throws on a duplicate
                // key.
                if (Contains(segID))
                {
                    region = this[segID];
                }
                else
                {
                    region = new AvpRegion(segID);
                    Add(region);
                }

                var r = new ImplementSegment(segID, implement, nsManager, segmentNode, segmentFormatNodeList);
                // A region stays in the collection even when none of its segments pass this check.
                if ((!region.ImplementSegments.Contains(r.Key)) && r.HasProduct)
                {
                    region.ImplementSegments.Add(r);
                }
            }
        }

        public string ToJson()
        {
            Newtonsoft.Json.JsonSerializerSettings seting = new Newtonsoft.Json.JsonSerializerSettings();
            // Ignoring reference loops stops serialization from throwing when an object graph
            // refers back to itself.
            seting.ReferenceLoopHandling = Newtonsoft.Json.ReferenceLoopHandling.Ignore;
            return Newtonsoft.Json.JsonConvert.SerializeObject(this, Newtonsoft.Json.Formatting.Indented, seting);
        }

        public void ToJsonFile()
        {
            string file = Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                "Raven"), "AdvSegments.json");
            ToJsonFile(file);
        }

        public void ToJsonFile(string filename)
        {
            // CreateDirectory returns quietly if the folder exists, and WriteAllText overwrites
            // any existing file.
            Directory.CreateDirectory(Path.GetDirectoryName(filename));
            File.WriteAllText(filename, ToJson());
        }

        #endregion Public Methods
    }

    internal class AvpRegion
    {
        #region Public Constructors

        public AvpRegion(string segmentID)
        {
            SegmentID = segmentID;
            ImplementSegments = new ImplementSegments();
        }

        #endregion Public Constructors

        #region Public Properties

        public string SegmentID { get; private set; }

        public ImplementSegments ImplementSegments { get; private set; }

        #endregion Public Properties
    }
}
