/*
 * Turns the guidance patterns of one ISO guidance group into rows of a resource dataset, tied to
 * the group's customer, farm and field. The constructor stores those three and fills GuidanceData
 * at once through LoadGuidancePatterns, so the data is ready when a reader merges it. Each pattern
 * is rebuilt from its line string points, taking east as x and north as y, in a shape chosen by
 * its pattern type. It is then stored as a row with its grower and field keys.
 */
using System;
using System.Collections.Generic;
using log4net;
using GeoAPI.Geometries;
using TorraNor.LandeFen.CardManager;
using TorraNor.LandeFen.CardManager.ISO.TaskData;
using TorraNor.FieldOps;
using TorraNor.GIS;
using TorraNor.GIS.Factories;
using TorraNor.GIS.GuidancePatterns;
using TorraNor.Resource.Data;
using TorraNor.Utilities.Logging;
using TorraNor.Utilities.UI;
using System.Reflection;

namespace TorraNor.LandeFen.CardManagers.ISO
{
    public class ResourcesCardFile : mpnCardFile
    {
        #region Constructors

        public ResourcesCardFile(string key, GuidanceGroup group, Customer grower, Farm farm, PartField field)
            : base(key)
        {
            Grower = grower;
            Farm = farm;
            Field = field;
            GuidanceData = new mpnResourceDataSet();
            // Loading runs in the constructor, so GuidanceData is complete once the object exists;
            // load errors are logged, not thrown.
            LoadGuidancePatterns(GuidanceData, group);
        }

        #endregion

        #region Public Properties

        public Customer Grower { get; private set; }
        public Farm Farm { get; private set; }
        public PartField Field { get; private set; }

        public mpnResourceDataSet GuidanceData { get; private set; }

        #endregion

        #region Public Methods

