/*
 * Keeps at most one section per ID in a dictionary. Adding a section whose ID already exists keeps
 * the larger width and the larger offset. Overlaps reports whether any given ID is present, and
 * UnionWith merges another set section by section.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TorraNor.LandeFen.CardManagers.Deere
{
    public class SectionSet
    {
        /// <summary>
        /// Keyed by section ID, and each ID holds one merged entry.
        /// </summary>
        private readonly Dictionary<int, Section> sections = new Dictionary<int, Section>();

        /// <summary>
        /// Section indexes are 1 based
        /// </summary>
        public SectionSet(Section firstSection = null)
        {
            if (firstSection != null)
            {
                AddSection(firstSection);
            }
        }

        /// <summary>
        /// Section indexes are 1 based
        /// </summary>
        public SectionSet(IEnumerable<Section> sections)
        {
            if (sections != null)
            {
                AddSections(sections);
            }
        }

        public SectionSet(int sectionID, double width, double lateralOffset = 0) : this(new Section(sectionID, width, lateralOffset)) { }

        /// <summary>
        /// Section indexes are 1 based
        /// </summary>
        public void AddSection(int id, double width, int lateralOffset = 0)
        {
            AddSection(new Section(id, width, lateralOffset));
        }

        public void AddSection(Section section)
        {
            // A duplicate ID keeps the larger width and the larger offset. Existing (3, 2) plus
            // new (5, 1) becomes (5, 2). New (5, 3) replaces the entry as it stands. New (2, 1) is
            // ignored.
            if (sections.TryGetValue(section.ID, out var existing))
            {
                if (section.Width > existing.Width || section.LateralOffset > existing.LateralOffset)
                {
                    if (section.Width >= existing.Width && section.LateralOffset >= existing.LateralOffset)
                    {
                        sections[section.ID] = section;
                    }
                    else // Neither width nor offset are guaranteed to be > than the existing values
                    {
                        sections[section.ID] = new Section(section.ID, Math.Max(section.Width, existing.Width), Math.Max(section.LateralOffset, existing.LateralOffset));
                    }
                }
            }
            else
            {
                sections.Add(section.ID, section);
            }
        }

        public void AddSections(IEnumerable<Section> sections)
        {
            foreach (var section in sections)
            {
                AddSection(section);
            }
        }

        public bool Overlaps(IEnumerable<int> sectionIDs)
        {
            // Returns false for an empty ID list.
            return sectionIDs.Any(sections.ContainsKey);
        }

        /// <summary>
        /// Section indexes are 1 based
        /// </summary>
        public IEnumerable<int> SectionIDs => sections.Keys;

        /// <summary>
        /// Enumerates in dictionary order, not by ID.
        /// </summary>
        public IEnumerable<Section> Sections => sections.Values;

        /// <summary>
        /// Section indexes are 1 based
        /// </summary>
        public Section this[int sectionID] => sections[sectionID];

        /// <summary>
        /// Section indexes are 1 based
        /// </summary>
        public void UnionWith(SectionSet other)
        {
            // Goes through AddSection, so shared IDs merge by maximum width and maximum offset.
            foreach(var section in other.Sections)
            {
                AddSection(section);
            }
        }
    }
}
