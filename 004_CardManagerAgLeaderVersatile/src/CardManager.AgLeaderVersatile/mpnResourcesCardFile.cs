/*
 * Converts one guidance pattern read from an AgLeader Versa data file into a guidance-pattern row
 * of a resource data set. ResourcesCardReader creates one of these card files per pattern and
 * passes in the repository that was filled from the same source file. LoadGuidancePatterns builds
 * the geometry according to the pattern's data type. It then walks field, farm and business
 * through that repository to find owner and related keys, and adds one row. Any failure is logged
 * and swallowed, so ReadSetupCore's loop over the card files carries on with the next pattern.
 */
using System;
using System.IO;
using TorraNor.LandeFen.CardManager;
using TorraNor.Geometry;
using TorraNor.GIS.GuidancePatterns;
using TorraNor.Resource.Data;
using log4net;
using System.Reflection;
using AgLeader.VersaComponent;
using AgLeader.VersaComponent.BaseTypes;
using TorraNor.Utilities.Logging;

namespace TorraNor.LandeFen.CardManagers.AgLeaderVersatile
{

    public class ResourcesCardFile : mpnCardFile
    {
        /// <summary>
        /// The base key is the pattern's FileGuid string, so each pattern is its own card file.
        /// Name comes from the source file, so every pattern from one file shares a Name. New card
        /// files start selected.
        /// </summary>
        public ResourcesCardFile(FileInfo fileInfo, 
            AgLVPatternFile agLeaderFile,
            AgLVRepository repository,
            mpnCardReader reader) : base(agLeaderFile.FileGuid.ToString(), reader)
        {
            FileInfo = fileInfo;
            FullPath = FileInfo.FullName;
            Selected = true;
            Name = Path.GetFileNameWithoutExtension(FullPath);
            AgLeaderPatternFile = agLeaderFile;
            Repository = repository;

        }

        /// <summary>
        /// The source file on disk, shared by every pattern read from it.
        /// </summary>
        internal FileInfo FileInfo { get; }

        /// <summary>
        /// Repository filled from the same source file; FindObject resolves farm and grower ids
        /// through it.
        /// </summary>
        private AgLVRepository Repository { get; set; }


        /// <summary>
        /// True when a source file was given.
        /// </summary>
        internal bool IsValid => this.FileInfo != null;

        protected AgLVPatternFile AgLeaderPatternFile { get; set; }


        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);


