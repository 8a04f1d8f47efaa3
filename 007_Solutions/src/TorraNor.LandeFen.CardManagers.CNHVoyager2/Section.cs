/*
 * Locates one node of a CNH V2 dataset sample and reads its attributes and enabled state. Depth 1
 * means the top-level section at Index. Depth 2 means the subsection at Index under section
 * ParentIndex. Any other depth falls back to the sample itself. Every public method resolves the
 * node through this same depth switch, so one Section can be applied to each sample of its dataset
 * in turn.
 */
using System;
using CNHVoyager2;

namespace TorraNor.LandeFen.CardManagers.CNHVoyager2
{
    internal class Section
    {
        public Section(int dataSetID, int depth, int index, int? parentIndex = null)
        {
            Depth = depth;
            // A missing parent index is stored as 0; only the depth 2 lookup reads it.
            ParentIndex = parentIndex ?? 0;
            Index = index;
            DataSetID = dataSetID;
        }

        public int Depth { get; private set; }
        public int ParentIndex { get; private set; }
        public int Index { get; private set; }
        public int DataSetID { get; private set; }

        public ICNHV2Attribute GetAttribute(ICNHV2DatasetSample sample, CNHV2AttributeType attributeType)
        {
            ICNHV2Attribute attribute = null;
            // Returns null when the attribute type is not in the resolved node's collection.
            return GetAttributeCollection(sample).IsAttributeInColl(attributeType, out attribute)
                       ? attribute
                       : null;
        }

        public double? GetAttributeValue(ICNHV2DatasetSample sample, CNHV2AttributeType attributeType)
        {
            var attribute = GetAttribute(sample, attributeType);
            // Null covers both an absent attribute and one present with IsValid false, so callers
            // cannot tell the two apart.
            return attribute != null && attribute.IsValid ? (double?)attribute.Value : null;
        }

        public bool GetIsSectionEnabled(ICNHV2DatasetSample sample)
        {
            if (Depth == 1) return GetSection(sample).SectionStatus != CNHV2SectionStatus.eCNHV2SectionDisabled;
            if (Depth == 2) return GetSubSection(sample).SectionStatus != CNHV2SectionStatus.eCNHV2SectionDisabled;

            // Below or above the section levels there is no section status, so the sample's work
            // status decides instead: only eCNHV2WorkStatusWorking counts as enabled.
            return sample.WorkStatus == CNHV2WorkStatusType.eCNHV2WorkStatusWorking;
        }

        private ICNHV2SampleSection GetSection(ICNHV2DatasetSample sample)
        {
            return sample.SampleSectionCollection.Entry(Index);
        }

        private ICNHV2SampleSubSection GetSubSection(ICNHV2DatasetSample sample)
        {
            // The subsection is found in two steps: section ParentIndex first, then entry Index
            // inside that section's subsection collection.
            return sample.SampleSectionCollection.Entry(ParentIndex).SampleSubSectionCollection.Entry(Index);
        }

        private ICNHV2AttributeColl GetAttributeCollection(ICNHV2DatasetSample sample)
        {
            if (Depth == 1) return GetSection(sample).AttributeCollection;
            if (Depth == 2) return GetSubSection(sample).AttributeCollection;

            return sample.AttributeCollection;
        }
    }
}
