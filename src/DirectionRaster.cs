/*
 * Holds one flow direction per cell of a raster grid and derives those directions from a DEM given
 * as a flat float array. Cells are stored row by row and indexed ix + iy * m_nx, with y growing
 * northward. SetStepestDescentDirections points each cell at its steepest lower neighbour and
 * marks cells with none as local minima. SetSteepestDescentForFilledData does the same, then
 * routes flat cells breadth-first toward a downhill cell, the grid edge or no-data, or one chosen
 * minimum. The remaining members read and follow stored directions, trace every cell that drains
 * into a pixel, convert between compass directions, and write or read the minima and direction
 * array after the base header.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.IO;
using LANNOLOR.Solutions.GISManager.Common;

namespace LANNOLOR.MHydro.CatchmentDelineation.Data
{
    /// <summary>
    /// # Class					: DirectionRaster
    ///# Purpose			: Direction Raster Layer which hold the data about possible direction which is going to flow.
    ///# Assumptions		: X axis cell increases from West to East
    ///                        Y axis cell increases from south to north
    /// </summary>
    public class DirectionRaster : BaseRaster 
    {
        #region Data Members

        /// <summary>
        /// Each of the eight compass directions is a separate bit, rising counterclockwise from
        /// EAST at 0x01 to SOUTHEAST at 0x80. LOCALMIN is the next bit, NONE is zero and UNDEFINED
        /// is negative, so it overlaps no direction bit. The methods of this class store one of
        /// these values per cell, not a combination.
        /// </summary>
        public enum directionEnum  
        {
            /// <summary>
            /// Marks a cell whose own height is the no-data value; GetDirection also returns it for
            /// positions outside the grid.
            /// </summary>
            UNDEFINED = -512,
            /// <summary>
            /// Zero, so a newly allocated direction array reads NONE everywhere; the filled-data
            /// routine uses NONE as the mark for cells still waiting for a direction.
            /// </summary>
            NONE = 0x0,
            EAST = 0x01,
            NORTHEAST = 0x2,
            NORTH = 0x4,
            NORTHWEST = 0x8,
            WEST = 0x10,
            SOUTHWEST = 0x20,
            SOUTH = 0x40,
            SOUTHEAST = 0x80,
            /// <summary>
            /// A cell where flow stops; GoInDirection leaves the coordinates unchanged for it, as
            /// it does for NONE and UNDEFINED.
            /// </summary>
            LOCALMIN = 0x100,
        }

        /// <summary>
        /// The four orthogonal directions, counterclockwise from NORTH.
        /// </summary>
        public static System.Collections.ObjectModel.Collection<directionEnum> FourCompassDirections = new System.Collections.ObjectModel.Collection<directionEnum>()
        {
            directionEnum.NORTH,
            directionEnum.WEST,
            directionEnum.SOUTH,
            directionEnum.EAST
        };

        /// <summary>
        /// All eight directions counterclockwise from EAST, in rising bit order; back-tracing,
        /// upstream tracing and GetEightCompassDirectionPixels visit neighbours in this order.
        /// </summary>
        public static System.Collections.ObjectModel.Collection<directionEnum> EightCompassDirections = new System.Collections.ObjectModel.Collection<directionEnum>()
        {
            directionEnum.EAST,
            directionEnum.NORTHEAST,
            directionEnum.NORTH,
            directionEnum.NORTHWEST,
            directionEnum.WEST,
            directionEnum.SOUTHWEST,
            directionEnum.SOUTH,
            directionEnum.SOUTHEAST
        };

        /// <summary>
        /// The half circle from NORTH through WEST to SOUTH, which is every direction without an
        /// eastward step.
        /// </summary>
        public static System.Collections.ObjectModel.Collection<directionEnum> WestCompassDirections = new System.Collections.ObjectModel.Collection<directionEnum>()
        {
            directionEnum.NORTH,
            directionEnum.NORTHWEST,
            directionEnum.WEST,
            directionEnum.SOUTHWEST,
            directionEnum.SOUTH
        };

        /// <summary>
        /// The mirror half circle from SOUTH through EAST to NORTH, which is every direction
        /// without a westward step.
        /// </summary>
        public static System.Collections.ObjectModel.Collection<directionEnum> EastCompassDirections = new System.Collections.ObjectModel.Collection<directionEnum>()
        {
            directionEnum.SOUTH,
            directionEnum.SOUTHEAST,
            directionEnum.EAST,
            directionEnum.NORTHEAST,
            directionEnum.NORTH
        };

        /// <summary>
        /// Flow direction of each cell as the int value of a directionEnum member, one entry per
        /// cell, cell (ix, iy) at index ix + iy * m_nx.
        /// </summary>
        protected int[] m_arrBitMask;

        /// <summary>
        /// This Collection Contains all the pixel that occur as local minimum on teh whole catchment.
        /// </summary>
        public Collection<Pixel> m_LocalMinPointCollections;
        #endregion

        #region Constructor

        /// <summary>
        /// Constructor for Direction Raster
        /// </summary>
        /// <param name="lowerLeftPoint">Lower left corner point </param>
        /// <param name="nx">Count of pixels in x direction</param>
        /// <param name="ny">Count of pixels in y direction</param>
        /// <param name="dx">Incremental rise for every pixel towards X axis</param>
        /// <param name="dy">Incrementel rise for every pixel towards Y axis</param>
        /// <param name="rotation">Rotation of the whole grid with xinit, yinit point as reference</param>
        public DirectionRaster(Point lowerLeftPoint, int nx, int ny, double dx, double dy, double rotation) : base()
        {
            //Initilize the mebmer variables.This will help to get instant access of these variable.
            m_nx = nx;
            // nx and ny fix the grid size: the direction array gets nx * ny entries and every
            // index in this class is computed as ix + iy * nx.
            m_ny = ny;
            m_dx = dx;
            m_dy = dy;
            Rotation = rotation;
            m_lowerLeftPoint = lowerLeftPoint;

            //Intilize Other infomation
            m_arrBitMask = new int[nx * ny];
            // The direction array above is all zeros, so every cell reads NONE until a direction
            // routine fills it; the minima collection starts empty.
            m_LocalMinPointCollections = new Collection<Pixel>();
        }
        #endregion

        /// <summary>
        /// Rebuilds a raster from a stream laid out by WriteToStream: the base header, then the
        /// serialized local-minimum collection, then the serialized direction array.
        /// </summary>
        public DirectionRaster(BinaryReader reader)
        {
            // The header comes first in the stream, so it must be read before the serialized
            // objects; nx and ny are only used after this call.
            ReadFromStream(reader);
            //Intilize Other infomation
            m_arrBitMask = new int[nx * ny];
            // These empty values are replaced by the deserialized ones below, which keep whatever
            // length the stream holds.
            m_LocalMinPointCollections = new Collection<Pixel>();
            //Read the array values.
            System.Runtime.Serialization.Formatters.Binary.BinaryFormatter bx = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
            // The binder restricts deserialization to the types written below; any other type in
            // the stream throws a SerializationException.
            bx.Binder = new DirectionDataBinder();
            // The two objects are read in the order WriteToStream writes them; if an allowed but
            // different type sits at either position, the cast throws InvalidCastException.
            m_LocalMinPointCollections = (Collection<Pixel>)bx.Deserialize(reader.BaseStream);
            m_arrBitMask = (int[])bx.Deserialize(reader.BaseStream);
        }

        #region Write Portion

        /// <summary>
        /// Writes the base header, then the minima collection, then the direction array; the stream
        /// constructor reads them back in exactly this order, so these writes cannot be reordered
        /// on their own.
        /// </summary>
        public override void WriteToStream(BinaryWriter writer)
        {
            base.WriteToStream(writer);
            //Write the Array data in binary stream. As we are storing more than primitive types,Serialize all of them.
            System.Runtime.Serialization.Formatters.Binary.BinaryFormatter bx = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
            bx.Serialize(writer.BaseStream, m_LocalMinPointCollections);
            bx.Serialize(writer.BaseStream, m_arrBitMask);
        }
        #endregion

        #region Routine To find all possible direction Stepest Descent.

        /// <summary>
        /// This routin is intended to set all possible direction for other orthogonal and diagonal.
        /// </summary>
        /// <param name="fArr"> DEM In the form of single dimentional array</param>
        /// <param name="fDelVal">The ThreshHold value for NO DATA</param>
        public void SetStepestDescentDirections(float[] fArr, float fDelVal)
        {
            // Announces the pass through OnPreProcess with progress value zero; the loop below
            // reports no further progress.
            DelineationEventInfo info = new DelineationEventInfo();
            info.ProgressBar_Message = "Finding stepest descent for all raster pixels";
            info.ProgressBar_Value = 0;
            this.OnPreProcess(info);
            // Diagonal drops are multiplied by 1/sqrt(2), about 0.7071, so a height difference
            // over the longer diagonal step compares with an orthogonal one; this treats cells as
            // square and does not use m_dx or m_dy.
            float fSqrtTwoBy2 = 1f / (float)Math.Sqrt(2.0);
            //Loop through each pixel and its 8 boundary
            for (int ix = 0; ix < m_nx; ix++)
            {
                // Each cell's direction depends only on its own height and its eight neighbours,
                // so the loop order does not change the directions; it only sets the order of
                // entries in the minima collection, column by column.
                for (int iy = 0; iy < m_ny; iy++)
                {
                    // North is one row up (+m_nx) and south one row down; at the grid border these
                    // indices can fall outside the array or wrap into another row, so each is read
                    // only after the matching ix/iy bound check below.
                    int icenter = ix + iy * m_nx;
                    int iWest = icenter - 1;
                    int iEast = icenter + 1;
                    int iNorth = icenter + m_nx;
                    int iSouth = icenter - m_nx;
                    int iNorthWest = iNorth - 1;
                    int iNorthEast = iNorth + 1;
                    int iSouthWest = iSouth - 1;
                    int iSouthEast = iSouth + 1;
                    //set distance to minimum values so as to be overwritten
                    float min = float.MaxValue;
                    // A cell stays UNDEFINED when its own height equals the no-data value.
                    directionEnum dir = directionEnum.UNDEFINED;
                    m_arrBitMask[icenter] = (int)dir;
                    float cellHeight = fArr[icenter];
                    if (cellHeight != fDelVal)
                    {
                        // A valid cell starts as NONE but leaves this block with either a compass
                        // direction or LOCALMIN.
                        dir = directionEnum.NONE;
                        // A neighbour beyond the grid is treated like no-data and skipped, so
                        // border cells compare only against neighbours that exist.
                        float height = (iy + 1 >= m_ny) ? fDelVal : fArr[iNorth];
                        if (height != fDelVal)
                        {
                            float dist = height - cellHeight;
                            // Only strictly lower neighbours count. Because the comparison is
                            // strict, a later neighbour with an equal drop does not replace an
                            // earlier one, so ties go to the first in the order N, S, E, W, NE,
                            // NW, SE, SW.
                            if (dist < 0 && dist < min)
                            {
                                min = dist;
                                dir = directionEnum.NORTH;
                            }
                        }
                        height = (iy - 1 < 0) ? fDelVal : fArr[iSouth];
                        if (height != fDelVal)
                        {
                            float dist = height - cellHeight;
                            if (dist < 0 && dist < min)
                            {
                                min = dist;
                                dir = directionEnum.SOUTH;
                            }
                        }
                        height = (ix + 1 >= m_nx) ? fDelVal : fArr[iEast];
                        if (height != fDelVal)
                        {
                            float dist = height - cellHeight;
                            if (dist < 0 && dist < min)
                            {
                                min = dist;
                                dir = directionEnum.EAST;
                            }
                        }
                        height = (ix - 1 < 0) ? fDelVal : fArr[iWest];
                        if (height != fDelVal)
                        {
                            float dist = height - cellHeight;
                            if (dist < 0 && dist < min)
                            {
                                min = dist;
                                dir = directionEnum.WEST;
                            }
                        }
                        /////////
                        height = (ix + 1 >= m_nx || iy + 1 >= m_ny) ? fDelVal : fArr[iNorthEast];
                        if (height != fDelVal)
                        {
                            // Example: with the centre at 10 and the north neighbour at 8, NORTH
                            // gives -2. A north-east neighbour at 7 gives (7 - 10) * 0.7071 =
                            // -2.12, which is lower, so NORTHEAST wins although NORTH was found
                            // first.
                            float dist = (height - cellHeight) * fSqrtTwoBy2;
                            if (dist < 0 && dist < min)
                            {
                                min = dist;
                                dir = directionEnum.NORTHEAST;
                            }
                        }
                        height = (ix - 1 < 0 || iy + 1 >= m_ny) ? fDelVal : fArr[iNorthWest];
                        if (height != fDelVal)
                        {
                            float dist = (height - cellHeight) * fSqrtTwoBy2;
                            if (dist < 0 && dist < min)
                            {
                                min = dist;
                                dir = directionEnum.NORTHWEST;
                            }
                        }
                        height = (ix + 1 >= m_nx || iy - 1 < 0) ? fDelVal : fArr[iSouthEast];
                        if (height != fDelVal)
                        {
                            float dist = (height - cellHeight) * fSqrtTwoBy2;
                            if (dist < 0 && dist < min)
                            {
                                min = dist;
                                dir = directionEnum.SOUTHEAST;
                            }
                        }
                        height = (ix - 1 < 0 || iy - 1 < 0) ? fDelVal : fArr[iSouthWest];
                        if (height != fDelVal)
                        {
                            float dist = (height - cellHeight) * fSqrtTwoBy2;
                            if (dist < 0 && dist < min)
                            {
                                min = dist;
                                dir = directionEnum.SOUTHWEST;
                            }
                        }
                        // min still at float.MaxValue means no valid neighbour is lower; this
                        // covers cells on a flat and cells surrounded only by no-data. Each such
                        // cell becomes LOCALMIN and is appended to the minima collection, which
                        // this method does not reset.
                        if (min == float.MaxValue)
                        {
                            dir = directionEnum.LOCALMIN;
                            m_LocalMinPointCollections.Add(new Pixel(ix, iy));
                        }
                        m_arrBitMask[icenter] = (int)dir;
                    }
                }
            }
        }

        #endregion

        #region This routine is designed to handle the flow path to eliminate the flat areas present due to identical pixel valued

        /// <summary>
        /// Variant for a DEM with filled depressions, where areas of identical height would
        /// otherwise turn into many local minima. The main loop works like
        /// SetStepestDescentDirections, but cells without a lower neighbour are left as NONE or
        /// sent off the grid, and three lists are gathered for the post-processing passes. Those
        /// passes then give every remaining NONE cell a direction.
        /// </summary>
        public void SetSteepestDescentForFilledData(float[] fArr, float fDelVal)
        {
            DelineationEventInfo info = new DelineationEventInfo();
            info.ProgressBar_Message = "Finding stepest descent for all raster pixels";
            info.ProgressBar_Value = 0;
            this.OnPreProcess(info);
            float fSqrtTwoBy2 = 1f / (float)Math.Sqrt(2.0);
            //Loop through all the pixels
            bool flatStep = false;

            // Cells that have a lower neighbour and at least one equal-height neighbour; the flats
            // next to them are later routed into them.
            List<int> pixelIDsConnectedThroughFlats = new List<int>();
            // Cells with no lower neighbour and no neighbour outside the grid or at no-data; these
            // are the candidates for local minima.
            List<int> noFlowPixels = new List<int>();
            // Cells with no lower neighbour that touch the edge or no-data and also have an
            // equal-height neighbour, each mapped to its first direction toward such an outside
            // neighbour.
            Dictionary<int, directionEnum> flowOutsidePixels = new Dictionary<int, directionEnum>();

            for (int ix = 0; ix < m_nx; ix++)
            {
                for (int iy = 0; iy < m_ny; iy++)
                {
                    int icenter = ix + iy * m_nx;
                    int iWest = icenter - 1;
                    int iEast = icenter + 1;
                    int iNorth = icenter + m_nx;
                    int iSouth = icenter - m_nx;
                    int iNorthWest = iNorth - 1;
                    int iNorthEast = iNorth + 1;
                    int iSouthWest = iSouth - 1;
                    int iSouthEast = iSouth + 1;
                    //set distance to minimum values so as to be overwritten
                    float min = float.MaxValue;
                    directionEnum dir = directionEnum.UNDEFINED;
                    m_arrBitMask[icenter] = (int)dir;
                    float cellHeight = fArr[icenter];
                    if (cellHeight != fDelVal)
                    {
                        // A cell that gets no direction in this loop keeps NONE, and the
                        // post-processing passes use that to find the cells still to assign.
                        dir = directionEnum.NONE;
                        // flatDir records the first direction, in the order N, S, E, W, NE, NW,
                        // SE, SW, whose neighbour is outside the grid or no-data.
                        directionEnum flatDir = DirectionRaster.directionEnum.NONE;
                        // Reset for every cell; it becomes true once any valid neighbour has
                        // exactly the same height.
                        flatStep = false;
                        float height = (iy + 1 >= m_ny) ? fDelVal : fArr[iNorth];
                        if (height != fDelVal)
                        {
                            // Exact float equality, so heights that differ by any amount do not
                            // count as flat.
                            if (height == cellHeight)
                            {
                                flatStep = true;
                            }
                            float dist = height - cellHeight;
                            if (dist < 0 && dist < min)
                            {
                                min = dist;
                                dir = directionEnum.NORTH;
                            }
                        }
                        else
                        {
                            // Keeps the first outside direction found; later outside neighbours
                            // leave it unchanged.
                            flatDir = flatDir == directionEnum.NONE ? directionEnum.NORTH : flatDir;
                        }
                        height = (iy - 1 < 0) ? fDelVal : fArr[iSouth];
                        if (height != fDelVal)
                        {
                            if (height == cellHeight)
                            {
                                flatStep = true;
                            }
                            float dist = height - cellHeight;
                            if (dist < 0 && dist < min)
                            {
                                min = dist;
                                dir = directionEnum.SOUTH;
                            }
                        }
                        else
                        {
                            flatDir = flatDir == directionEnum.NONE ? directionEnum.SOUTH : flatDir;
                        }
                        height = (ix + 1 >= m_nx) ? fDelVal : fArr[iEast];
                        if (height != fDelVal)
                        {
                            if (height == cellHeight)
                            {
                                flatStep = true;
                            }
                            float dist = height - cellHeight;
                            if (dist < 0 && dist < min)
                            {
                                min = dist;
                                dir = directionEnum.EAST;
                            }
                        }
                        else
                        {
                            flatDir = flatDir == directionEnum.NONE ? directionEnum.EAST : flatDir;
                        }
                        height = (ix - 1 < 0) ? fDelVal : fArr[iWest];
                        if (height != fDelVal)
                        {
                            if (height == cellHeight)
                            {
                                flatStep = true;
                            }
                            float dist = height - cellHeight;
                            if (dist < 0 && dist < min)
                            {
                                min = dist;
                                dir = directionEnum.WEST;
                            }
                        }
                        else
                        {
                            flatDir = flatDir == directionEnum.NONE ? directionEnum.WEST : flatDir;
                        }
                        /////////
                        height = (ix + 1 >= m_nx || iy + 1 >= m_ny) ? fDelVal : fArr[iNorthEast];
                        if (height != fDelVal)
                        {
                            if (height == cellHeight)
                            {
                                flatStep = true;
                            }
                            float dist = (height - cellHeight) * fSqrtTwoBy2;
                            if (dist < 0 && dist < min)
                            {
                                min = dist;
                                dir = directionEnum.NORTHEAST;
                            }
                        }
                        else
                        {
                            flatDir = flatDir == directionEnum.NONE ? directionEnum.NORTHEAST : flatDir;
                        }
                        height = (ix - 1 < 0 || iy + 1 >= m_ny) ? fDelVal : fArr[iNorthWest];
                        if (height != fDelVal)
                        {
                            if (height == cellHeight)
                            {
                                flatStep = true;
                            }
                            float dist = (height - cellHeight) * fSqrtTwoBy2;
                            if (dist < 0 && dist < min)
                            {
                                min = dist;
                                dir = directionEnum.NORTHWEST;
                            }
                        }
                        else
                        {
                            flatDir = flatDir == directionEnum.NONE ? directionEnum.NORTHWEST : flatDir;
                        }
                        height = (ix + 1 >= m_nx || iy - 1 < 0) ? fDelVal : fArr[iSouthEast];
                        if (height != fDelVal)
                        {
                            if (height == cellHeight)
                            {
                                flatStep = true;
                            }
                            float dist = (height - cellHeight) * fSqrtTwoBy2;
                            if (dist < 0 && dist < min)
                            {
                                min = dist;
                                dir = directionEnum.SOUTHEAST;
                            }
                        }
                        else
                        {
                            flatDir = flatDir == directionEnum.NONE ? directionEnum.SOUTHEAST : flatDir;
                        }
                        height = (ix - 1 < 0 || iy - 1 < 0) ? fDelVal : fArr[iSouthWest];
                        if (height != fDelVal)
                        {
                            if (height == cellHeight)
                            {
                                flatStep = true;
                            }
                            float dist = (height - cellHeight) * fSqrtTwoBy2;
                            if (dist < 0 && dist < min)
                            {
                                min = dist;
                                dir = directionEnum.SOUTHWEST;
                            }
                        }
                        else
                        {
                            flatDir = flatDir == directionEnum.NONE ? directionEnum.SOUTHWEST : flatDir;
                        }
                        // Handle Local Minimum and null flat condition
                        if (min == float.MaxValue)
                        {
                            // No lower neighbour. Example: a cell on the east border of a flat has
                            // flatStep true and flatDir EAST, so it waits in flowOutsidePixels
                            // with NONE stored. A border cell with no equal neighbour drains off
                            // the grid at once, and a cell with no outside neighbour is queued as
                            // a possible minimum.
                            if (flatStep && flatDir != directionEnum.NONE)
                            {
                                flowOutsidePixels.Add(icenter, flatDir);
                            }
                            else
                            {
                                // Reached when the cell has no equal-height neighbour or no
                                // outside neighbour. With an outside neighbour it drains there
                                // directly; otherwise flatDir is NONE and the cell waits for the
                                // minimum pass.
                                dir = flatDir;
                                if (dir == directionEnum.NONE)
                                {
                                    noFlowPixels.Add(icenter);
                                }
                            }
                        }
                        else if (flatStep)
                        {
                            // The cell already drains downhill but borders a flat, so it becomes a
                            // seed from which that flat is routed toward it.
                            pixelIDsConnectedThroughFlats.Add(icenter);
                        }
                        m_arrBitMask[icenter] = (int)dir;
                    }
                }
            }
            //At last we will find all flats that may be from a local minimum or outlet. We need to trace back
            this._PostProcessFlatAreas(pixelIDsConnectedThroughFlats, fArr, fDelVal);
            // The order matters: flats that reach a downhill seed are routed first, then flats
            // that reach the edge or no-data, and only flats with neither get a LOCALMIN.
            // Back-tracing changes only cells still at NONE, so a later pass never overrides an
            // earlier one.
            this._PostProcessPossibleOutlets(flowOutsidePixels, fArr, fDelVal);
            this._PostProcessLocalMinimums(noFlowPixels, fArr, fDelVal);
        }

        /// <summary>
        /// Runs one back-trace per seed, in list order. Cells set by a trace are not changed by
        /// later traces, so flat cells reachable from several seeds drain to the earliest seed in
        /// the list that reaches them.
        /// </summary>
        private void _PostProcessFlatAreas(List<int> outletPixels, float[] fArr, float fDelVal)
        {
            foreach (int icenter in outletPixels)
            {
                List<int> leadingEdge = new List<int>();
                leadingEdge.Add(icenter);
                this._BackTraceFlat(leadingEdge, fArr, fDelVal);
            }
        }

        /// <summary>
        /// Handles edge-touching flat cells that were not reached from a downhill seed. The first
        /// key still at NONE, in dictionary enumeration order, gets its stored outside direction,
        /// and its flat is then routed into it, so the rest of that flat is skipped here.
        /// </summary>
        private void _PostProcessPossibleOutlets(Dictionary<int, directionEnum> possibleOutlets, float[] fArr, float fDelVal)
        {
            foreach (int icenter in possibleOutlets.Keys)
            {
                // Recovers the grid position from the flat index; for example, with m_nx = 5,
                // index 12 gives ix = 2 and iy = 2.
                int ix = icenter % m_nx;
                int iy = icenter / m_nx;
                bool isProcessed = this.GetDirection(ix, iy) != directionEnum.NONE;
                if (!isProcessed)
                {
                    // Sends the cell off the grid, or toward no-data, in the first outside
                    // direction found for it during the scan.
                    this._SetDirection(ix, iy, icenter, possibleOutlets[icenter]);
                    List<int> leadingEdge = new List<int>();
                    leadingEdge.Add(icenter);
                    this._BackTraceFlat(leadingEdge, fArr, fDelVal);
                }
            }
        }

        /// <summary>
        /// Clears the minima collection, so this pass's minima replace any recorded before. The
        /// first still-NONE cell of each flat without an exit becomes LOCALMIN, and the rest of
        /// that flat is routed into it. An isolated pit with no equal neighbour becomes a minimum
        /// on its own.
        /// </summary>
        private void _PostProcessLocalMinimums(List<int> noFlowPixels, float[] fArr, float fDelVal)
        {
            m_LocalMinPointCollections.Clear();
            foreach (int icenter in noFlowPixels)
            {
                int ix = icenter % m_nx;
                int iy = icenter / m_nx;
                bool isProcessed = this.GetDirection(ix, iy) != directionEnum.NONE;
                if (!isProcessed)
                {
                    this._SetDirection(ix, iy, icenter, directionEnum.LOCALMIN);
                    m_LocalMinPointCollections.Add(new Pixel(ix, iy));
                    List<int> leadingEdge = new List<int>();
                    leadingEdge.Add(icenter);
                    this._BackTraceFlat(leadingEdge, fArr, fDelVal);
                }
            }
        }

        /// <summary>
        /// Breadth-first flood from the given cells over neighbours of exactly equal height that
        /// are still NONE. Each one found is pointed back at the cell it was reached from and joins
        /// the next front. Because only NONE cells change and each is set once, the loop ends when
        /// a front finds none, and each flat cell reaches the start in the fewest steps.
        /// </summary>
        private void _BackTraceFlat(List<int> leadingEdge, float[] fArr, float fDelVal)
        {
            while (leadingEdge.Count > 0)
            {
                List<int> nextLeadingEdge = new List<int>();
                foreach (int icenter in leadingEdge)
                {
                    int ix = icenter % m_nx;
                    int iy = icenter / m_nx;
                    foreach (directionEnum singleDirct in DirectionRaster.EightCompassDirections)
                    {
                        int jx, jy;
                        GoInDirection(ix, iy, singleDirct, out jx, out jy);
                        if (this.IsInside(jx, jy))
                        {
                            int jcenter = jx + jy * m_nx;
                            // Compares against the current cell's height; no-data cells never
                            // match the test below because they hold UNDEFINED, not NONE.
                            bool isItFlat = fArr[icenter] == fArr[jcenter];
                            directionEnum dir = this.GetDirection(jx, jy);

                            if (isItFlat && dir == directionEnum.NONE)
                            {
                                // The neighbour was reached by stepping singleDirct, so pointing
                                // it the reverse way sends its flow into the current cell; a
                                // neighbour found to the EAST is set to WEST.
                                this._SetDirection(jx, jy, jcenter, DirectionRaster.GetReverseDirection(singleDirct));
                                nextLeadingEdge.Add(jcenter);
                            }
                        }
                    }
                }
                // The new front holds only cells set in this round, so each cell is expanded once.
                leadingEdge = nextLeadingEdge;
            }

        }

        #endregion

        #region Routine to modify direction raster

        /// <summary>
        /// Returns UNDEFINED for any position outside the grid, so callers can probe neighbours of
        /// border cells without their own bounds check.
        /// </summary>
        public directionEnum GetDirection(int ix, int iy)
        {
            int icenter = ix + iy * m_nx;
            return this._GetDirection(ix, iy, icenter);
        }

        /// <summary>
        /// icenter is read only after the ix/iy bounds test passes, so callers may compute it for
        /// an outside position.
        /// </summary>
        private directionEnum _GetDirection(int ix, int iy, int icenter)
        {
            directionEnum dir = (ix >= 0 && ix < m_nx && iy >= 0 && iy < m_ny) ?
                                     (directionEnum)m_arrBitMask[icenter] : directionEnum.UNDEFINED;
            return dir;
        }

        /// <summary>
        /// Unlike GetDirection, a position outside the grid throws IndexOutOfRangeException instead
        /// of being ignored.
        /// </summary>
        internal void SetDirection(int ix, int iy, directionEnum direction)
        {
            int icenter = ix + iy * m_nx;
            this._SetDirection(ix, iy, icenter, direction);
        }

        /// <summary>
        /// icenter must equal ix + iy * m_nx; only ix and iy are range-checked.
        /// </summary>
        private void _SetDirection(int ix, int iy, int icenter, directionEnum direction)
        {
            if (ix >= 0 && ix < m_nx && iy >= 0 && iy < m_ny)
            {
                m_arrBitMask[icenter] = (int)direction;
            }
            else
            {
                throw new IndexOutOfRangeException();
            }
        }
        #endregion 

        #region Member Access

        /// <summary>
        /// Reads the stored direction and returns, through ixNew/iyNew, the neighbour it points to.
        /// When the linear index lies outside the array, it returns UNDEFINED and echoes the input
        /// position. For NONE, LOCALMIN and UNDEFINED the out position equals the input, which
        /// shows a downstream walk where flow stops.
        /// </summary>
        public directionEnum GoStepestDescent(int ix, int iy, out int ixNew, out int iyNew)
        {
            int icenter = ix + iy * m_nx;
            if (icenter >= m_nx * m_ny || icenter < 0)
            {
                ixNew = ix;
                iyNew = iy;
                return directionEnum.UNDEFINED;
            }
            directionEnum dir = (directionEnum)m_arrBitMask[icenter];
            DirectionRaster.GoInDirection(ix, iy, dir, out ixNew, out iyNew);
            return dir;

        }

        /// <summary>
        /// Gives the name of the stored direction, such as "NORTHEAST", or an empty string for a
        /// position outside the grid.
        /// </summary>
        public string StepestDescentDirectionStr(int ix, int iy)
        {
            if (ix >= 0 && ix < m_nx && iy >= 0 && iy < m_ny)
            {
                int icenter = ix + iy * m_nx;
                directionEnum dir = (directionEnum)m_arrBitMask[icenter];
                return dir.ToString();
            }
            return string.Empty;
        }

        /// <summary>
        /// True when the neighbour in directionToNeighbor flows straight back into (ix, iy). The
        /// neighbour's position is returned even when the answer is false, and a neighbour outside
        /// the grid reads UNDEFINED and never counts.
        /// </summary>
        public bool DoesNeighborPointsToMe(int ix, int iy, DirectionRaster.directionEnum directionToNeighbor, out int ixNew, out int iyNew)
        {
            DirectionRaster.GoInDirection(ix, iy, directionToNeighbor, out ixNew, out iyNew);
            DirectionRaster.directionEnum dir = this.GetDirection(ixNew, iyNew);
            return DirectionRaster.PointsToEachOther(directionToNeighbor, dir);
        }
        #endregion

        #region Get Property Methods

        /// <summary>
        /// Returns the field itself, so the caller and the raster share one collection.
        /// </summary>
        public Collection<Pixel> LocalMinCollection
        {
            get
            {
                return m_LocalMinPointCollections;
            }
        }

        #endregion

        #region Trace upstream pixels for given pixel

        /// <summary>
        /// Collects localMin plus every pixel whose chain of directions leads into it, in a
        /// PixelHash created with the grid dimensions.
        /// </summary>
        internal PixelHash GetUpstreamPixels(Pixel localMin)
        {
            PixelHash upstreamPixels = new PixelHash(m_nx, m_ny);
            upstreamPixels.Add(localMin);
            int ix = localMin.FloorX;
            int iy = localMin.FloorY;
            this._TraceUpstream(upstreamPixels, ix, iy);
            return upstreamPixels;
        }

        /// <summary>
        /// Depth-first walk against the flow: for each popped pixel, every neighbour whose
        /// direction points at it is added and pushed. No visited set is kept; a pixel is reached
        /// only through the single neighbour its stored direction points to.
        /// </summary>
        private void _TraceUpstream(PixelHash upstreamPixels, int ix, int iy)
        {
            // The pixels still to trace are kept on a stack, as a flow path can be far longer than
            // the call stack allows
            Stack<Pixel> pixelsToTrace = new Stack<Pixel>();
            pixelsToTrace.Push(new Pixel(ix, iy));
            while (pixelsToTrace.Count > 0)
            {
                Pixel pixel = pixelsToTrace.Pop();
                foreach (DirectionRaster.directionEnum singleDirect in DirectionRaster.EightCompassDirections)
                {
                    int jx, jy;

                    if (this.DoesNeighborPointsToMe(pixel.FloorX, pixel.FloorY, singleDirect, out jx, out jy))
                    {
                        upstreamPixels.Add(new Pixel(jx, jy));
                        pixelsToTrace.Push(new Pixel(jx, jy));
                    }
                }
            }
        }
        #endregion

        #region Static Method

        /// <summary>
        ///  HELPER method to check whether two direction pointing each other
        /// </summary>
        /// <param name="dir1">First Direction</param>
        /// <param name="dir2">Second Direction</param>
        /// <returns>TRUE if they points to each other,FALSE otherwise</returns>
        public static bool PointsToEachOther(DirectionRaster.directionEnum dir1, DirectionRaster.directionEnum dir2)
        {

            // dir1 is the step from a cell to its neighbour and dir2 is the neighbour's own
            // direction; the result is true only when dir2 is exactly opposite, such as EAST with
            // WEST. Any non-compass dir1, such as NONE or LOCALMIN, gives false.
            switch (dir1)
            {
                case directionEnum.EAST:
                    return (dir2 == directionEnum.WEST);
                case directionEnum.NORTHEAST:
                    return (dir2 == directionEnum.SOUTHWEST);
                case directionEnum.NORTH:
                    return (dir2 == directionEnum.SOUTH);
                case directionEnum.NORTHWEST:
                    return (dir2 == directionEnum.SOUTHEAST);
                case directionEnum.WEST:
                    return (dir2 == directionEnum.EAST);
                case directionEnum.SOUTHWEST:
                    return (dir2 == directionEnum.NORTHEAST);
                case directionEnum.SOUTH:
                    return (dir2 == directionEnum.NORTH);
                case directionEnum.SOUTHEAST:
                    return (dir2 == directionEnum.NORTHWEST);
            }
            return false;
        }

        /// <summary>
        /// This is the Helper methods to go in certain direction
        /// </summary>
        /// <param name="ix">X Index of input cell</param>
        /// <param name="iy">Y Index of input cell</param>
        /// <param name="direct">Direction to go</param>
        /// <param name="ixNew">Out Parameter to store the new x index</param>
        /// <param name="iyNew">Out Parameter to store the new y index</param>
        public static void GoInDirection(int ix, int iy, DirectionRaster.directionEnum direct, out int ixNew, out int iyNew)
        {
            // Moves one cell, with east as +x and north as +y, and does no bounds check, so a
            // result can be -1 or equal to the grid size. NONE, LOCALMIN, UNDEFINED and any other
            // value fall to the default and return the input position.
            switch (direct)
            {
                case directionEnum.EAST:
                    ixNew = ix + 1; iyNew = iy;
                    return;
                case directionEnum.NORTHEAST:
                    ixNew = ix + 1; iyNew = iy + 1;
                    return;
                case directionEnum.NORTH:
                    ixNew = ix; iyNew = iy + 1;
                    return;
                case directionEnum.NORTHWEST:
                    ixNew = ix - 1; iyNew = iy + 1;
                    return;
                case directionEnum.WEST:
                    ixNew = ix - 1; iyNew = iy;
                    return;
                case directionEnum.SOUTHWEST:
                    ixNew = ix - 1; iyNew = iy - 1;
                    return;
                case directionEnum.SOUTH:
                    ixNew = ix; iyNew = iy - 1;
                    return;
                case directionEnum.SOUTHEAST:
                    ixNew = ix + 1; iyNew = iy - 1;
                    return;
                default:
                    ixNew = ix;
                    iyNew = iy;
                    return;
            }
        }

        public static DirectionRaster.directionEnum TurnLeft(DirectionRaster.directionEnum direct)
        {
            // Quarter turn counterclockwise among the four orthogonal directions; a diagonal or
            // non-compass value throws.
            switch (direct)
            {
                case directionEnum.NORTH:
                    return DirectionRaster.directionEnum.WEST;
                case directionEnum.WEST:
                    return DirectionRaster.directionEnum.SOUTH;
                case directionEnum.SOUTH:
                    return DirectionRaster.directionEnum.EAST;
                case directionEnum.EAST:
                    return DirectionRaster.directionEnum.NORTH;
            }
            throw new Exception("Unexpected direction found in function 'TurnLeft'");
        }

        public static DirectionRaster.directionEnum TurnRight(DirectionRaster.directionEnum direct)
        {
            // Quarter turn clockwise among the four orthogonal directions; diagonals and
            // non-compass values throw.
            switch (direct)
            {
                case directionEnum.NORTH:
                    return DirectionRaster.directionEnum.EAST;
                case directionEnum.WEST:
                    return DirectionRaster.directionEnum.NORTH;
                case directionEnum.SOUTH:
                    return DirectionRaster.directionEnum.WEST;
                case directionEnum.EAST:
                    return DirectionRaster.directionEnum.SOUTH;

            }
            throw new Exception("Unexpected direction found in function 'TurnRight'");
        }

        public static DirectionRaster.directionEnum GetNextOfTheFourCompassDirectionsClockwice(DirectionRaster.directionEnum direc)
        {
            // The same clockwise mapping as TurnRight, such as EAST to SOUTH, with a different
            // exception message.
            switch (direc)
            {
                case directionEnum.EAST:
                    return directionEnum.SOUTH;
                case directionEnum.SOUTH:
                    return directionEnum.WEST;
                case directionEnum.WEST:
                    return directionEnum.NORTH;
                case directionEnum.NORTH:
                    return directionEnum.EAST;
            }
            throw new Exception("Unexpected direction found");
        }

        public static DirectionRaster.directionEnum GetReverseDirection(DirectionRaster.directionEnum direc)
        {
            // Half turn for all eight compass directions; NONE, LOCALMIN and UNDEFINED throw, so
            // callers must pass a moving direction.
            switch (direc)
            {
                case directionEnum.NORTH:
                    return directionEnum.SOUTH;
                case directionEnum.NORTHEAST:
                    return directionEnum.SOUTHWEST;
                case directionEnum.EAST:
                    return directionEnum.WEST;
                case directionEnum.SOUTHEAST:
                    return directionEnum.NORTHWEST;
                case directionEnum.SOUTH:
                    return directionEnum.NORTH;
                case directionEnum.SOUTHWEST:
                    return directionEnum.NORTHEAST;
                case directionEnum.WEST:
                    return directionEnum.EAST;
                case directionEnum.NORTHWEST:
                    return directionEnum.SOUTHEAST;
            }
            throw new Exception("Unexpected direction found");
        }

        public static bool IsCompassDirection(DirectionRaster.directionEnum direc)
        {
            // True for the eight moving directions; false for NONE, LOCALMIN, UNDEFINED and any
            // other value.
            switch (direc)
            {
                case directionEnum.EAST:
                case directionEnum.WEST:
                case directionEnum.NORTH:
                case directionEnum.SOUTH:
                case directionEnum.NORTHEAST:
                case directionEnum.NORTHWEST:
                case directionEnum.SOUTHEAST:
                case directionEnum.SOUTHWEST:
                    return true;
            }
            return false;
        }

        public static List<Pixel> GetEightCompassDirectionPixels(Pixel pixel)
        {
            // Returns all eight neighbours in EightCompassDirections order, from east
            // counterclockwise. There is no bounds check, so a border pixel yields positions
            // outside the grid.
            List<Pixel> eightCompassDirectionPixels = new List<Pixel>(8);
            foreach (DirectionRaster.directionEnum singleDirct in DirectionRaster.EightCompassDirections)
            {
                int jx, jy;
                GoInDirection(pixel.FloorX, pixel.FloorY, singleDirct, out jx, out jy);                
                eightCompassDirectionPixels.Add(new Pixel(jx, jy));
            }
            return eightCompassDirectionPixels;
        }
        #endregion

        /// <summary>
        /// Only allows the collection of local minima, the list and pixels it holds, and the bit
        /// mask to be read from the stream.
        /// </summary>
        private sealed class DirectionDataBinder : System.Runtime.Serialization.SerializationBinder
        {
            /// <summary>
            /// Types are matched on full name only; the assembly name passed to BindToType is not
            /// compared. List&lt;Pixel&gt; is included because a Collection&lt;Pixel&gt; built with
            /// its default constructor keeps its items in a List&lt;T&gt;, which the formatter
            /// writes out as well.
            /// </summary>
            private static readonly Type[] m_allowedTypes = { typeof(Collection<Pixel>), typeof(List<Pixel>), typeof(Pixel), typeof(int[]) };

            public override Type BindToType(string assemblyName, string typeName)
            {
                foreach (Type allowedType in m_allowedTypes)
                {
                    if (typeName == allowedType.FullName)
                    {
                        return allowedType;
                    }
                }
                throw new System.Runtime.Serialization.SerializationException("Unexpected type in direction stream: " + typeName);
            }
        }
    }
}
