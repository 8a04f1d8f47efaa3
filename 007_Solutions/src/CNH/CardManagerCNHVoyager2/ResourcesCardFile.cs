/*
 * Turns one CNH Voyager 2 guidance pattern, with the farm and field it belongs to, into a resource
 * data set. The constructor records the grower, farm and field names. LoadGuidancePatterns then
 * converts the pattern's points into an AB, pivot, curve or spiral pattern and adds it to
 * GuidanceData, together with business, farm and field rows. Errors are logged, not thrown.
 */
using System;
using System.Collections.Generic;
using log4net;
using TorraNor.LandeFen.CardManager;
using TorraNor.Geometry;
using TorraNor.GIS.GuidancePatterns;
using TorraNor.Resource.Data;
using CNHVoyager2;

namespace TorraNor.LandeFen.CardManagers.CNHVoyager2
{
	/// <summary>
	/// Summary description for ResourcesCardFile.
	/// </summary>
	public class ResourcesCardFile : mpnCardFile
	{
		#region Constructors

		/// <summary>
		/// Constructor for Grower / Farm / Field level file
		/// </summary>
		public ResourcesCardFile
		(	string key
        , ICNHV2Guidance pattern
        , ICNHV2Farm farm
		, ICNHV2Field field
		, mpnCardReader reader
		) : base(key, reader)
		{
            // These must be set before LoadGuidancePatterns runs, since it reads Grower, Farm and
            // Field to find or add the owning resource rows.
            Grower = farm.GrowerName;
            Farm = farm.Name;
            Field = field.Name;

            GuidanceData = new mpnResourceDataSet();
            LoadGuidancePatterns(GuidanceData, pattern);
		}

		#endregion

		#region Public Properties

		/// <summary>
		/// Gets the Guidance data set.
		/// </summary>
		public mpnResourceDataSet GuidanceData { get; private set; }

		#endregion

		#region Private Members

		/// <summary>
		/// LoadGuidancePatterns()
		/// </summary>
		/// <param name="resources"></param>
		/// <param name="cnhPattern"></param>
		internal void LoadGuidancePatterns(mpnResourceDataSet resources, ICNHV2Guidance cnhPattern)
		{
			try
			{
				mpnGuidancePattern guidancePattern = null;
				ICNHV2SpatialPointColl ptColl = cnhPattern.SpatialPointCollection;

				// AB lines take the first two points as A and B, and pivots are built from the
				// first three; each point is created with longitude as its first coordinate.
				if (cnhPattern.SwathType == CNHV2SwathType.CNHV2SwathTypeAB)
				{
					mpnPoint pointA = mpnGeometry.CreatePoint(ptColl.Entry(0).Longitude, ptColl.Entry(0).Latitude, null);
					mpnPoint pointB = mpnGeometry.CreatePoint(ptColl.Entry(1).Longitude, ptColl.Entry(1).Latitude, null);

					guidancePattern = new mpnABGuidancePattern(pointA, pointB);
				}
				else if (cnhPattern.SwathType == CNHV2SwathType.CNHV2SwathTypePivot)
				{
					mpnPoint pointA = mpnGeometry.CreatePoint(ptColl.Entry(0).Longitude, ptColl.Entry(0).Latitude, null);
					mpnPoint pointB = mpnGeometry.CreatePoint(ptColl.Entry(1).Longitude, ptColl.Entry(1).Latitude, null);
					mpnPoint pointC = mpnGeometry.CreatePoint(ptColl.Entry(2).Longitude, ptColl.Entry(2).Latitude, null);

					guidancePattern = mpnPivotGuidancePattern.CreateFromThreePoints(pointA, pointB, pointC);
				}
				else if (cnhPattern.SwathType == CNHV2SwathType.CNHV2SwathTypeCurve)
				{
					// Curves and spirals keep every point, in collection order, as one line
					// string.
					var cp = new mpnCurveGuidancePattern();
					var pts = new List<mpnPoint>();

					for (int j = 0; j < ptColl.Count; j++)
					{
						mpnPoint pointA = mpnGeometry.CreatePoint(ptColl.Entry(j).Longitude, ptColl.Entry(j).Latitude, null);
						pts.Add(pointA);
					}

					cp.Curve = mpnGeometry.CreateLineString(pts);
					guidancePattern = cp;
				}
				else if (cnhPattern.SwathType == CNHV2SwathType.CNHV2SwathTypeSpirial)
				{
					var sp = new mpnSpiralGuidancePattern();
					var pts = new List<mpnPoint>();

					for (int j = 0; j < ptColl.Count; j++)
					{
						mpnPoint pointA = mpnGeometry.CreatePoint(ptColl.Entry(j).Longitude, ptColl.Entry(j).Latitude, null);
						pts.Add(pointA);
					}

					sp.Spiral = mpnGeometry.CreateLineString(pts);
					guidancePattern = sp;
				}
				else
				{
					// Other swath types are logged at Info level and produce no pattern, so
					// nothing is added to the data set.
					_logger.Info(string.Format
						("Unknown Guidance Pattern type in {0} Card Manager: LoadGuidancePatterns - {1} : {2}"
						, this.Name, cnhPattern.Name, cnhPattern.SwathType.ToString()));
				}

				if (guidancePattern != null)
				{
					guidancePattern.Name = cnhPattern.Name;
					// Business and farm rows are found or added first so the field row has its
					// parents. The business row's key becomes the pattern's owner and the field
					// row's key its related domain, each falling back to an empty GUID when the
					// row is null.
					mpnResourceDataSet.BusinessRow businessRow = GetOrAddBusinessResource(resources, Grower);
					GetOrAddFarmResource(resources, Grower, Farm);
					mpnResourceDataSet.FieldRow fieldRow = GetOrAddFieldResource(resources, Grower, Farm, Field);
					Guid ownerKey = (businessRow != null) ? businessRow.Key : Guid.Empty;
					Guid relationKey = (fieldRow != null) ? fieldRow.Key : Guid.Empty;
					// Each call adds a new row under a fresh key, so loading the same pattern
					// twice gives two rows.
					var guidance = resources.GuidancePattern.AddGuidancePatternRow(Guid.NewGuid(), guidancePattern.Name);
					guidance.OwnerDomainKey = ownerKey;
					guidance.Source = "CNH Voyager 2";
					guidance.RelatedDomainKey = relationKey;
					guidance.GuidancePattern = guidancePattern;
					
				}
			}
			catch (Exception initException)
            {
                // Any failure is logged and swallowed, so the constructor still completes, keeping
                // whatever rows were added before the failure.
                _logger.Error("Failed to Load CNH Guidance Pattern: " + initException.Message, initException);
			}
        }

        #endregion
        #region Static Members

        #region Private Fields

        private static readonly ILog _logger = LogManager.GetLogger("CNHVoyager2." + System.Reflection.MethodInfo.GetCurrentMethod().DeclaringType.Name);

        #endregion

        #endregion
	}
}
