/*
 * Holds the rasters used for catchment delineation: an elevation raster and the direction, lake,
 * branch and catchment rasters derived from it. Derived rasters are built on demand by
 * CreateDerivedRaster, each only if still null, and after their prerequisites. They can also be
 * restored from a binary file. Save writes only elevation, direction and lake data. Load restores
 * those and then rebuilds the branch and catchment rasters from the elevation grid. Progress from
 * lake building is forwarded through PreProcessEvent, and CatchmentIdHash maps catchment numbers
 * to ids.
 */
namespace LANNOLOR.MHydro.CatchmentDelineation.Data
{
    using System;
    using System.IO;
    using System.Collections;
    using System.Collections.ObjectModel;
    using LANNOLOR.Solutions.GISManager.Interfaces;

	public class DelineationData
	{
        public enum DerivedRasterTypeEnum { DIRECTION, BRANCH, CATCHMENT, LAKE, ALLDERIVED };
        public enum GeographyUnitEnum { Meter, DecimalDegree };
        public GeographyUnitEnum GeographyUnit { get; set; }
        /// <summary>
        /// Set to empty rather than null in the elevation constructor, because
        /// BinaryWriter.Write(string) throws on null when saving.
        /// </summary>
        public string mapProjection_SourceRaster { get; set; }

        private ElevationRaster _elevationRaster;
        private DirectionRaster _directionRaster;
        private BranchRaster _branchRaster;
        private CatchmentRaster _catchmentRaster;
        private LakeRaster _lakeRaster;
        /// <summary>
        /// Keys are catchment numbers (int) and values are ids (string), as GetCatchmentNumberById
        /// casts them.
        /// </summary>
        public Hashtable CatchmentIdHash;

        //Output
        private Collection<IBaseFeature> _branchFeatures;
        private Collection<IBaseFeature> _catchmentFeatures;

		/// <summary>
		/// GeographyUnit is not set here, so it keeps the enum default, Meter, until assigned or
		/// loaded.
		/// </summary>
		public DelineationData(ElevationRaster elevationRaster)
		{
            this._elevationRaster = elevationRaster;
            this._branchFeatures = new Collection<IBaseFeature>();
            this._catchmentFeatures = new Collection<IBaseFeature>();
            this.mapProjection_SourceRaster = string.Empty;
            this.CatchmentIdHash = new Hashtable(100);

		}

        /// <summary>
        /// Loading closes fs, because the BinaryReader is disposed at the end of the load.
        /// </summary>
        public DelineationData(System.IO.FileStream fs)
        {
            this._branchFeatures = new Collection<IBaseFeature>();
            this._catchmentFeatures = new Collection<IBaseFeature>();
            this.CatchmentIdHash = new Hashtable(100);

            this.LoadPreprocessedDelineationData(fs);

        }

        public DelineationData(string preprocessedDelineationDataFile)
        {
            this._branchFeatures = new Collection<IBaseFeature>();
            this._catchmentFeatures = new Collection<IBaseFeature>();
            this.CatchmentIdHash = new Hashtable(100);

            using (System.IO.FileStream fs = System.IO.File.OpenRead(preprocessedDelineationDataFile))
            {
                this.LoadPreprocessedDelineationData(fs);
            }

        }
        /// <summary>
        /// Layout is: tag string, version int, unit int, projection string, then for elevation,
        /// direction and lake a bool presence flag followed by that raster's data, then an int end
        /// marker. LoadPreprocessedDelineationData reads it back in exactly this order.
        /// </summary>
        public void SavePreprocessedDelineationData(System.IO.FileStream fs)
        {
            // Disposing the writer also closes fs, so the stream cannot be reused after saving.
            using (System.IO.BinaryWriter writer = new System.IO.BinaryWriter(fs))
            {
                writer.Write("PreprocessedDelineationData");
                int version = 1;
                writer.Write(version);
                writer.Write((int)this.GeographyUnit);
                writer.Write(this.mapProjection_SourceRaster);

                bool hasData = !(this._elevationRaster == null);
                writer.Write(hasData); 
                if (hasData) this._elevationRaster.WriteToStream(writer);

                hasData = !(this._directionRaster == null);
                writer.Write(hasData);
                if (hasData)
                    this._directionRaster.WriteToStream(writer);

                // Lake data follows direction data because loading a lake raster needs the
                // already-read elevation and direction rasters.
                hasData = !(this._lakeRaster == null);
                writer.Write(hasData);
                if (hasData)
                    this._lakeRaster.WriteToStream(writer);

                writer.Write(0xDFE2);
            }
        }



