// Stand-in for the LandeFen host: TorraNor.LandeFen.CardManager.Exporter variety layers, the variety locator maps of an export request (which variety was planted where on a field) and what a writer made of them.
using System;
using System.Collections.Generic;
using TorraNor.GIS.Data;

namespace TorraNor.LandeFen.CardManager.Exporter
{
    public partial class Export
    {
        public List<VarietyLayer> VarietyLayers { get; } = new List<VarietyLayer>();
    }

    /// <summary>A field's variety zones: features with a "Variety" column holding the key of a variety product.</summary>
    public class VarietyLayer
    {
        public Guid FieldKey { get; set; }
        public Field Field { get; set; }
        public mpnGISFeatureSet SourceFeatureSet { get; set; }
        /// <summary>0 for the writer's cell size.</summary>
        public double DesiredCellSizeInMeters { get; set; }
        public VarietyLocatorOutput Output { get; set; }
    }

    /// <summary>The cells a writer made of a variety layer, and the card folder they went to.</summary>
    public class VarietyLocatorOutput
    {
        public VarietyLocatorOutput(mpnGISFeatureSet featureSet, string outputPath)
        {
            FeatureSet = featureSet;
            OutputPath = outputPath;
        }

        public mpnGISFeatureSet FeatureSet { get; }
        public string OutputPath { get; }
    }
}
