/*
 * Reads guidance lines from a swath shapefile into a resource data set and files them under a
 * grower, farm and field taken from the file's path. The constructor splits the path, treats the
 * file's folder as the field, its parent as the farm and the next folder up as the grower, then
 * calls LoadGuidancePatterns. That method turns two-point lines into AB patterns and longer lines
 * into curve patterns, skipping names that contain "delete".
 */
using TorraNor.LandeFen.CardManager;
using TorraNor.GIS.Data;
using TorraNor.GIS.DataProviders.Shapefile;
using TorraNor.GIS.GuidancePatterns;
using TorraNor.Resource.Data;
using TorraNor.Utilities;
using TorraNor.Utilities.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using log4net;
using System.IO;

namespace TorraNor.LandeFen.CardManagers.Trimble
{
    public class ResourcesCardFile : mpnCardFile
    {
        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        public ResourcesCardFile(string key, string swathFile, mpnCardReader reader)
            : base(key, reader)
        {
            // Segments are pushed in path order, so pops return them from the end: file name
            // first, then field, farm and grower. More than five segments are needed; for example
            // root/data/G1/F1/North/swath.shp has six, giving field North, farm F1 and grower G1.
            var fields = new Stack<string>(swathFile.Split(Path.DirectorySeparatorChar));
            if (fields.Count > 5)
            {
                fields.Pop();
                Field = fields.Pop();
                Farm = fields.Pop();
                Grower = fields.Pop();
            }
            else
            {
                throw new ApplicationException("Unable to parse Trimble directory structure.");
            }

            GuidanceData = new mpnResourceDataSet();
            LoadGuidancePatterns(GuidanceData, swathFile);
        }

        public mpnResourceDataSet GuidanceData { get; private set; }

        internal void LoadGuidancePatterns(mpnResourceDataSet resources, string swathFile)
        {
            // Any failure while reading is logged and not rethrown, so patterns added before it
            // stay in resources.
            try
            {
                using (var features = mpnShapefileReader.ReadIntoGISVectorFeatureSet(swathFile))
                {
                    foreach (var feature in features)
                    {
                        mpnGuidancePattern gp = null;

                        if (feature.Geometry is TorraNor.Geometry.mpnCurve)
                        {
                            var curve = feature.Geometry as TorraNor.Geometry.mpnLineString;
                            // Two points make an AB line from the start and end points, more
                            // points make a curve pattern, and fewer than two make none.
                            if (curve.Count == 2)
                            {
                                var p1 = TorraNor.Geometry.mpnGeometry.CreatePoint(curve.StartPoint.Longitude, curve.StartPoint.Latitude);
                                var p2 = TorraNor.Geometry.mpnGeometry.CreatePoint(curve.EndPoint.Longitude, curve.EndPoint.Latitude);
                                gp = new mpnABGuidancePattern(p1, p2);
                            }
                            else if (curve.Count > 2)
                            {
                                gp = new mpnCurveGuidancePattern() { Curve = curve };
                            }
                        }

                        if (gp != null)
                        {
                            gp.Name = feature["Name"].ToString();
                            // Names containing "delete" in any letter case are skipped without
                            // logging.
                            if (!gp.Name.ToLower().Contains("delete"))
                            {
                                // Business, farm and field resources are looked up or added only
                                // for kept patterns; a null result leaves Guid.Empty as the key.
                                var business = mpnCardFile.GetOrAddBusinessResource(resources, Grower);
                                var farm = mpnCardFile.GetOrAddFarmResource(resources, Grower, Farm);
                                var field = mpnCardFile.GetOrAddFieldResource(resources, Grower, Farm, Field);
                                var businessKey = business?.Key ?? Guid.Empty;
                                var fieldKey = field?.Key ?? Guid.Empty;

                                var r = resources.GuidancePattern.AddGuidancePatternRow(Guid.NewGuid(), gp.Name);
                                r.OwnerDomainKey = businessKey;
                                r.Source = "Trimble";
                                r.RelatedDomainKey = fieldKey;
                                r.GuidancePattern = gp;
                            }
                        }
                        else
                        {
                            // Reached for any non-curve geometry or a curve of fewer than two
                            // points; such features are only logged.
                            mpnILogExtensions.Info(_logger, $"Unknown Guidance Pattern type in {Name} Card Manager: LoadGuidancePatterns - {feature["Name"].ToString()}");
                        }
                        
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error($"Failed to Load Trimble Guidance Pattern: {ex.Message}", ex);
            }
        }
    }
}