        public void SavePreprocessedDelineationData(string preprocessedDelineationDataFile)
        {
            // Missing parent directories are created first, so saving into a new folder does not
            // fail.
            System.IO.FileInfo fi = new FileInfo(preprocessedDelineationDataFile);
            System.IO.DirectoryInfo di = fi.Directory;
            if (!di.Exists)
                di.Create();

            // Create truncates an existing file, so it holds exactly what is written.
            using (System.IO.FileStream fs = System.IO.File.Create(preprocessedDelineationDataFile))
            {
                this.SavePreprocessedDelineationData(fs);
            }
        }

        public void LoadPreprocessedDelineationData(System.IO.FileStream fs)
        {

            using (System.IO.BinaryReader reader = new System.IO.BinaryReader(fs))
            {

                string identifierTxt = reader.ReadString();
                // Rejects any stream that does not start with the same tag string that Save
                // writes.
                if (string.IsNullOrEmpty(identifierTxt) || identifierTxt != "PreprocessedDelineationData")
                    throw new Exception("Reading preprocessed delineation data. Invalid identifier found");

                int version = reader.ReadInt32();
                // Only versions above 1 are rejected, so version 1 and any lower value are read
                // with the same layout.
                if (version > 1)    //Version 1 intitially
                    throw new Exception("Reading preprocessed delineation data. Invalid version number found");


                int unit = reader.ReadInt32();
                this.GeographyUnit = (GeographyUnitEnum)unit;

                this.mapProjection_SourceRaster = reader.ReadString();

                bool dataExists = reader.ReadBoolean();
                if (dataExists)
                    this._elevationRaster = new ElevationRaster(reader);

                dataExists = reader.ReadBoolean();
                if (dataExists)
                    this._directionRaster = new DirectionRaster(reader);

                dataExists = reader.ReadBoolean();
                if (dataExists)
                    this._lakeRaster = new LakeRaster(this._elevationRaster, this._directionRaster, reader);

                // A mismatch here means the raster sections consumed a different number of bytes
                // than Save wrote.
                int endMarker = reader.ReadInt32();
                if (endMarker != 0xDFE2)
                    throw new Exception("Loading of preprocessed delineation data failed");

                //Create a) Branch raster and b) Catchment raster
                this._branchRaster = new BranchRaster(this._elevationRaster.LowerLeftCorner, this._elevationRaster.nx, this._elevationRaster.ny, this._elevationRaster.dx, this._elevationRaster.dy, this._elevationRaster.Rotation);
                this._catchmentRaster = new CatchmentRaster(this._elevationRaster.LowerLeftCorner, this._elevationRaster.nx, this._elevationRaster.ny, this._elevationRaster.dx, this._elevationRaster.dy, this._elevationRaster.Rotation, this._directionRaster, this._lakeRaster, this._elevationRaster);

            }
        }


        public ElevationRaster ElevationRaster
        {
            get { return this._elevationRaster; }
        }
        public DirectionRaster DirectionRaster
        {
            get { return this._directionRaster; }
        }
        public BranchRaster BranchRaster
        {
            get { return this._branchRaster; }
        }