        /// <summary>
        /// Any exception stops the whole loop, so patterns after the failing one are skipped while
        /// rows already added stay in the dataset.
        /// </summary>
        internal void LoadGuidancePatterns(mpnResourceDataSet resources, GuidanceGroup group)
        {
            try
            {
                foreach (GuidancePattern pattern in group.GuidancePatterns)
                {
                    mpnGuidancePattern guidancePattern = null;

                    // AB uses the first two points as A and B; any further points are ignored.
                    if (pattern.GuidancePatternType == mpnGuidancePatternType.AB)
                    {
                        IPoint pointA = mpnGeometryFactory.CreatePoint(pattern.LineString.Points[0].PointEast, pattern.LineString.Points[0].PointNorth);

                        IPoint pointB = mpnGeometryFactory.CreatePoint(pattern.LineString.Points[1].PointEast, pattern.LineString.Points[1].PointNorth);

                        guidancePattern = new mpnABGuidancePattern(pointA, pointB);
                    }


                    else if (pattern.GuidancePatternType == mpnGuidancePatternType.APlus)
                    {
                        IPoint pointA = mpnGeometryFactory.CreatePoint(pattern.LineString.Points[0].PointEast, pattern.LineString.Points[0].PointNorth);
                        // A-plus takes only the first point, together with the heading stored on
                        // the pattern.
                        guidancePattern = new mpnAPlusGuidancePattern(pointA, pattern.GuidancePatternHeading);
                    }

                    else if (pattern.GuidancePatternType == mpnGuidancePatternType.Pivot)
                    {
                        mpnPivotGuidancePattern pivotPattern = new mpnPivotGuidancePattern();

                        pivotPattern.Center = mpnGeometryFactory.CreatePoint(pattern.LineString.Points[0].PointEast, pattern.LineString.Points[0].PointNorth);

                        // The center is always the first point; A and B are set only when exactly
                        // three points are given, otherwise they stay unset.
                        if (pattern.LineString.Points.Count == 3)
                        {
                            pivotPattern.A = mpnGeometryFactory.CreatePoint(pattern.LineString.Points[1].PointEast, pattern.LineString.Points[1].PointNorth);
                            pivotPattern.B = mpnGeometryFactory.CreatePoint(pattern.LineString.Points[2].PointEast, pattern.LineString.Points[2].PointNorth);
                        }

                        pivotPattern.Radius = pattern.GuidancePatternRadius / 1000d; //radius is in mm, we want meters
                        pivotPattern.Options = pattern.GuidancePatternOptions;

                        guidancePattern = pivotPattern;
                    }

                    else if (pattern.GuidancePatternType == mpnGuidancePatternType.Curve)
                    {
                        mpnCurveGuidancePattern cgp = new mpnCurveGuidancePattern();

                        List<ICoordinate> coordinates = new List<ICoordinate>();

                        // Curve keeps every point, in order, as one line string.
                        for (int i = 0; i < pattern.LineString.Points.Count; i++)
                        {
                            ICoordinate coordinate = mpnGeometryFactory.CreateCoordinate(pattern.LineString.Points[i].PointEast, pattern.LineString.Points[i].PointNorth);
                            coordinates.Add(coordinate);
                        }

                        cgp.Curve = mpnGeometryFactory.CreateLineStringFromCoordinates(coordinates);

                        guidancePattern = cgp;
                    }

                    else if (pattern.GuidancePatternType == mpnGuidancePatternType.Spiral)
                    {
                        mpnSpiralGuidancePattern spiral = new mpnSpiralGuidancePattern();

                        List<ICoordinate> coordinates = new List<ICoordinate>();

                        // Spiral is built the same way as the curve, from every point in order.
                        for (int i = 0; i < pattern.LineString.Points.Count; i++)
                        {
                            ICoordinate coordinate = mpnGeometryFactory.CreateCoordinate(pattern.LineString.Points[i].PointEast, pattern.LineString.Points[i].PointNorth);
                            coordinates.Add(coordinate);
                        }

                        spiral.Spiral = mpnGeometryFactory.CreateLineStringFromCoordinates(coordinates);

                        guidancePattern = spiral;
                    }
                    else
                    {
                        // Unknown types are logged at info level and produce no row.
                        logger.Info(string.Format("Unknown Guidance Pattern type in {0} Card Manager: LoadGuidancePatterns - {1} : {2}", Name, pattern.GuidancePatternDesignator, pattern.GuidancePatternType.ToString()), mpnLogMsgType.None, null);
                    }

                    if (guidancePattern != null)
                    {
                        guidancePattern.Name = pattern.GuidancePatternDesignator;
                        guidancePattern.Propagation = pattern.GuidancePatternPropagationDirection;

                        // Resource rows for the grower, farm and field are fetched by their
                        // designators; the grower and field rows supply the keys stored on the
                        // pattern row.
                        mpnResourceDataSet.BusinessRow grower = GetOrAddBusinessResource(resources, Grower.CustomerDesignator);
                        mpnResourceDataSet.FarmRow farm = GetOrAddFarmResource(resources, Grower.CustomerDesignator, Farm.FarmDesignator);
                        mpnResourceDataSet.FieldRow field = GetOrAddFieldResource(resources, Grower.CustomerDesignator, Farm.FarmDesignator, Field.PartfieldDesignator);

                        Guid growerKey = Grower == null ? Guid.Empty : grower.Key;
                        Guid fieldKey = field == null ? Guid.Empty : field.Key;

                        // Each row gets a fresh Guid, so it is never matched to an earlier row by
                        // key.
                        var row = resources.GuidancePattern.AddGuidancePatternRow(Guid.NewGuid(), guidancePattern.Name);
                        row.OwnerDomainKey = growerKey;
                        row.Source = "ISO TaskData";
                        row.RelatedDomainKey = fieldKey;
                        row.GuidancePattern = guidancePattern;
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error("Failed to Load ISO Guidance Pattern: " + ex.Message, ex);
            }
        }




        #endregion

        #region Private Fields

        /// <summary>
        /// Logger shared by all instances, named after this class.
        /// </summary>
        private static readonly ILog logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        #endregion
    }
}
