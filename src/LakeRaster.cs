/*
 * Builds and keeps lakes: groups of raster cells around local minima in an elevation raster, each
 * filled up to the cell where water spills out. CreateLakes grows one lake from each local minimum
 * of the direction raster. Growing repeatedly takes the lowest cell on the lake's boundary until a
 * lower neighbour, a lower lake or the raster edge is reached. _PostProcessLakes then merges lakes
 * that spill into each other at the same level and regrows lakes whose spill path fails a
 * validation walk. It ends by writing flow directions inside each lake back toward its outlet. Two
 * tables hold the shared state: every lake cell by cell index (x + y*m_nx), and each lake by its
 * outlet's cell index. Both are written and read as a binary stream. FillLakes is a separate path
 * that raises elevations instead.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Windows.Forms;
using LANNOLOR.Solutions.GISManager.Common;

namespace LANNOLOR.MHydro.CatchmentDelineation.Data
{
    /// <summary>
    /// Lake bookkeeping on the same grid as BaseRaster. Every method indexes cells as ix + iy*m_nx.
    /// For example, with m_nx = 100 the cell (3, 2) has index 203.
    /// </summary>
    public class LakeRaster : BaseRaster
    {
        /// <summary>
        /// Elevations that define lake levels and boundaries; DelVal marks cells without data.
        /// </summary>
        protected ElevationRaster m_elevationRaster;
        /// <summary>
        /// Flow directions: local minima are read from it and lake flow directions are written back
        /// into it.
        /// </summary>
        protected DirectionRaster m_directionRaster;
        /// <summary>
        /// Every stored lake cell, keyed by its cell index, holding its LakePixel; a cell has at
        /// most one entry here.
        /// </summary>
        protected Hashtable m_AllLakesPixelHash;
        /// <summary>
        /// Each lake, keyed by the cell index of its outlet. Each value is a Hashtable of cell
        /// index to the same LakePixel objects held in m_AllLakesPixelHash.
        /// </summary>
        protected Hashtable m_LakesHash;
        /// <summary>
        /// Set by _BackTraceLakes and by FillLakes once lake flow directions or filled elevations
        /// are in place.
        /// </summary>
        protected bool _lakesTraced;

        /// <summary>
        /// Sets the grid geometry fields directly and starts with no lakes; CreateLakes or
        /// FillLakes must run to fill them.
        /// </summary>
        public LakeRaster(Point lowerLeftPoint, int nx, int ny, double dx, double dy, double rotation,
                          ElevationRaster elevationRaster, DirectionRaster directionRaster)
        {
            m_nx = nx;
            m_ny = ny;
            m_dx = dx;
            m_dy = dy;
            Rotation = rotation;
            m_lowerLeftPoint = lowerLeftPoint;

            // Both tables start with capacity 50 and grow as lakes are added.
            m_AllLakesPixelHash = new Hashtable(50);
            m_elevationRaster = elevationRaster;
            m_directionRaster = directionRaster;
            m_LakesHash = new Hashtable(50);
        }

        /// <summary>
        /// Reads the stream in the layout WriteToStream writes: the base raster header, then every
        /// lake pixel, then each lake as an outlet index followed by the indices of its pixels.
        /// </summary>
        public LakeRaster(ElevationRaster elevationRaster, DirectionRaster directionRaster, BinaryReader reader)
        {
            // The header must be read first because it sets m_nx, which every cell index computed
            // below depends on.
            ReadFromStream(reader);
            m_elevationRaster = elevationRaster;
            m_directionRaster = directionRaster;
            m_AllLakesPixelHash = new Hashtable(50);

            int nLakePixels = reader.ReadInt32();
            for (int iPixel = 1; iPixel <= nLakePixels; iPixel++)
            {
                double x0 = reader.ReadDouble();
                double y0 = reader.ReadDouble();
                float z0 = reader.ReadSingle();
                double outx0 = reader.ReadDouble();
                double outy0 = reader.ReadDouble();
                // Each pixel read here gets its own outlet Pixel object, so pixels of one loaded
                // lake share outlet coordinates rather than one object.
                LakePixel lp = new LakePixel(x0, y0);
                lp.Z = z0;
                Pixel outlet = new Pixel(outx0, outy0);
                lp.outletPixel = outlet;
                lp.outletPixel.Z = reader.ReadSingle();
                int x = lp.FloorX;
                int y = lp.FloorY;
                // Keyed by the floored cell coordinates, the same key CreateLakes uses, so the
                // lake lists read next can look pixels up by index.
                m_AllLakesPixelHash.Add(x + (y*m_nx), lp);
            }
            m_LakesHash = new Hashtable(50);
            int nLakes = reader.ReadInt32();
            // Each lake's pixel list refers back to the objects just stored in
            // m_AllLakesPixelHash, so a change to a pixel is seen through both tables.
            for (int iLake = 1; iLake <= nLakes; iLake++)
            {
                int outLetIndex = reader.ReadInt32();
                Hashtable lake = new Hashtable(50);
                int nPixel = reader.ReadInt32();
                for (int ipixelInLake = 1; ipixelInLake <= nPixel; ipixelInLake++)
                {
                    int indexInLake = reader.ReadInt32();
                    // The Hashtable indexer yields null for an index not among the pixels read
                    // above, and that null is stored as the lake entry.
                    lake.Add(indexInLake, m_AllLakesPixelHash[indexInLake]);
                }
                m_LakesHash.Add(outLetIndex, lake);
            }
        }

        /// <summary>
        /// Writes the base header, the pixel count, then for each pixel its x, y, Z and its
        /// outlet's x, y and Z. After that come the lake count and, for each lake, its outlet
        /// index, its pixel count and each pixel's cell index.
        /// </summary>
        public override void WriteToStream(BinaryWriter writer)
        {
            base.WriteToStream(writer);
            writer.Write(m_AllLakesPixelHash.Values.Count);
            //    This is a geographic location of a lake pixel, the lake pixels in one lake doesn't have to be contiguous
            foreach (LakePixel lp in m_AllLakesPixelHash.Values)
            {
                // The order of these six writes must match the six reads in the stream
                // constructor.
                writer.Write(lp.ix);
                writer.Write(lp.iy);
                writer.Write(lp.Z);
                writer.Write(lp.outletPixel.ix);
                writer.Write(lp.outletPixel.iy);
                writer.Write(lp.outletPixel.Z);
            }
            //    Number of lakes
            writer.Write(m_LakesHash.Values.Count);
            // Hashtable enumeration order is not fixed, so lake order in the stream can differ
            // between writes of the same data.
            foreach (DictionaryEntry de in m_LakesHash)
            {
                Hashtable lake = de.Value as Hashtable;
                int outLetIndex = (int) de.Key;
                writer.Write(outLetIndex);
                writer.Write(lake.Values.Count);
                foreach (LakePixel lp in lake.Values)
                {
                    int x = lp.FloorX;
                    int y = lp.FloorY;
                    // The index is rebuilt from the pixel's floored coordinates, which matches its
                    // key in m_AllLakesPixelHash as CreateLakes stores it.
                    int indexInLake = (x + (y*m_nx));
                    writer.Write(indexInLake);
                }
            }
        }

        /// <summary>
        /// Grows a lake and gives every pixel in it one shared outlet Pixel. With bRepairLake false
        /// it starts fresh from the local minimum at (ix, iy). With bRepairLake true, (ix, iy) must
        /// be a stored lake pixel; its lake is removed from m_LakesHash and regrown from its
        /// current extent. Candidate cells are kept in a SortedList, and the code reads Keys[0] as
        /// the lowest. The lake level is the elevation of the outlet cell.
        /// </summary>
        private Hashtable CreateLakePixels(int ix, int iy, bool bRepairLake)
        {
            #region Create Lake Pixels
            try
            {
                float delVal = m_elevationRaster.DelVal;
                Hashtable lake = new Hashtable(50);
                SortedList<LakePixel, int> boundaryPixels = new SortedList<LakePixel, int>();
                Pixel outletNode = null;
                // A fresh lake may only start at a cell the direction raster marks LOCALMIN; any
                // other cell throws.
                if (!bRepairLake)
                {
                    if (m_directionRaster.GetDirection(ix, iy) != DirectionRaster.directionEnum.LOCALMIN)
                    {
                        throw new Exception("Application programmer error.\nLocal minimum expected in GetLakePixels");
                    }
                    var sp = new LakePixel(ix, iy);
                    sp.Z = m_elevationRaster.GetZValue(ix, iy);
                    int index = ix + iy*m_nx;
                    // A minimum already inside a stored lake yields an empty table. CreateLakes
                    // checks this before calling, so it does not reach this return.
                    if (m_AllLakesPixelHash.Contains(index))
                    {
                        return lake;
                    }
                    lake.Add(index, sp);
                    // The minimum's eight neighbours become the first boundary, each stored with
                    // its cell index as the value. A neighbour outside the raster throws, so the
                    // minimum must not sit on the raster edge.
                    foreach (DirectionRaster.directionEnum dir in DirectionRaster.EightCompassDirections)
                    {
                        int xPrim, yPrim;
                        DirectionRaster.GoInDirection(ix, iy, dir, out xPrim, out yPrim);
                        if (!IsInside(xPrim, yPrim))
                        {
                            throw new Exception("Application programmer error.\nNeighbour to local minimum can't be outside raster");
                        }
                        int indexPrim = xPrim + (yPrim*m_nx);
                        LakePixel bp = new LakePixel(xPrim, yPrim);
                        bp.Z = m_elevationRaster.GetZValue(xPrim, yPrim);

                        try
                        {
                            // SortedList.Add throws when its comparer finds an equal key already
                            // present; the exception is rethrown to the caller.
                            boundaryPixels.Add(bp, indexPrim);
                        }
                        catch (Exception ex)
                        {
                            throw ex;
                        }
                    }
                    // With no boundary cell the minimum is its own outlet at its own elevation.
                    if (boundaryPixels.Values.Count == 0)
                    {
                        outletNode = new Pixel(sp.FloorX, sp.FloorY);
                        outletNode.Z = sp.Z;
                        sp.outletPixel = outletNode;
                        return lake;
                    }
                }
                else
                {
                    // We are repairing an already created lake. Find this lake.
                    int index = ix + iy*m_nx;
                    // The lake is found through the stored pixel's outlet, because m_LakesHash is
                    // keyed by outlet index.
                    LakePixel sp = m_AllLakesPixelHash[index] as LakePixel;
                    Pixel outlet = sp.outletPixel;
                    int formerOutletIndex = outlet.FloorX + outlet.FloorY*m_nx;
                    Hashtable formerlake = m_LakesHash[formerOutletIndex] as Hashtable;
                    // The lake is taken out now and stored again by the caller under whatever
                    // outlet the regrowth finds, which may be a different cell.
                    m_LakesHash.Remove(formerOutletIndex);
                    lake = formerlake;
                    // Create boundary pixels from this lake
                    _CreateBoundaryPixelsFromLake(lake, boundaryPixels);
                    if (boundaryPixels.Count == 0)
                    {
                        throw new Exception("Program error: Lake with no boundary pixels found");
                    }

                    // Test if this could possible be a lake
                    float lakeLevel = sp.outletPixel.Z;
                    float minBoundary = boundaryPixels.Keys[0].Z;
                    bool isLake = IsLake(boundaryPixels.Keys[0]);
                    // When the lowest boundary cell is not a lake and lies below the current
                    // level, water already leaves there, so no growth is needed. For example, a
                    // level of 12 with a boundary cell at 10 moves the outlet to the lake pixel
                    // next to that cell, at that pixel's elevation.
                    if (!isLake && lakeLevel > minBoundary)
                    {
                        LakePixel lp = FindLakeOutletFromBoundaryPixel(lake, boundaryPixels.Keys[0]);
                        outletNode = new Pixel(lp.FloorX, lp.FloorY);
                        outletNode.Z = lp.Z;
                        foreach (LakePixel lp2 in lake.Values)
                        {
                            lp2.outletPixel = outletNode;
                        }
                        return lake;
                    }
                }
                // Growth loop. For example, a minimum at 5 with neighbours 7, 8 and 9 first takes
                // the 7 and adds its outer neighbours. If a later cell at 9 has an outside
                // neighbour at 6, that cell becomes the outlet and the lake level is 9.
                bool isFlowOutOfLake = true;
                while (isFlowOutOfLake)
                {
                    // The lowest candidate is taken out first, so cells join the lake in rising
                    // order of elevation and the first spill found is at the lowest possible
                    // level.
                    LakePixel cp = boundaryPixels.Keys[0];
                    boundaryPixels.RemoveAt(0);
                    #region check if a) normal case b) the neighbor find is not a legal nieghbor (as it has the same water level as that owned by another lake

                    ix = cp.FloorX;
                    iy = cp.FloorY;
                    int index = (ix + (iy*m_nx));
                    float zCp = cp.Z;
                    // Case b: the candidate already belongs to another stored lake, so the
                    // question is whether the two lakes stand at one level and should become one.
                    if (m_AllLakesPixelHash.Contains(index))
                    {
                        // Case b) not normal lake area boundary but another neighboring lake area at same level and should be merged
                        // BUT lake area is not yet filled so not very efficient avoid if possible
                        LakePixel lp = m_AllLakesPixelHash[index] as LakePixel;
                        Pixel poutlet = lp.outletPixel;
                        // Finds the cell the other lake drains into by stepping from its outlet in
                        // its out-of-lake direction.
                        var directionFromLake = GetStepestDescentDirectionOutOfLake(poutlet.FloorX, poutlet.FloorY);
                        int outletX, outletY;
                        DirectionRaster.GoInDirection(poutlet.FloorX, poutlet.FloorY, directionFromLake, out outletX,
                                                      out outletY);
                        int outletIndex = outletX + (outletY*m_nx);
                        // If the other lake drains into a cell already in this lake, the two are
                        // treated as one level and merged.
                        bool isAlreadyHaveOutletInNeighbor = lake.Contains(outletIndex);
                        bool isTheSameLakeLevel = false;
                        if (isAlreadyHaveOutletInNeighbor)
                        {
                            isTheSameLakeLevel = true;
                        }
                        else if (cp.outletPixel == null)
                        {
                            // For a candidate without an outlet of its own, its elevation is
                            // compared with the other lake's outlet elevation.
                            isTheSameLakeLevel = (lp.outletPixel.Z == cp.Z);
                        }
                        else
                            //if lake level as outlet is the same then we should add all lake pixels in the lake area to the current group of bounday1 heights
                        {
                            // Both outlet elevations must be exactly equal as floats for a merge.
                            isTheSameLakeLevel = (lp.outletPixel.Z == cp.outletPixel.Z);
                        }
                        if (isTheSameLakeLevel)
                        {
                            // Add lake areas belonging to the other lake to list
                            Hashtable newLakePixelsHash = FindAllLakePixelsWithSameOutlet(lp);
                            AddBoundaryPixelsFromLake(boundaryPixels, newLakePixelsHash, lake);
                            foreach (LakePixel newLakePixel in newLakePixelsHash.Values)
                            {
                                int indexNewLakePixel = newLakePixel.FloorX + newLakePixel.FloorY*m_nx;
                                try
                                {
                                    // The contains check keeps Hashtable.Add from throwing on a
                                    // pixel this lake already holds.
                                    if (!lake.Contains(indexNewLakePixel))
                                    {
                                        lake.Add(indexNewLakePixel, newLakePixel);
                                    }

                                    // A pixel that is now inside the lake must not stay a
                                    // candidate, or it would be taken out again later.
                                    if (boundaryPixels.ContainsValue(indexNewLakePixel))
                                    {
                                        int newLakeindex = boundaryPixels.IndexOfValue(indexNewLakePixel);
                                        boundaryPixels.RemoveAt(newLakeindex);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    throw ex;
                                }
                            }
                            // Remove old lake info from lakeHash
                            int removeOutletIndex = poutlet.FloorX + (poutlet.FloorY*m_nx);
                            // The absorbed lake loses its own entry, since its pixels now belong
                            // to this lake.
                            m_LakesHash.Remove(removeOutletIndex);
                            // After having merged two lakes into one bigger lake the lowest neighbor may be lower then the level of the outlet 
                            // and should be repaired, begin on the same lake once again
                            LakePixel lpixel = boundaryPixels.Keys[0];
                            // After a merge the new lowest candidate can lie below the merged
                            // cell's elevation, as with a merge at 12 and a candidate at 11. The
                            // water then spills there, so the outlet becomes the lake pixel next
                            // to it and growth stops.
                            if (lpixel.Z < zCp)
                            {
                                LakePixel lp2 = FindLakeOutletFromBoundaryPixel(lake, lpixel);
                                outletNode = new Pixel(lp2.FloorX, lp2.FloorY);
                                outletNode.Z = lp2.Z;
                                foreach (LakePixel lp3 in lake.Values)
                                {
                                    lp3.outletPixel = outletNode;
                                }
                                return lake;
                            }
                        }
                        else
                        {
                            // A neighbouring lake at a different level: this lake spills toward
                            // it, so the outlet is the lake pixel next to the candidate and growth
                            // stops.
                            LakePixel lp2 = FindLakeOutletFromBoundaryPixel(lake, cp);
                            outletNode = new Pixel(lp2.FloorX, lp2.FloorY);
                            outletNode.Z = lp2.Z;
                            foreach (LakePixel lp3 in lake.Values)
                            {
                                lp3.outletPixel = outletNode;
                            }
                            return lake;
                        }
                    }
                    else //normal case (not re)
                    {
                        // Normal case: the candidate cell joins the lake. The check avoids a
                        // duplicate key if the cell is already there.
                        if (!lake.Contains(index))
                        {
                            lake.Add(index, cp);
                        }

                        // A cell on the edge of the data area drains off the raster, so it becomes
                        // the outlet at its own elevation.
                        if (!m_elevationRaster.HasNeighborsInAllDirections(ix, iy))
                        {
                            outletNode = new Pixel(ix, iy);
                            outletNode.Z = cp.Z;
                            foreach (LakePixel lp in lake.Values)
                            {
                                lp.outletPixel = outletNode;
                            }
                            return lake;
                        }

                        // Each neighbour that is inside the raster and neither a candidate nor a
                        // lake cell is either an exit or a new candidate.
                        foreach (DirectionRaster.directionEnum dir in DirectionRaster.EightCompassDirections)
                        {
                            int xPrim, yPrim;
                            DirectionRaster.GoInDirection(ix, iy, dir, out xPrim, out yPrim);
                            LakePixel bp = new LakePixel(xPrim, yPrim);
                            bp.Z = m_elevationRaster.GetZValue(xPrim, yPrim);
                            int indexPrim = xPrim + (yPrim*m_nx);

                            if ((IsInside(xPrim, yPrim)) && !boundaryPixels.ContainsValue(indexPrim) &&
                                (!lake.Contains(indexPrim)))
                            {
                                // A neighbour with no data or lower than the current cell means
                                // water can leave here, so the current cell becomes the outlet.
                                // The scan still goes on over the remaining neighbours.
                                if (bp.Z == delVal || bp.Z < zCp)
                                {
                                    // Test for special case. Lower neihghbor may not always mean lakeflow out of lake...
                                    // Height of lower neighbor may be at a lake level
                                    if (m_AllLakesPixelHash.Contains(indexPrim))
                                    {
                                        // A lower neighbour that is a lake cell is an exit only
                                        // when that lake's level is below the current cell;
                                        // otherwise it is not marked as an exit.
                                        if (GetLakeLevel(xPrim, yPrim) < zCp)
                                        {
                                            isFlowOutOfLake = false;
                                            outletNode = new Pixel(ix, iy);
                                            outletNode.Z = cp.Z;
                                        }
                                    }
                                    else
                                    {
                                        // A lower neighbour that is not in any lake is an exit.
                                        isFlowOutOfLake = false;
                                        outletNode = new Pixel(ix, iy);
                                        outletNode.Z = cp.Z;
                                    }
                                }
                                else
                                {
                                    try
                                    {
                                        // A higher neighbour not yet seen becomes a candidate to
                                        // be taken out later in rising order.
                                        boundaryPixels.Add(bp, indexPrim);
                                    }
                                    catch (Exception ex)
                                    {
                                        throw ex;
                                    }
                                }
                            }
                        }
                        // With no candidates left, the last cell taken is the outlet.
                        if (boundaryPixels.Values.Count == 0)
                        {
                            outletNode = new Pixel(ix, iy);
                            outletNode.Z = cp.Z;
                            isFlowOutOfLake = false;
                        }
                    }

                    #endregion
                }
                // All pixels share one outlet object, so later code can take any pixel's outlet as
                // the lake's outlet.
                foreach (LakePixel lp in lake.Values)
                {
                    lp.outletPixel = outletNode;
                }
                return lake;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            #endregion
        }

        #region Debugging support
        public void dumpLakes(int localMinPointX, int localMinPointY)
        {
            foreach (Hashtable lake in m_LakesHash.Values)
            {
                foreach (LakePixel lpixel in lake.Values)
                {
                }
            }
        }

        public void dumpLake(Hashtable lake)
        {
            foreach (LakePixel lpixel in lake.Values)
            {
            }
        }
        #endregion

        /// <summary>
        /// Gives back the stored pixel if there is one. A flat cell that is not stored is traced to
        /// its outlet and returned without being stored, as it belongs to no lake in m_LakesHash.
        /// Otherwise the result is null.
        /// </summary>
        public LakePixel GetLakePixel(int ix, int iy)
        {
            int index = ix + (iy*m_nx);
            if (m_AllLakesPixelHash.Contains(index))
            {
                return m_AllLakesPixelHash[index] as LakePixel;
            }

            if (IsLake(ix, iy))
            {
                int ixOutlet, iyOutlet;
                GetOutlet(ix, iy, out ixOutlet, out iyOutlet);
                LakePixel lpix = new LakePixel(ix, iy);
                lpix.Z = m_elevationRaster.GetZValue(ix, iy);
                // _TraceToOutlet only follows cells of equal elevation, so the outlet's elevation
                // is taken to equal this cell's.
                lpix.outletPixel = new Pixel(ixOutlet, iyOutlet);
                lpix.outletPixel.Z = lpix.Z;
                return lpix;
            }
            return null;
        }

        public void CreateLakes()
        {
            #region Description
            // Loop through all local minimum and store the lakes

            // Note: It may appear that a local minimum that was not lowest than
            // the lowest neighbor didn't start a lake when the traversal algorithm
            // reach this local minimum because it was already accounted for in
            // another lake. This could be the case for a more randomly ordered
            // set of local minimums
            #endregion
            Collection<Pixel> localMinCollection = m_directionRaster.LocalMinCollection;
            // Counted for each lake grown; the count is not used further here.
            int nLakesStored = 0;
            // Tracking progress
            int countMax = localMinCollection.Count;
            int countIndex = 0;
            DelineationEventInfo ei;
            ei = new DelineationEventInfo();
            ei.ProgressBar_Message = "Preprocessing of local depressions begins";
            ei.ProgressBar_MaxValue = countMax;
            OnPreProcess(ei);
            const int progressUpdate = 200;
            // Progress is reported about every countMax/200 minima, and at least every one. For
            // example, 1000 minima gives a step of 5, with reports at 1, 6, 11 and so on, because
            // the test is (countIndex - 1) % 5 == 0; a step of 1 reports every minimum.
            int progressStep = countMax/progressUpdate;
            if (progressStep == 0)
            {
                progressStep = 1;
            }
            // Warns about a raster where more than 30 percent of more than 100,000 cells are local
            // minima. For example, 150,000 minima among 400,000 cells is 37.5 percent. Answering
            // No throws CanceledByUserException before any lake is grown.
            int noOfLocalMinima = localMinCollection.Count;
            double noOfPixels = m_nx*m_ny;
            double badConditionLimit = 30.0;
            double percentageLocalMinima = (noOfLocalMinima/noOfPixels)*100.0;
            if (percentageLocalMinima > badConditionLimit && noOfPixels > 100000.0)
            {
                string message =
                    "The number of local depressions is unusually high.\nThis is typical caused by wrong NODATA_value in the raster.\nThe preprocessing phase might be very time consuming, do you want to continue anyway?";
                if (MessageBox.Show(message, "Warning", MessageBoxButtons.YesNo) == DialogResult.No)
                {
                    throw new CanceledByUserException("Preprocessing canceled by user");
                }
            }
            foreach (Pixel pixel in localMinCollection)
            {
                countIndex++;
                if ((countIndex - 1)%progressStep == 0)
                {
                    ei = new DelineationEventInfo();
                    ei.ProgressBar_Message = String.Format("Preprocessing local depression no {0} of {1}", countIndex,
                                                           countMax);
                    // The bar is moved forward by one step per report, matching the spacing of
                    // reports.
                    ei.ProgressBar_IncrementValue = progressStep;
                    OnPreProcess(ei);

                    // The cancel flag is read from the event info after it has been raised; when
                    // set, the whole preprocessing stops with CanceledByUserException.
                    if (ei.cancelOperation)
                    {
                        throw new CanceledByUserException("Preprocessing canceled by user");
                    }
                }

                // The simpel lake handling - CreateLakePixels - doesn't handle
                // "images" NODATA_value-values surrounded by real values at the borders of the data area 
                // For now we simply exclude local minimum points with not full neighbors when defining lakes, but neighbor do have directions towards the lake
                if ((m_elevationRaster.HasNeighborsInAllDirections(pixel.FloorX, pixel.FloorY)) &&
                    (!m_AllLakesPixelHash.Contains(pixel.FloorX + (pixel.FloorY*m_nx))))
                {
                    nLakesStored++;

                    bool firstPixelInLake = true;
                    int outletcode = -1;
                    Hashtable lake = CreateLakePixels(pixel.FloorX, pixel.FloorY, false);

                    // The FloorX and FloorY values of each lake pixel is used as hashtable indices 
                    // Is this index already pressent in the hashtable of all lake pixels ...
                    // If so let the old lake pixel lose its hashtable entry
                    foreach (LakePixel lakepixel in lake.Values)
                    {
                        // A grown lake can take in cells already stored for another lake, so any
                        // old entry is removed first; Hashtable.Add would throw on the duplicate
                        // key.
                        int xx = lakepixel.FloorX;
                        int yy = lakepixel.FloorY;
                        if (m_AllLakesPixelHash.Contains(xx + (yy*m_nx)))
                        {
                            m_AllLakesPixelHash.Remove(xx + (yy*m_nx));
                        }
                        m_AllLakesPixelHash.Add(xx + (yy*m_nx), lakepixel);
                        if (firstPixelInLake)
                        {
                            firstPixelInLake = false;
                            Pixel outlet = lakepixel.outletPixel;
                            // The first pixel's outlet stands for the whole lake, since
                            // CreateLakePixels gives every pixel the same outlet. An empty lake
                            // leaves outletcode at -1.
                            outletcode = outlet.FloorX + (outlet.FloorY*m_nx);
                        }
                    }
                    try
                    {
                        // A new lake replaces any lake already stored under the same outlet index.
                        if (m_LakesHash.Contains(outletcode))
                        {
                            m_LakesHash.Remove(outletcode);
                        }
                        m_LakesHash.Add(outletcode, lake);
                    }
                    catch (Exception ex)
                    {
                        throw ex;

                    }
                }
            }

            // Post process startes
            _PostProcessLakes();

            // Tracking progress
            ei = new DelineationEventInfo();
            ei.ProgressBar_Message = "End of preprocessing local depressions";
            ei.ProgressBar_Value = countMax;
            OnPreProcess(ei);
        }

        /// <summary>
        /// Removes depressions by raising elevations instead of building lake tables. Each pass
        /// fills every current local minimum's upstream area to its pour elevation; directions are
        /// then recomputed and the pass repeats. It stops when no minima remain, the count of
        /// minima stays the same as in the pass before, the user cancels, or an error is thrown
        /// after too many passes.
        /// </summary>
        public void FillLakes()
        {
            DelineationEventInfo ei = new DelineationEventInfo();
            int countIteration = 0;
            int countLocalMinimum = 0;
            while (true)
            {
                // The first pass uses the minima already in the direction raster; each later pass
                // recomputes directions from the filled elevations first.
                if (++countIteration > 1)
                {
                    m_directionRaster.SetSteepestDescentForFilledData(m_elevationRaster.fArrar,
                                                                      m_elevationRaster.DelVal);
                }
                // An unchanged count of minima ends the loop, as filling has stopped removing
                // them.
                if (m_directionRaster.LocalMinCollection.Count == 0 ||
                    m_directionRaster.LocalMinCollection.Count == countLocalMinimum) break;
                countLocalMinimum = m_directionRaster.LocalMinCollection.Count;
                // Progress is reported every (count/100 + 1) minima; for example 250 minima gives
                // a report every 3rd.
                int progressCondition = (countLocalMinimum/ 100) + 1;
                string messageFormat = "Iteration {0}: Filling local depression ({1} of {2})";
                ei.ProgressBar_Message = string.Format(messageFormat, countIteration, 0, countLocalMinimum);
                ei.ProgressBar_Value = 0;
                ei.ProgressBar_MaxValue = countLocalMinimum;
                OnPreProcess(ei);
                foreach (Pixel pixel in m_directionRaster.LocalMinCollection)
                {
                    // The minimum's upstream cells are filled up to their pour elevation.
                    PixelHash ph = m_directionRaster.GetUpstreamPixels(pixel);
                    float elevationPour = m_elevationRaster.GetPourElevation(ph);
                    m_elevationRaster.FillLake(ph, elevationPour);
                    ei.ProgressBar_Value++;
                    if (ei.ProgressBar_Value%progressCondition == 0)
                    {
                        ei.ProgressBar_Message = string.Format(messageFormat, countIteration, ei.ProgressBar_Value,
                                                               countLocalMinimum);
                        OnPreProcess(ei);
                    }

                    if (ei.cancelOperation) break;
                }
                if (!ei.cancelOperation)
                {
                    // Once a pass numbered above 30 has filled and not been cancelled, an
                    // exception is thrown.
                    if (countIteration > 30)
                    {
                        throw new Exception("Too many interations while preprocessing elevation data.");
                    }
                    // Go on with the next iteration ...
                }
                else
                {
                    break;
                }
            }
            // Set even after a cancel, with the progress bar then showing the cancel message.
            _lakesTraced = true;
            if (ei.cancelOperation)
            {
                ei.ProgressBar_Value = 0;
                ei.ProgressBar_Message = "Cancelled by user";
            }
            else
            {
                ei.ProgressBar_Message = "Preprocessing complete";
                ei.ProgressBar_Value = 1;
            }
            ei.ProgressBar_MaxValue = 1;
            OnPreProcess(ei);
        }

        /// <summary>
        /// For each lake, points the outlet out of the lake and then every lake cell reachable from
        /// it back toward the outlet, so GetUpstreamPixels can climb through lakes.
        /// </summary>
        private void _BackTraceLakes()
        {
            #region Description
            /*
        Loop through direction matrix and set lake flow direction in flow direction matrix
        Lake flow direction are needed for upstream tracing by 
        directionRaster.GetUpstreamPixels
*/

            // For all lakes
            //    Find outlet pixel (lake O)
            //    Find all contributing pixel to this lake 
            //    Pop this pixel into direction matrix in direction of O
            //
            // O is outlet pixel (saved in each lake pixel)

            #endregion
            foreach (Hashtable lake in m_LakesHash.Values)
            {
                // First find the outlet
                Pixel pOutlet = null;
                // All pixels share the outlet, so the first one in the table is enough.
                foreach (LakePixel lp in lake.Values)
                {
                    pOutlet = lp.outletPixel;
                    break;
                }
                // An empty lake has no outlet and is skipped.
                if (pOutlet != null)
                {
                    // Its direction point out of the lake and is therefore the same as for the outlet
                    m_directionRaster.SetDirection(pOutlet.FloorX, pOutlet.FloorY,
                                                   GetStepestDescentDirectionOutOfLake(pOutlet.FloorX, pOutlet.FloorY));

                    // It has now been traversed
                    Hashtable traversed = new Hashtable(lake.Count);
                    int pOutletIndex = pOutlet.FloorX + (pOutlet.FloorY*m_nx);
                    // The outlet is marked as visited so the walk never overwrites its outward
                    // direction.
                    traversed.Add(pOutletIndex, null);
                    // Now set the lake flow directions starting out from the outlet
                    List<Pixel> leadingEdge = new List<Pixel>();
                    leadingEdge.Add(pOutlet);
                    _BackTraceLake(leadingEdge, lake, traversed);
                }
            }
            _lakesTraced = true;
        }

        /// <summary>
        /// Breadth-first walk over 8-connected lake cells, one ring at a time. Each newly reached
        /// cell gets the direction back to the cell that reached it, so every chain of directions
        /// ends at the outlet. Lake cells not connected to the outlet through lake cells keep their
        /// old direction.
        /// </summary>
        private void _BackTraceLake(List<Pixel> leadingEdge, Hashtable lake, Hashtable traversed)
        {
            while (leadingEdge.Count > 0)
            {
                List<Pixel> nextLeadingEdge = new List<Pixel>();
                foreach (Pixel pixel in leadingEdge)
                {
                    int ix = pixel.FloorX;
                    int iy = pixel.FloorY;
                    foreach (DirectionRaster.directionEnum dir in DirectionRaster.EightCompassDirections)
                    {
                        int xPrim, yPrim;
                        DirectionRaster.GoInDirection(ix, iy, dir, out xPrim, out yPrim);
                        int indexPrim = xPrim + (yPrim*m_nx);
                        if (IsInside(xPrim, yPrim) && lake.ContainsKey(indexPrim))
                        {
                            if (!traversed.Contains(indexPrim))
                            {
                                // The reverse of the step taken points from the new cell back to
                                // the one it was reached from.
                                m_directionRaster.SetDirection(xPrim, yPrim,
                                                               DirectionRaster.GetReverseDirection(dir));
                                traversed.Add(indexPrim, null);
                                nextLeadingEdge.Add(lake[indexPrim] as LakePixel);
                            }
                        }
                    }
                }
                leadingEdge = nextLeadingEdge;
            }
        }

        /// <summary>
        /// True after _BackTraceLakes or FillLakes has run.
        /// </summary>
        public bool LakesTraced
        {
            get { return _lakesTraced; }
        }

        /// <summary>
        /// Uses the floored coordinates, as every index in this class does.
        /// </summary>
        public bool IsLake(Pixel pixel)
        {
            int ix = pixel.FloorX;
            int iy = pixel.FloorY;
            return IsLake(ix, iy);
        }

        /// <summary>
        /// Cells outside the grid, or a grid not yet sized (-1), are never lakes. A stored lake
        /// pixel is always a lake. Any other cell counts as a lake when it is flat and has no lower
        /// neighbour.
        /// </summary>
        public bool IsLake(int ix, int iy)
        {
            #region Description
            // Note: Flat area is not a lake if its lower neighbor isn't higher. In order not to treat that flat area
            // as a lake this function must not use GetLakePixel (which returns a lakepixel independent of whether
            // the pixel is lower than its lowest neighbor or not).
            #endregion
            if (m_nx == -1 || m_ny == -1)
            {
                return false;
            }
            if (ix < 0 || ix >= m_nx)
            {
                return false;
            }
            if (iy < 0 || iy >= m_ny)
            {
                return false;
            }
            // For example, a cell at 10 with a neighbour at 10 and none lower is a lake; a cell at
            // 10 with neighbours at 10 and 9 is not.
            if (m_AllLakesPixelHash.Contains((ix + iy*m_nx)))
            {
                return true;
            }
            // Its not in the existing list, use one of the lake criterias ...
            return _IsFlat(ix, iy) && !_HasLowerNeighbor(ix, iy);
        }

        // A pixel is flat when at least one of its neighbors has the same value
        private bool _IsFlat(int ix, int iy)
        {
            // A cell without data is never flat; neighbours outside the raster are skipped.
            float mainValue = m_elevationRaster.GetZValue(ix, iy);
            if (mainValue != m_elevationRaster.DelVal)
            {
                foreach (DirectionRaster.directionEnum dir in DirectionRaster.EightCompassDirections)
                {
                    int xPrim, yPrim;
                    DirectionRaster.GoInDirection(ix, iy, dir, out xPrim, out yPrim);
                    if (IsInside(xPrim, yPrim))
                    {
                        float primValue = m_elevationRaster.GetZValue(xPrim, yPrim);
                        if (primValue == mainValue)
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        // A pixel has a lower neighbor when a defined neighbor has a smaller value
        private bool _HasLowerNeighbor(int ix, int iy)
        {
            // Neighbours without data never count as lower.
            float mainValue = m_elevationRaster.GetZValue(ix, iy);
            foreach (DirectionRaster.directionEnum dir in DirectionRaster.EightCompassDirections)
            {
                int xPrim, yPrim;
                DirectionRaster.GoInDirection(ix, iy, dir, out xPrim, out yPrim);
                if (IsInside(xPrim, yPrim))
                {
                    float primValue = m_elevationRaster.GetZValue(xPrim, yPrim);
                    if (primValue != m_elevationRaster.DelVal && primValue < mainValue)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Cells outside the raster give float.MaxValue, so callers that test for a lower level
        /// never take them. The level is read from the elevation raster at the outlet cell, not
        /// from the stored outlet Z.
        /// </summary>
        public float GetLakeLevel(int ix, int iy)
        {
            if (!IsInside(ix, iy))
            {
                return float.MaxValue;
            }
            if (!IsLake(ix, iy))
            {
                throw new Exception("Level of lake is undefined");
            }
            LakePixel lpixel = GetLakePixel(ix, iy);
            Pixel outlet = lpixel.outletPixel;
            return m_elevationRaster.GetZValue(outlet.FloorX, outlet.FloorY);
        }

        // Always use GetOutlet - not LakePixel.outletPixel
        public void GetOutlet(int ix, int iy, out int ixOutlet, out int iyOutlet)
        {
            // Stored lake pixels give their stored outlet. A flat cell is traced along the
            // direction raster, and any other cell throws. The flat branch does not also require
            // the cell to have no lower neighbour, as IsLake does.
            int index = ix + (iy*m_nx);
            if (m_AllLakesPixelHash.Contains(index))
            {
                LakePixel lp = m_AllLakesPixelHash[index] as LakePixel;
                ixOutlet = lp.outletPixel.FloorX;
                iyOutlet = lp.outletPixel.FloorY;
            }
            else if (_IsFlat(ix, iy))
            {
                _TraceToOutlet(ix, iy, out ixOutlet, out iyOutlet);
            }
            else
            {
                ixOutlet = ix;
                iyOutlet = iy;
                throw new Exception("Application programmer error.\nUnexpected pixel look-up");
            }
        }

        // This isn't the popular way of determining the outlet. This info is already stored in the 
        // lake pixels for each lake. When the outlet of a lake is known GetOutlet returns immediately.
        // For a flat cell of no lake it traces all the way, and stores nothing.
        private void _TraceToOutlet(int ix, int iy, out int ixOutlet, out int iyOutlet)
        {
            // Walks the direction raster from (ix, iy) while the next cell has the same elevation.
            // For example, three cells at 10 leading east to a cell at 8 stop on the third cell at
            // 10.
            DirectionRaster.directionEnum dir = m_directionRaster.GetDirection(ix, iy);
            // The flat is followed in a loop, as it can be far longer than the call stack allows
            while (DirectionRaster.EightCompassDirections.Contains(dir))
            {
                int xPrim, yPrim;
                DirectionRaster.GoInDirection(ix, iy, dir, out xPrim, out yPrim);
                // A change in elevation marks the end of the flat; the last cell of the flat is
                // returned.
                if (m_elevationRaster.GetZValue(ix, iy) != m_elevationRaster.GetZValue(xPrim, yPrim))
                {
                    break;
                }
                ix = xPrim;
                iy = yPrim;
                dir = m_directionRaster.GetDirection(ix, iy);
            }
            ixOutlet = ix;
            iyOutlet = iy;
        }

        /// <summary>
        /// True only for a cell that is the outlet of its stored lake, or of its own traced flat.
        /// </summary>
        public bool IsOutlet(int ix, int iy)
        {
            LakePixel lpixel = GetLakePixel(ix, iy);
            if (lpixel != null)
            {
                int xx = lpixel.outletPixel.FloorX;
                int yy = lpixel.outletPixel.FloorY;
                return ((xx == ix) && (yy == iy));
            }
            return false;
        }

        /// <summary>
        /// Finds where water ends up after leaving the lake at (ix, iy), with a loop rather than
        /// recursion. It steps out from the outlet, and while it lands in a lake above the current
        /// level it jumps to that lake's exit and adopts its level. For example, from level 10 into
        /// a lake at 12 it moves on to that lake's exit. Landing next in a lake at 11 stops there.
        /// </summary>
        public void GetOutOfLakeRecursive(int ix, int iy, out int ixOutsideLake, out int iyOutsideLake)
        {
            // Get the outlet to the lake
            if (!IsLake(ix, iy))
            {
                throw new Exception("Application programmer error.\nGetOutOfLake: Lake pixel expected");
            }
            int xOutlet, yOutlet;
            GetOutlet(ix, iy, out xOutlet, out yOutlet);
            DirectionRaster.directionEnum directionSteepestDescent = GetStepestDescentDirectionOutOfLake(xOutlet, yOutlet);
            DirectionRaster.GoInDirection(xOutlet, yOutlet, directionSteepestDescent, out ixOutsideLake, out iyOutsideLake);

            // Special case preconditioned algorithm may flow back into the lake again. 
            // Instead find pixels below lake level and not in a different lake
            float lakeLevel = m_elevationRaster.GetZValue(xOutlet, yOutlet);
            // A landing cell that is not a lake, or a lake not above the current level, ends the
            // walk and is returned.
            bool flowbackTolake = true;
            do
            {
                if (IsLake(ixOutsideLake, iyOutsideLake))
                {
                    int ixTmp, iyTmp, ixOutlet2, iyOutlet2;
                    GetOutlet(ixOutsideLake, iyOutsideLake, out ixOutlet2, out iyOutlet2);
                    float currentLakeLevel = m_elevationRaster.GetZValue(ixOutlet2, iyOutlet2);
                    DirectionRaster.directionEnum directionSteepestDescent2 =
                        GetStepestDescentDirectionOutOfLake(ixOutlet2, iyOutlet2);
                    DirectionRaster.GoInDirection(ixOutlet2, iyOutlet2, directionSteepestDescent2, out ixTmp, out iyTmp);
                    if (currentLakeLevel > lakeLevel)
                    {
                        ixOutsideLake = ixTmp;
                        iyOutsideLake = iyTmp;
                        lakeLevel = currentLakeLevel;
                    }
                    else
                    {
                        flowbackTolake = false;
                    }
                }
                else
                {
                    flowbackTolake = false;
                }
            } while (flowbackTolake);
        }

        // True steepest descent isn't always what you see outside the lake. 
        // Use this function instead of m_directionRaster.get
        public DirectionRaster.directionEnum GetStepestDescentDirectionOutOfLake(int ix, int iy)
        {
            // (ix, iy) must be a lake's outlet; GetLakePixel looks up its pixel, and the next
            // check throws when (ix, iy) is not its own outlet.
            LakePixel lakepixel = GetLakePixel(ix, iy);

            // ix,iy must in this function be the outlet, ...
            if ((lakepixel.outletPixel.FloorX != ix) || (lakepixel.outletPixel.FloorY != iy))
            {
                throw new Exception(
                    "Application programmer error.\nGetStepestDescentDirectionOutOfLake: Expected outlet node");
            }

            //... and the outlet is as follows:
            int xOutlet = lakepixel.outletPixel.FloorX;
            int yOutlet = lakepixel.outletPixel.FloorY;
            float zOutlet = lakepixel.outletPixel.Z;

            // Pixels inside the lake doesn't count, so instead of using m_directionRaster.GetSteepestDescent(ix, iy, out x, out y) we use the following algorithm:
            // Describing: Look in eight compas directions and return the direction where data is lowest, but only out of the lake
            float delVal = m_elevationRaster.DelVal;
            float min = float.MaxValue;
            float dHmax = float.MaxValue;
            DirectionRaster.directionEnum stepestDescentDirection = DirectionRaster.directionEnum.NONE;
            // An outlet on the edge of the data area gives NONE.
            if (!m_elevationRaster.HasNeighborsInAllDirections(ix, iy))
            {
                return DirectionRaster.directionEnum.NONE;
            }
            foreach (DirectionRaster.directionEnum dir in DirectionRaster.EightCompassDirections)
            {
                int x, y;
                DirectionRaster.GoInDirection(ix, iy, dir, out x, out y);
                bool isOutletNeighbor = false;
                if (IsInside(x, y))
                {
                    // Neighbours in this same lake are recognised by having the same outlet
                    // coordinates, and are ignored.
                    bool isLakeTest = IsLake(x, y);
                    if (isLakeTest)
                    {
                        LakePixel lp = GetLakePixel(x, y);
                        if ((lp.outletPixel.FloorX == xOutlet) && (lp.outletPixel.FloorY == yOutlet))
                        {
                            isOutletNeighbor = true;
                        }
                    }
                    if (!isOutletNeighbor)
                    {
                        float Z;
                        // Neighbours in another lake or flat count at that lake's level, not at
                        // their own elevation; neighbours without data are ignored.
                        if (IsLake(x, y))
                        {
                            Z = GetLakeLevel(x, y);
                        }
                        else
                        {
                            Z = m_elevationRaster.GetZValue(x, y);
                        }
                        if (Z != delVal)
                        {
                            if (Z < min)
                            {
                                // The lowest candidate wins; on equal values the first direction
                                // in EightCompassDirections is kept. dHmax is its height above the
                                // outlet.
                                dHmax = Z - zOutlet;
                                min = Z;
                                stepestDescentDirection = dir;
                            }
                        }
                    }
                }
            }
            // NONE when every candidate is above the outlet or no candidate exists. For example,
            // an outlet at 9 with candidates at 11, 8 and a lake level of 7 picks the lake
            // direction, with dHmax -2.
            if (dHmax > 0f)
            {
                return DirectionRaster.directionEnum.NONE;
            }
            return stepestDescentDirection;
        }

        /// <summary>
        /// Follows steepest descent from (ix, iy) and records each cell's map point before
        /// stepping. The list starts with the starting cell and stops once GoStepestDescent returns
        /// a direction that is not a compass direction.
        /// </summary>
        public Collection<Point> GoStepestDescentVertexPointsToLocalMin(int ix, int iy)
        {
            Collection<Point> points = new Collection<Point>();
            bool bContinue = true;
            do
            {
                points.Add(PixelCoordToMapPoint(ix, iy));
                DirectionRaster.directionEnum dir = m_directionRaster.GoStepestDescent(ix, iy, out ix, out iy);

                if (!DirectionRaster.EightCompassDirections.Contains(dir))
                {
                    bContinue = false;
                }
            } while (bContinue);
            return points;
        }

        /// <summary>
        /// Looks the lake up by the start pixel's outlet index; the Hashtable indexer yields null
        /// when no lake is stored under it.
        /// </summary>
        public Hashtable FindAllLakePixelsWithSameOutlet(LakePixel lakepixelStart)
        {
            int index = lakepixelStart.outletPixel.FloorX + (lakepixelStart.outletPixel.FloorY*m_nx);
            Hashtable lake = m_LakesHash[index] as Hashtable;
            return lake;
        }

        /// <summary>
        /// Adds every cell around oneNewLake that is inside the raster and not already a candidate
        /// or a cell of either lake. Each is added as a new LakePixel with its raster elevation and
        /// its cell index as the value. Cells without data are included here.
        /// </summary>
        public void AddBoundaryPixelsFromLake(SortedList<LakePixel, int> boundaryPixels, Hashtable oneNewLake,
                                              Hashtable existingLakeHash)
        {
            foreach (LakePixel lakepixel in oneNewLake.Values)
            {
                int ix = lakepixel.FloorX;
                int iy = lakepixel.FloorY;
                foreach (DirectionRaster.directionEnum dir in DirectionRaster.EightCompassDirections)
                {
                    int xPrim, yPrim;
                    DirectionRaster.GoInDirection(ix, iy, dir, out xPrim, out yPrim);
                    int indexPrim = xPrim + (yPrim*m_nx);

                    // Checking both lakes keeps cells that are already part of the growing lake
                    // from becoming candidates again.
                    if ((IsInside(xPrim, yPrim)) &&
                        (!boundaryPixels.ContainsValue(indexPrim) && (!oneNewLake.Contains(indexPrim)) &&
                         (!existingLakeHash.Contains(indexPrim))))
                    {
                        LakePixel bp = new LakePixel(xPrim, yPrim);
                        bp.Z = m_elevationRaster.GetZValue(xPrim, yPrim);

                        try
                        {
                            boundaryPixels.Add(bp, indexPrim);
                        }
                        catch (Exception ex)
                        {
                            throw ex;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds the candidate list around an existing lake for regrowth. Cells without data are
        /// left out, unlike in AddBoundaryPixelsFromLake.
        /// </summary>
        private void _CreateBoundaryPixelsFromLake(Hashtable lakeHash, SortedList<LakePixel, int> boundaryPixels)
        {
            foreach (LakePixel lakepixel in lakeHash.Values)
            {
                int ix = lakepixel.FloorX;
                int iy = lakepixel.FloorY;
                foreach (DirectionRaster.directionEnum dir in DirectionRaster.EightCompassDirections)
                {
                    int xPrim, yPrim;
                    DirectionRaster.GoInDirection(ix, iy, dir, out xPrim, out yPrim);
                    int indexPrim = xPrim + (yPrim*m_nx);

                    if ((IsInside(xPrim, yPrim)) &&
                        (!boundaryPixels.ContainsValue(indexPrim) && (!lakeHash.Contains(indexPrim)) &&
                         (m_elevationRaster.GetZValue(xPrim, yPrim) != m_elevationRaster.DelVal)))
                    {
                        LakePixel bp;
                        // A neighbour stored in another lake is reused as the same object,
                        // carrying its outlet. CreateLakePixels then compares that outlet's level
                        // when it meets the cell.
                        if (m_AllLakesPixelHash.Contains(indexPrim))
                        {
                            bp = m_AllLakesPixelHash[indexPrim] as LakePixel;
                        }
                        else
                        {
                            bp = new LakePixel(xPrim, yPrim);
                        }
                        // This sets Z on the shared stored object too, to the raster elevation.
                        bp.Z = m_elevationRaster.GetZValue(xPrim, yPrim);

                        try
                        {
                            boundaryPixels.Add(bp, indexPrim);
                        }
                        catch (Exception ex)
                        {
                            throw ex;
                        }
                    }
                }
            }
        }

        // ********************************************************************************************************************
        public bool DoesOutletNeighborPointsToMe(int ix, int iy, DirectionRaster.directionEnum directionToNeighbor)
        {
            // Given a pixelcoordinate and a direction to a neighbor:
            // The function returns true if the neighbor is an outlet point which doesn't direct into a lake

            // Find the neighbor
            int xPrim, yPrim;
            // True only when the neighbour in the given direction is its lake's outlet and
            // DirectionRaster.PointsToEachOther accepts the given direction together with the
            // outlet's out-of-lake direction.
            DirectionRaster.GoInDirection(ix, iy, directionToNeighbor, out xPrim, out yPrim);

            // Is it a lake?
            if (!IsLake(xPrim, yPrim))
            {
                return false;
            }

            LakePixel lakepixel = GetLakePixel(xPrim, yPrim);

            // Is it an outlet?
            bool isOutlet = ((lakepixel.outletPixel.FloorX == xPrim) && (lakepixel.outletPixel.FloorY == yPrim));
            if (!isOutlet)
            {
                return false;
            }
            // The outlet's real exit comes from the out-of-lake search, not from the direction
            // raster.
            DirectionRaster.directionEnum flowDirFromOutlet = GetStepestDescentDirectionOutOfLake(xPrim, yPrim);
            return (DirectionRaster.PointsToEachOther(directionToNeighbor, flowDirFromOutlet));
        }

        #region Merge lakes with same lake level and repair invalid lakes
        // ********************************************************************************************************************
        private void _PostProcessLakes()
        {
            // Runs up to 30 rounds of merging then repairing, stopping early once a round reports
            // no change. It then writes lake flow directions. Cancelling at any round start or
            // before the back trace throws CanceledByUserException.
            bool changesInLakes = true;
            int noOfIterations = 30;
            for (int ii = 1; ((changesInLakes) && ii <= noOfIterations); ii++)
            {
                DelineationEventInfo ei = new DelineationEventInfo();
                ei.ProgressBar_Message = String.Format("Postprocessing local depressions. Iteration no.: {0}", ii);
                OnPreProcess(ei);

                if (ei.cancelOperation)
                {
                    throw new CanceledByUserException("Preprocessing canceled by user");
                }
                bool anyLakeMerged = _MergeAdjacentLakesWithSameLakeLevel();
                bool anyLakeInvalid = _RepairInvalidLakes();
                // Either kind of change can expose new merges or invalid lakes, so another round
                // follows.
                changesInLakes = (anyLakeMerged || anyLakeInvalid);
            }
            
            // Continue postprocessing, thus set direction in lake area back to the outlet
            DelineationEventInfo ei2 = new DelineationEventInfo();
            ei2.ProgressBar_Message = String.Format("Postprocessing of flow directions in lakes. ");
            OnPreProcess(ei2);

            if (ei2.cancelOperation)
            {
                throw new CanceledByUserException("Preprocessing canceled by user");
            }
            // Directions are written only after the lake tables have settled, since merges and
            // repairs move outlets.
            _BackTraceLakes();
            ei2.ProgressBar_Message = String.Format("End of postprocessing of flow directions in lakes. ");
            OnPreProcess(ei2);
        }

        // ********************************************************************************************************************
        private bool _MergeAdjacentLakesWithSameLakeLevel()
        {
            // For each lake, steps out from its outlet. If the cell reached belongs to a stored
            // lake whose outlet Z is exactly equal, that lake's pixels join this one. For example,
            // lake A with outlet at 12 draining into lake B whose outlet is at 12 takes in all of
            // B. B's entry is then removed.
            int noOfImpossibleMerges = 0;
            bool atLeastOneLakeHasBeenMerged = false; 
            // The keys are copied first because lakes are removed from m_LakesHash inside the
            // loop, and changing a Hashtable while it is enumerated throws.
            List<int> keys=new List<int>(m_LakesHash.Keys.Count);
            foreach (DictionaryEntry de in m_LakesHash)
            {
                keys.Add((int)de.Key );
            }
            foreach (int oldkey in keys)
            {
                #region 
                if (m_LakesHash.Contains(oldkey))
                {
                    Hashtable lakeLevel1 = m_LakesHash[oldkey] as Hashtable;
                    // The key is the outlet index, so this is the outlet cell's own pixel and its
                    // outlet is the lake's outlet.
                    LakePixel outletTest1 = m_AllLakesPixelHash[oldkey] as LakePixel;
                    double zOutlet1 = outletTest1.outletPixel.Z;
                    var stepestdescentDirectionOut1 = GetStepestDescentDirectionOutOfLake(outletTest1.FloorX, outletTest1.FloorY);

                    if (DirectionRaster.IsCompassDirection(stepestdescentDirectionOut1))
                    {
                        int xOutside, yOutside;
                        DirectionRaster.GoInDirection(outletTest1.FloorX, outletTest1.FloorY, stepestdescentDirectionOut1,
                                                      out xOutside, out yOutside);
                        //For now we check if we are actually in a lake first
                        // (a flat cell of no lake is not stored and has no lake to merge with)
                        if (IsLake(xOutside, yOutside) && m_AllLakesPixelHash.Contains(xOutside + (yOutside*m_nx)))
                        {
                            // If the outlet of the other lake is at the same level - and is not allready in this group of lakes
                            LakePixel lakeTestPixel2 = GetLakePixel(xOutside, yOutside);
                            double zOutlet2 = lakeTestPixel2.outletPixel.Z;
                            // Float equality: outlet levels must match exactly to merge.
                            bool atTheSameLevel = zOutlet2 == zOutlet1;
                            if (atTheSameLevel)
                            {
                                // add new lake pixel from this lake into consideration, remove as a boundary pixel, remove as a saparate lake level and add it as a pixel with same outletlevel
                                int outletIndex2 = lakeTestPixel2.outletPixel.FloorX + (lakeTestPixel2.outletPixel.FloorY*m_nx);
                                Hashtable lakeLevel2 = m_LakesHash[outletIndex2] as Hashtable;

                                //added because lakes has not been updated...
                                foreach (DictionaryEntry lakeEntry in lakeLevel2)
                                {
                                    LakePixel oneLakePixel = lakeEntry.Value as LakePixel;
                                    int oneLakePixelKey = (int) lakeEntry.Key;
                                    // The absorbed pixels take this lake's outlet object; their
                                    // entries in m_AllLakesPixelHash are the same objects, so they
                                    // change too.
                                    oneLakePixel.outletPixel = outletTest1.outletPixel; //replacing outlets  
                                    lakeLevel1.Add(oneLakePixelKey, oneLakePixel);
                                }
                                // A lake removed here is skipped when its key comes up later in
                                // the copied list.
                                m_LakesHash.Remove(outletIndex2);
                                // After having merged two lakes into one bigger lake the lowest neighbor may be lower then the level of the outlet and should be repaired, begin on the same lake once again
                                atLeastOneLakeHasBeenMerged = true;
                            }
                        }
                    }
                }
                else
                {
                    noOfImpossibleMerges++;
                }
                #endregion
            }
            return atLeastOneLakeHasBeenMerged;
        }

        // ********************************************************************************************************************
        private bool _RepairInvalidLakes()
        {
            // Note: _MergeAdjacentLakesWithSameLakeLevel should be run before this function is
            try
            {
                // Regrows each stored lake that fails _ValidateLake and stores the result under
                // its possibly new outlet. The return is true when a lake was invalid or when a
                // listed key was already gone, either of which keeps _PostProcessLakes going.
                int noOfInvalidLakes = 0;
                int noOfImpossibleMerges = 0;
                // Keys are copied first because regrowth removes and adds entries in m_LakesHash.
                List<int> keys=new List<int>(m_LakesHash.Keys.Count);
                foreach (DictionaryEntry de in m_LakesHash)
                {
                    keys.Add((int)de.Key );
                }
                foreach (int key in keys)
                {
                    if (m_LakesHash.Contains(key))
                    {
                        Hashtable lakeValid = m_LakesHash[key] as Hashtable;
                        bool isValid = _ValidateLake(lakeValid);
                        if (!isValid)
                        {
                            noOfInvalidLakes++;
                            bool isInvalid = true;
                            // The key is the outlet index, so lp is the outlet pixel, and its lake
                            // is found again inside CreateLakePixels.
                            LakePixel lp = m_AllLakesPixelHash[key] as LakePixel;
                            bool firstPixelInLake = true;
                            int outletcode = -1;
                            // Regrowth uses the outlet's pixel to find and take out its old lake.
                            Hashtable lake = CreateLakePixels(lp.FloorX, lp.FloorY, isInvalid);
                            foreach (LakePixel lakepixel in lake.Values)
                            {
                                int xx = lakepixel.FloorX;
                                int yy = lakepixel.FloorY;
                                if (m_AllLakesPixelHash.Contains(xx + (yy*m_nx)))
                                {
                                    m_AllLakesPixelHash.Remove(xx + (yy*m_nx));
                                }
                                // Regrown pixels replace older entries; the remove comes first so
                                // Hashtable.Add does not throw on the key.
                                m_AllLakesPixelHash.Add(xx + (yy*m_nx), lakepixel);
                                if (firstPixelInLake)
                                {
                                    firstPixelInLake = false;
                                    Pixel outlet = lakepixel.outletPixel;
                                    outletcode = outlet.FloorX + (outlet.FloorY*m_nx);
                                }
                            }
                            try
                            {
                                if (m_LakesHash.Contains(outletcode))
                                {
                                    m_LakesHash.Remove(outletcode);
                                }
                                m_LakesHash.Add(outletcode, lake);
                            }
                            catch (Exception ex)
                            {
                                throw ex;
                            }
                        }
                    }
                    else
                    {
                        noOfImpossibleMerges++;
                    }
                }
                bool atleastOneInvalidLake = ((noOfInvalidLakes != 0) || (noOfImpossibleMerges != 0)); 
                return atleastOneInvalidLake;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        // ********************************************************************************************************************
        private bool _ValidateLake(Hashtable lake)
        {
            // Walks the water path from a lake's outlet. It is valid when the path reaches the
            // edge of the data area, a non-lake cell below the lake level, or a lake with a lower
            // level. For example, level 20 stepping to 22 and then descending to 19 is valid. No
            // outlet, an outlet without data, no outward direction, a revisited cell or running
            // out of steps make it invalid. An exception is caught below and also gives false.
            try
            {
                // Find all boundary pixels around this lake, on or below lowest lake level
                Hashtable traversed = new Hashtable(50);
                Pixel outlet = null;
                foreach (LakePixel lp in lake.Values)
                {
                    outlet = lp.outletPixel;
                    break;
                }
                // Only an empty lake has no outlet here.
                if (outlet == null)
                {
                    return false;
                }
                int currentx = outlet.FloorX;
                int currenty = outlet.FloorY;
                // An outlet on the edge of the data area drains off the raster, which is valid.
                if (!m_elevationRaster.HasNeighborsInAllDirections(currentx, currenty))
                {
                    return true;
                }
                if (m_elevationRaster.GetZValue(currentx, currenty) == m_elevationRaster.DelVal)
                {
                    return false;
                }
                int currentIndex = currentx + (currenty*m_nx);
                traversed.Add(currentIndex, null);
                float lakelevel = GetLakeLevel(currentx, currenty);
                DirectionRaster.directionEnum stepestdescent = GetStepestDescentDirectionOutOfLake(currentx, currenty);
                if (!DirectionRaster.IsCompassDirection(stepestdescent))
                {
                    return false;
                }
                // First step out of the lake; landing on an already visited cell means the path
                // leads straight back.
                DirectionRaster.GoInDirection(currentx, currenty, stepestdescent, out currentx, out currenty);
                currentIndex = currentx + (currenty*m_nx);
                if (traversed.Contains(currentIndex))
                {
                    return false;
                }
                traversed.Add(currentIndex, null);
                //Bug. Sometimes we end up in the same pixel again without even traversing any lake pixels
                int rep = 0;
                // The walk is capped at half the raster's cell count; for a 100 by 80 raster that
                // is 4,000 steps.
                int maxreps = (m_nx*m_ny)/2;
                do
                {
                    // Landing in a lake: a lower level is valid. Otherwise the walk jumps to that
                    // lake's outlet and continues from its exit.
                    if (IsLake(currentx, currenty))
                    {
                        if (GetLakeLevel(currentx, currenty) < lakelevel)
                        {
                            return true;
                        }

                        if (!m_elevationRaster.HasNeighborsInAllDirections(currentx, currenty))
                        {
                            return true;
                        }

                        // If it's a lake pixel then it must have the same 
                        GetOutlet(currentx, currenty, out currentx, out currenty);
                        // The outlet reached through GetOutlet must itself be a lake cell, or an
                        // exception is thrown and ends as invalid below.
                        if (!IsLake(currentx, currenty))
                        {
                            throw new Exception("Program error: A lake pixel is expected");
                        }
                        stepestdescent = GetStepestDescentDirectionOutOfLake(currentx, currenty);
                        if (!DirectionRaster.IsCompassDirection(stepestdescent))
                        {
                            return false;
                        }
                        DirectionRaster.GoInDirection(currentx, currenty, stepestdescent, out currentx, out currenty);
                        if (!m_elevationRaster.HasNeighborsInAllDirections(currentx, currenty))
                        {
                            return true;
                        }
                    }
                    else
                    {
                        // Outside lakes the walk follows the direction raster; a non-lake cell
                        // below the lake level is valid.
                        stepestdescent = m_directionRaster.GoStepestDescent(currentx, currenty, out currentx, out currenty);
                        if (!IsLake(currentx, currenty))
                        {
                            if (m_elevationRaster.GetZValue(currentx, currenty) < lakelevel)
                            {
                                return true;
                            }
                        }
                    }
                    currentIndex = currentx + (currenty*m_nx);
                    if (traversed.Contains(currentIndex))
                    {
                        return false;
                    }
                    traversed.Add(currentIndex, null);
                } while (rep++ < maxreps);
                return false; // we have already given a repear a lake an opportunity
            }
            catch
            {
                // Any exception during the walk marks the lake invalid, so _RepairInvalidLakes
                // regrows it rather than failing.
                return false;
            }
        }

        /// <summary>
        /// Lists the outlet of every stored lake that fails _ValidateLake. The enumeration is not
        /// disturbed because validation does not change m_LakesHash.
        /// </summary>
        public List<Pixel> OutletOfInvalidLakes_DEBUG()
        {
            // Test if any of the lakes are invalid, the lakes are in the list of lakes
            List<Pixel> pixelList = new List<Pixel>();
            foreach (DictionaryEntry de in m_LakesHash)
            {
                Hashtable lake = de.Value as Hashtable;
                int index = (int) de.Key;
                bool isValid = _ValidateLake(lake);
                if (!isValid)
                {
                    LakePixel lp = m_AllLakesPixelHash[index] as LakePixel;
                    pixelList.Add(lp.outletPixel);
                }
            }
            return pixelList;
        }

        /// <summary>
        /// False when some lake is empty, or its outlet is not a lake cell, or its outlet has no
        /// data.
        /// </summary>
        private bool _ValidateAllLakeOutlets_DEBUG()
        {
            // Test that all registered lake outletPixel points 1) are lake points 2) these lake points haven't been
            // merged into part of another lake
            foreach (Hashtable lake in m_LakesHash.Values)
            {
                Pixel outlet = null;
                foreach (LakePixel lp in lake.Values)
                {
                    outlet = lp.outletPixel;
                    break;
                }
                if (outlet == null)
                {
                    return false;
                }
                int ix = outlet.FloorX;
                int iy = outlet.FloorY;
                if (!IsLake(ix, iy))
                {
                    return false;
                }
                if (m_elevationRaster.GetZValue(ix, iy) == m_elevationRaster.DelVal)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Returns the first lake pixel, in Hashtable order, that is one of the eight neighbours of
        /// the boundary cell, and throws if there is none. With several adjacent pixels, the one
        /// chosen depends on that order.
        /// </summary>
        public LakePixel FindLakeOutletFromBoundaryPixel(Hashtable lakePixelHash, LakePixel pixelLowestBoundary)
        {
            int xBoundary = pixelLowestBoundary.FloorX;
            int yBoundary = pixelLowestBoundary.FloorY;
            foreach (LakePixel lp in lakePixelHash.Values)
            {
                int x = lp.FloorX;
                int y = lp.FloorY;
                // A quick test of distance at most one in x and y. The direction loop then
                // confirms a real neighbour, which rules out the boundary cell itself at distance
                // zero.
                bool adjacent = (Math.Abs(x - xBoundary) <= 1 && (Math.Abs(y - yBoundary) <= 1));
                if (adjacent)
                {
                    foreach (DirectionRaster.directionEnum dir in DirectionRaster.EightCompassDirections)
                    {
                        int xTest, yTest;
                        DirectionRaster.GoInDirection(x, y, dir, out xTest, out yTest);
                        if (xTest == xBoundary && yTest == yBoundary)
                        {
                            return lp;
                        }
                    }
                }
            }
            throw new Exception("Pixel is not a boundary pixel to lake");
        }
        #endregion
    }
}