        public CatchmentRaster CatchmentRaster
        {
            get { return this._catchmentRaster; }
        }
        public LakeRaster LakeRaster
        {
            get { return this._lakeRaster; }
        }
        /// <summary>
        /// Builds with useFill false, so direction and lake rasters use the unfilled
        /// steepest-descent and CreateLakes paths.
        /// </summary>
        public void CreateDerivedRaster(DerivedRasterTypeEnum type)
        {
            this.CreateDerivedRaster(type, false);
        }
        /// <summary>
        /// A raster that already exists is kept as is, so useFill only affects rasters built during
        /// this call. For example, a direction raster built without fill is not rebuilt by a later
        /// LAKE call with useFill true.
        /// </summary>
        public void CreateDerivedRaster(DerivedRasterTypeEnum type, bool useFill)
        {
            switch (type)
            {
                case DerivedRasterTypeEnum.DIRECTION:
                    if (this._directionRaster == null)
                    {
                        this._directionRaster = new DirectionRaster(this._elevationRaster.LowerLeftCorner, this._elevationRaster.nx, this._elevationRaster.ny, this._elevationRaster.dx, this._elevationRaster.dy, this._elevationRaster.Rotation);
                        if (useFill)
                            this._directionRaster.SetSteepestDescentForFilledData(this._elevationRaster.fArrar, this._elevationRaster.DelVal);
                        else
                            this._directionRaster.SetStepestDescentDirections(this._elevationRaster.fArrar, this._elevationRaster.DelVal);
                    }
                    break;
                // Lake building depends on a direction raster, so that is created first with the
                // same useFill choice.
                case DerivedRasterTypeEnum.LAKE:
                    if (this._directionRaster == null)
                        this.CreateDerivedRaster(DerivedRasterTypeEnum.DIRECTION, useFill);

                    if (this._lakeRaster == null)
                    {
                        this._lakeRaster = new LakeRaster(this._elevationRaster.LowerLeftCorner, this._elevationRaster.nx, this._elevationRaster.ny, this._elevationRaster.dx, this._elevationRaster.dy, this._elevationRaster.Rotation, this._elevationRaster, this._directionRaster);
                        // Lake progress is relayed to PreProcessEvent subscribers only for a lake
                        // raster built here, not for one loaded from a file. Handlers must
                        // therefore be attached before this call.
                        this._lakeRaster.PreProcessEvent += new BaseRaster.PreProcessHandler(_PreProcessEvent);
                        if (useFill)
                            this._lakeRaster.FillLakes();
                        else
                            this._lakeRaster.CreateLakes();
                    }
                    break;
                // Catchments need both direction and lake rasters, so missing ones are built
                // first.
                case DerivedRasterTypeEnum.CATCHMENT:
                    if (this._directionRaster == null)
                        this.CreateDerivedRaster(DerivedRasterTypeEnum.DIRECTION, useFill);
                    if (this._lakeRaster == null)
                        this.CreateDerivedRaster(DerivedRasterTypeEnum.LAKE, useFill);
                    if (this._catchmentRaster == null)
                    {
                        this._catchmentRaster = new CatchmentRaster(this._elevationRaster.LowerLeftCorner, this._elevationRaster.nx, this._elevationRaster.ny, this._elevationRaster.dx, this._elevationRaster.dy, this._elevationRaster.Rotation, this._directionRaster, this._lakeRaster, this._elevationRaster);
                    }
                    break;
                // Branch rasters only take the elevation grid geometry, so no other raster is
                // needed.
                case DerivedRasterTypeEnum.BRANCH:
                    if (this._branchRaster == null)
                        this._branchRaster = new BranchRaster(this._elevationRaster.LowerLeftCorner, this._elevationRaster.nx, this._elevationRaster.ny, this._elevationRaster.dx, this._elevationRaster.dy, this._elevationRaster.Rotation);

                    break;
                // Each call skips rasters that already exist. Starting from nothing, DIRECTION
                // builds direction, LAKE finds it and builds lake, CATCHMENT finds both and builds
                // catchment, and BRANCH builds branch.
                case DerivedRasterTypeEnum.ALLDERIVED:
                    this.CreateDerivedRaster(DerivedRasterTypeEnum.DIRECTION, useFill);
                    this.CreateDerivedRaster(DerivedRasterTypeEnum.LAKE, useFill);
                    this.CreateDerivedRaster(DerivedRasterTypeEnum.CATCHMENT, useFill);
                    this.CreateDerivedRaster(DerivedRasterTypeEnum.BRANCH, useFill);

                    break;
                default:
                    throw new Exception("Unexpected derived raster type");


            }
        }

        public delegate void PreProcessHandler(DelineationEventInfo delineationEventInfo);
        private event PreProcessHandler PreProcess;
        /// <summary>
        /// Relays a lake raster progress report to this object's subscribers, and does nothing when
        /// none are attached.
        /// </summary>
        private void _PreProcessEvent(DelineationEventInfo delineationEventInfo)
        {
            if (this.PreProcess != null)
                this.PreProcess(delineationEventInfo);

        }
        /// <summary>
        /// Wraps the private PreProcess event so outside code can subscribe to progress but cannot
        /// raise it.
        /// </summary>
        public event PreProcessHandler PreProcessEvent
        {
            add
            {
                this.PreProcess += value;
            }
            remove
            {
                this.PreProcess -= value;
            }
        }

        ////////////////////////////////////////////////////////////////////////
        /// Output Features
        /// /////////////////////////////////////////////////////////////////////
        public Collection<IBaseFeature> BranchFeatures { get { return this._branchFeatures; } }

        /// <summary>
        /// Reverse lookup by linear scan over CatchmentIdHash, checking each value against id. If
        /// several numbers share an id, which one is returned depends on Hashtable enumeration
        /// order. An unknown id throws.
        /// </summary>
        public int GetCatchmentNumberById(string id)
        {
            foreach (DictionaryEntry de in this.CatchmentIdHash)
            {
                if ((string)de.Value == id)
                {
                    return (int)de.Key;
                }
            }

            throw new Exception("Program error. Catchment id not found");

        }

    }
}