        /// <summary>
        /// Appends at most one GuidancePattern row to resources per call, plus any business, farm
        /// and field rows it needs; returns nothing and never throws.
        /// </summary>
        internal void LoadGuidancePatterns(mpnResourceDataSet resources)
        {
            try
            {
                // Stays null when the pattern type is unknown, and then no row is added.
                mpnGuidancePattern patternPolygon = null;


                if(AgLeaderPatternFile.PatternData is AgLVPatternDataABLine)
                {
                    AgLVPatternDataABLine data = (AgLVPatternDataABLine)AgLeaderPatternFile.PatternData;

                    // CreatePoint takes longitude first, so X is longitude and Y is latitude.
                    mpnPoint pointA = mpnGeometry.CreatePoint(data.PointA.Longitude, data.PointA.Latitude);
                    mpnPoint pointB = mpnGeometry.CreatePoint(data.PointB.Longitude, data.PointB.Latitude);

                    patternPolygon = new mpnABGuidancePattern(pointA, pointB);
                    patternPolygon.Name = this.AgLeaderPatternFile.Description;
                   

                }
                else if (AgLeaderPatternFile.PatternData is AgLVPatternDataPivot)
                {
                    AgLVPatternDataPivot data = (AgLVPatternDataPivot)AgLeaderPatternFile.PatternData;

                    mpnPoint pointA = mpnGeometry.CreatePoint(data.PointA.Longitude, data.PointA.Latitude);
                    mpnPoint pointB = mpnGeometry.CreatePoint(data.PointB.Longitude, data.PointB.Latitude);
                    mpnPoint center = mpnGeometry.CreatePoint(data.Center.Longitude, data.Center.Latitude);
                    
                    var pp = new mpnPivotGuidancePattern() { A = pointA, B = pointB, Center =  center, Radius = data.Radius };
                    pp.Name = this.AgLeaderPatternFile.Description;
                    // Only the three listed directions carry over; any other value becomes None.
                    switch (data.PivotDirection)
                    {
                        case AgLVPatternPivotDirection.Clockwise:
                            pp.Options = mpnGuidancePatternOption.Clockwise;
                            break;
                        case AgLVPatternPivotDirection.Counterclockwise:
                            pp.Options = mpnGuidancePatternOption.Counterclockwise;
                            break;
                        case AgLVPatternPivotDirection.CCWAvoidObstacle:
                            pp.Options = mpnGuidancePatternOption.CCWAvoidObstacle;
                            break;
                        default:
                            pp.Options = mpnGuidancePatternOption.None;
                            break;
                    }
                    patternPolygon = pp;

                }
                else if (AgLeaderPatternFile.PatternData is AgLVPatternDataCurve)
                {
                    AgLVPatternDataCurve data = (AgLVPatternDataCurve)AgLeaderPatternFile.PatternData;

                    mpnCurveGuidancePattern pp = new mpnCurveGuidancePattern();
                    var list = new System.Collections.Generic.List<mpnPoint>();
                    // Vertices keep the file's point order, so the curve runs in recorded order.
                    for (int i = 0; i < data.PointList.Count; i++)
                    {
                        mpnPoint pp1 = mpnGeometry.CreatePoint(data.PointList[i].Longitude, data.PointList[i].Latitude);
                        list.Add(pp1);
                    }
                    pp.Curve = mpnGeometry.CreateLineString(list);
                    pp.Name = this.AgLeaderPatternFile.Description;
                    patternPolygon = pp;
                }
                else
                {
                    // Unknown types are logged at Info level and produce no row.
                    _logger.Info(string.Format("Unknown Guidance Pattern type in {0} Card Manager: LoadGuidancePatterns - {1} : {2}", this.Name, this.AgLeaderPatternFile.Description, this.AgLeaderPatternFile.DepObjectType.ToString()), default(mpnLogMsgType), null);
                }

                if(patternPolygon != null)
                {
                    AgLVObjMgmtField field = null;
                    AgLVObjMgmtFarm farm = null;
                    AgLVObjMgmtBusiness business = null;

                    mpnResourceDataSet.BusinessRow businessRecord = null;
                    mpnResourceDataSet.FieldRow fieldRecord = null;

                    // Only patterns that depend on a Field get a field; all others end with
                    // Guid.Empty keys.
                    if(this.AgLeaderPatternFile.DepObjectType == AgLVObjectType.Field)
                    {
                        field = this.AgLeaderPatternFile.FieldObject;  
                    }

                    if(field != null)
                    {
                        // Resolution runs field to farm through FarmID, then farm to business
                        // through GrowerID. Resource rows are created only when both lookups
                        // return an object.
                        AgLVObjBase farmObj = Repository.FindObject(field.FarmID, false);
                        if (farmObj != null)
                        {

                            farm = farmObj as AgLVObjMgmtFarm;

                            AgLVObjBase businessObj = Repository.FindObject(farm.GrowerID, false);
                            if (businessObj != null)
                            {
                                business = businessObj as AgLVObjMgmtBusiness;
                                // The business, farm and field rows are found or added by the name
                                // path business, farm, field. Only the business and field rows are
                                // kept, to supply keys.
                                businessRecord = GetOrAddBusinessResource(resources, business.Name);
                                GetOrAddFarmResource(resources, business.Name, farm.Name);
                                fieldRecord = GetOrAddFieldResource(resources, business.Name, farm.Name, field.Name);
                            }
                        }
                    }

                    // Unresolved links become Guid.Empty. For example, a pattern whose field has
                    // no farm in the repository gets Empty for both the owner and related keys.
                    Guid businessKey = businessRecord is null ? Guid.Empty : businessRecord.Key;
                    Guid fieldKey = fieldRecord is null ? Guid.Empty : fieldRecord.Key;
                    // Each call makes a new random key, so loading the same file twice adds two
                    // rows.
                    mpnResourceDataSet.GuidancePatternRow row = resources.GuidancePattern.AddGuidancePatternRow(Guid.NewGuid(), this.AgLeaderPatternFile.Description);
                    row.OwnerDomainKey = businessKey;
                    row.Source = "AgLeader Versa";
                    row.RelatedDomainKey = fieldKey;
                    row.GuidancePattern = patternPolygon;
                }
            }
            catch (Exception ex)
            {
                // Logging without rethrowing lets the remaining card files still load.
                _logger.Error("Failed to Load Versa Guidance Pattern: " + ex.Message, ex);
            }

        }
    }
}
