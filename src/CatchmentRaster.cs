/*
 * Keeps a grid of catchment numbers, one short per cell stored row by row, where 0 marks a cell in
 * no catchment, plus a table from each number to its outlet cell. Catchments are filled in one of
 * two ways: by walking upstream from an outlet cell, breadth first, through the flow directions of
 * a DirectionRaster, or by rasterizing a multipolygon with a horizontal scanline fill. A running
 * counter hands out new numbers in AddCatchmentFromDownstreamPixel and AddCatchment, and
 * UpdateCatchmentShapeFromDownstreamPixel, ClearCatchment and the lookups then take those numbers.
 * GetCatchmentShapeFromPixelInsideCatchment turns one number back into polygons by following cell
 * edges anticlockwise. It keeps a stack of seed cells and a shared set of visited east edges, so
 * that each separate outline is traced once.
 */
using System.Collections;
using System.Collections.Generic;
using LANNOLOR.Solutions.GISManager.Common;
using System;
using System.Windows.Forms;

namespace LANNOLOR.MHydro.CatchmentDelineation.Data
{
    public class CatchmentRaster : BaseRaster
    {
        /// <summary>
        /// One catchment number per cell, at index ix + iy * m_nx; 0 means the cell belongs to no
        /// catchment, and every growth test and lookup below relies on that.
        /// </summary>
        protected short[] m_arrCatchment;
        /// <summary>
        /// Flow directions; _AddCatchment reads them with the same cell indices as this grid to
        /// find which neighbours drain into a cell.
        /// </summary>
        protected DirectionRaster m_DirectionRaster;
        /// <summary>
        /// Consulted only when an outlet may not lie in a lake, to swap the start cell for the
        /// lake's outlet cell.
        /// </summary>
        protected LakeRaster m_lakeRaster;
        protected ElevationRaster m_dem;
        /// <summary>
        /// Last number handed out. It is pre-incremented, so the first number is 1 and 0 stays free
        /// for no catchment. Being a short, it wraps from 32767 to -32768.
        /// </summary>
        protected short m_counter;
        /// <summary>
        /// Maps a catchment number, boxed as int, to its outlet Pixel. Keys must stay ints, because
        /// a boxed short never equals a boxed int here. A missing key reads back as null through
        /// the indexer, which the lookups treat as no outlet.
        /// </summary>
        protected Hashtable m_CatchmentOutletPointHash;

        #region constructor

        /// <summary>
        /// Sets the grid geometry and links the source rasters. The new catchment array is all
        /// zeros, so no cell belongs to any catchment until a fill or a polygon marks it.
        /// </summary>
        public CatchmentRaster(
                    Point lowerLeftPoint,
                    int nx,
                    int ny,
                    double dx,
                    double dy,
                    double rotation,
                    DirectionRaster directionRaster,
                    LakeRaster lakeRaster,
                    ElevationRaster dem)
        {
            this.m_nx = nx;
            this.m_ny = ny;
            this.m_dx = dx;
            this.m_dy = dy;
            this.Rotation = rotation;
            this.m_lowerLeftPoint = lowerLeftPoint;
            // The size nx * ny matches the row-major index used throughout; e.g. nx = 100 and ny =
            // 50 give 5000 cells, with cell (3, 2) at index 203.
            this.m_arrCatchment = new short[nx * ny];
            this.m_DirectionRaster = directionRaster;
            this.m_lakeRaster = lakeRaster;
            this.m_dem = dem;
            this.m_counter = 0;
            this.m_CatchmentOutletPointHash = new Hashtable(100);
        }

        #endregion constructor


        #region Add new ID's new catchments

        /// <summary>
        /// Hands out the next number and grows it upstream from (ix, iy). The counter advances
        /// before _AddCatchment checks anything, so a false result still uses up the number, which
        /// is then left with no cells and no outlet.
        /// </summary>
        public bool AddCatchmentFromDownstreamPixel(bool allowCatchmentOutletInLake, int ix, int iy, out int catchmentNo)
        {
            m_counter++;
            catchmentNo = m_counter;
            return _AddCatchment(allowCatchmentOutletInLake, ix, iy, catchmentNo);
        }

        /// <summary>
        /// Runs the upstream fill again for an existing number from a given cell and replaces its
        /// stored outlet. Old cells are not cleared first, and upstream cells already holding any
        /// nonzero number, this one included, are not walked through again.
        /// </summary>
        public bool UpdateCatchmentShapeFromDownstreamPixel(bool allowCatchmentOutletInLake, int ix, int iy, int catchmentNo)
        {
            return _AddCatchment(allowCatchmentOutletInLake, ix, iy, catchmentNo);
        }

        private bool _AddCatchment(bool allowCatchmentOutletInLake, int ix, int iy, int catchmentNo)
        {
            // Values above 32767 wrap in this cast; e.g. 32768 becomes -32768, so the grid then
            // holds -32768 while the outlet table keeps the key 32768.
            short catchNoAsShort = (short)catchmentNo;

            // Outside the grid, nothing is written and no outlet is recorded.
            if (!IsInside(ix, iy))
            {
                return false;
            }

            DirectionRaster.directionEnum direction = m_DirectionRaster.GetDirection(ix, iy);

            // A cell without a defined flow direction cannot start a catchment; returning false
            // here also leaves the grid and the outlet table untouched.
            if (direction == DirectionRaster.directionEnum.UNDEFINED)
            {
                return false;
            }

            // When lake outlets are not allowed, the start cell becomes the outlet cell reported
            // by the lake raster, and both the stored outlet and the fill use it. That cell is
            // used as given, without the inside and direction checks above.
            if (!allowCatchmentOutletInLake && m_lakeRaster.IsLake(ix, iy))
            {
                m_lakeRaster.GetOutlet(ix, iy, out ix, out iy);
            }

            // Adds the outlet for a new number and overwrites it for an existing one, so the table
            // holds one outlet per number either way.
            if (this.m_CatchmentOutletPointHash[catchmentNo] == null)
            {
                this.m_CatchmentOutletPointHash.Add(catchmentNo, new Pixel(ix, iy));
            }
            else
            {
                this.m_CatchmentOutletPointHash[catchmentNo] = new Pixel(ix, iy);
            }

            // The breadth-first front is keyed by cell index, so a cell enters one front at most
            // once; e.g. with m_nx = 100, cell (3, 2) has key 203.
            Hashtable currentHashOfPixels = new Hashtable();
            Pixel currentPixel = new Pixel(ix, iy);
            int hashKey = ix + iy * m_nx;
            currentHashOfPixels.Add(hashKey, currentPixel);

            // Each pass marks the whole front and then collects the cells that drain into it; the
            // loop ends when a pass finds no unmarked upstream cell.
            while (currentHashOfPixels.Values.Count > 0)
            {
                Hashtable newHashOfPixels = new Hashtable();

                // Process all pixels that also are in the basket as well as updating the wave front leaving the pixels being processed
                // to be their three neighbours pointing towards them.
                foreach (DictionaryEntry de in currentHashOfPixels)
                {
                    int hKey = (int)de.Key;
                    Pixel p = de.Value as Pixel;
                    int catchmentPixelCoordX = p.FloorX;
                    int catchmentPixelCoordY = p.FloorY;

                    // Marking happens as each cell is processed, so the zero test in later steps
                    // and passes treats it as already taken.
                    SetCatchmentNumber(catchNoAsShort, catchmentPixelCoordX, catchmentPixelCoordY);

                    foreach (DirectionRaster.directionEnum otherEightDirection in DirectionRaster.EightCompassDirections)
                    {
                        int otherCatchmentPixelCoordX, otherCatchmentPixelCoordY;

                        // Returns true when the neighbour in that direction flows into this cell,
                        // and gives its coordinates through the out parameters; only such cells
                        // are upstream and can join the next front.
                        if (m_DirectionRaster.DoesNeighborPointsToMe(catchmentPixelCoordX, catchmentPixelCoordY, otherEightDirection, out otherCatchmentPixelCoordX, out otherCatchmentPixelCoordY))
                        {
                            int hshKey = otherCatchmentPixelCoordX + otherCatchmentPixelCoordY * m_nx;

                            // Upstream cells already holding any nonzero number, from another
                            // catchment or this one, end the walk along that path and are never
                            // overwritten. The Contains test drops a cell reached from two cells
                            // of the same front.
                            if (!newHashOfPixels.Contains(hshKey) && GetCatchmentNumber(otherCatchmentPixelCoordX, otherCatchmentPixelCoordY) == 0)
                            {
                                newHashOfPixels.Add(hshKey, new Pixel(otherCatchmentPixelCoordX, otherCatchmentPixelCoordY));
                            }
                        }
                    }
                }

                currentHashOfPixels = newHashOfPixels;
            }

            // True means the outlet was recorded and at least the start cell was marked.
            return true;
        }
        #endregion Add new ID's new catchments

        #region Get/Set the Catchment raster grid

        /// <summary>
        /// Creates a new number from a polygon instead of from flow directions. Cells are marked by
        /// MarkPixelsInsidePolygon, and the outlet is stored as the value MapToPixel gives for the
        /// map point. Unlike the upstream fill, this overwrites cells that already hold another
        /// number.
        /// </summary>
        public void AddCatchment(WellKnownMultiPolygon catchmentMultiPolygon, Point outletPoint, out int catchmentNo)
        {
            m_counter++;
            catchmentNo = m_counter;
            MarkPixelsInsidePolygon(catchmentMultiPolygon, catchmentNo);
            // Indexer assignment adds or replaces the entry, so no Contains test is needed.
            this.m_CatchmentOutletPointHash[catchmentNo] = this.MapToPixel(outletPoint);
        }

        /// <summary>
        /// Fills every ring of every polygon with catchmentNo by scanning raster rows through cell
        /// centres. Each ring is filled on its own, so an inner ring's area is marked like the
        /// outer one rather than left out. Cells beyond the grid are dropped by SetCatchmentNumber.
        /// </summary>
        public void MarkPixelsInsidePolygon(WellKnownMultiPolygon catchmentMultiPolygon, int catchmentNo)
        {
            // A null multipolygon is rejected before any cell is written.
            if (catchmentMultiPolygon == null)
            {
                throw new Exception("Catchment polygon is undefined");
            }

            // Copy the orgination of the catchment raster to temporary variables
            double xOffset = this.m_lowerLeftPoint.X;
            double yOffset = this.m_lowerLeftPoint.Y;

            // Make a point list of the catchment polygon ring
            foreach (WellKnownPolygon poly in catchmentMultiPolygon.Polygons)
            {
                foreach (LinearRing ring in poly.LinearRings)
                {
                    IList<Point> ringPoints = new List<Point>();
                    foreach (Point pt in ring.Points)
                    {
                        // Each vertex is moved into raster-local units: first offset from the
                        // lower-left corner, then turned by the grid rotation, so that cell (i, j)
                        // spans x from i*dx to (i+1)*dx and y from j*dy to (j+1)*dy. With m_cosRot
                        // = 1 and m_sinRot = 0, a vertex at (125, 47) with origin (100, 40)
                        // becomes (25, 7).
                        double xMap = pt.X;
                        double yMap = pt.Y;

                        //Rotation of the grid is handled here
                        double x = m_cosRot * (xMap - xOffset) + m_sinRot * (yMap - yOffset);
                        double y = m_cosRot * (yMap - yOffset) - m_sinRot * (xMap - xOffset);

                        Point pointRaster = new Point(x, y);
                        ringPoints.Add(pointRaster);
                    }

                    if (catchmentMultiPolygon == null)
                    {
                        throw new Exception("No points in catchment polygon ring");
                    }

                    // Bounding box of the ring in raster-local units; it limits both the rows
                    // scanned and the cells that may be marked.
                    double min_x = double.MaxValue;
                    double min_y = double.MaxValue;
                    double max_x = double.MinValue;
                    double max_y = double.MinValue;
                    foreach (Point ringPoint in ringPoints)
                    {
                        if (min_x > ringPoint.X)
                        {
                            min_x = ringPoint.X;
                        }

                        if (min_y > ringPoint.Y)
                        {
                            min_y = ringPoint.Y;
                        }

                        if (max_x < ringPoint.X)
                        {
                            max_x = ringPoint.X;
                        }

                        if (max_y < ringPoint.Y)
                        {
                            max_y = ringPoint.Y;
                        }
                    }

                    // Catchment raster boundary of the polygon.
                    int i_min_x = (int)Math.Floor(min_x / m_dx);
                    int i_min_y = (int)Math.Floor(min_y / m_dy);
                    // The floors give the cell holding each extreme, and the +1 pads the upper end
                    // by one cell; e.g. dx = 10, min_x = 25 and max_x = 47 give columns 2 to 5.
                    int i_max_x = (int)Math.Floor(max_x / m_dx) + 1;
                    int i_max_y = (int)Math.Floor(max_y / m_dy) + 1;

                    // We use a vertical scan to identify the grid inside the polygons.
                    int noPoints = ringPoints.Count;
                    // Holds the x positions where the current row crosses the ring, sized by the
                    // vertex count.
                    double[] listX = new double[noPoints];
                    int indx;

                    // Rows are scanned from top to bottom, each test line running through cell
                    // centres at y = (j + 0.5) * dy; e.g. dy = 10 and j = 3 give y = 35.
                    for (int j = i_max_y; j >= i_min_y; j--)
                    {
                        double val_y = (j + 0.5) * m_dy;

                        // Then find the list of intersections.
                        int cnt = 0;
                        // Visits every vertex once as i1, together with its previous vertex i0 and
                        // next vertex i2, wrapping around the ring; with 4 vertices, i = 4 gives
                        // i1 = 0, i2 = 1 and i0 = 3.
                        for (int i = 1; i <= noPoints; i++)
                        {
                            int i1 = i % noPoints;
                            int i2 = (i + 1) % noPoints;
                            int i0 = (i - 1) % noPoints;

                            // Edge i0 to i1 crosses the row going up, and the crossing x comes
                            // from linear interpolation; e.g. from (0, 30) to (20, 40) at y = 35
                            // the crossing is x = 10. A vertical edge takes its x directly.
                            if (ringPoints[i1].Y > val_y && ringPoints[i0].Y < val_y)
                            {
                                if (ringPoints[i1].X == ringPoints[i0].X)
                                {
                                    listX[cnt] = ringPoints[i1].X;
                                }
                                else
                                {
                                    listX[cnt] = ringPoints[i0].X + ((val_y - ringPoints[i0].Y) * (ringPoints[i1].X - ringPoints[i0].X) / (ringPoints[i1].Y - ringPoints[i0].Y));
                                }
                                cnt++;
                            }

                            // The same crossing, with the edge going down.
                            if (ringPoints[i1].Y < val_y && ringPoints[i0].Y > val_y)
                            {
                                if (ringPoints[i1].X == ringPoints[i0].X)
                                {
                                    listX[cnt] = ringPoints[i1].X;
                                }
                                else
                                {
                                    listX[cnt] = ringPoints[i0].X + ((val_y - ringPoints[i0].Y) * (ringPoints[i1].X - ringPoints[i0].X) / (ringPoints[i1].Y - ringPoints[i0].Y));
                                }
                                cnt++;
                            }

                            // From here on, vertex i1 lies exactly on the row, where neither
                            // interpolation above fires. A vertex touched from one side only, with
                            // both neighbours below (or, next, both above), is counted twice, so
                            // the span it opens closes at once and the even pairing stays aligned.
                            if (ringPoints[i1].Y == val_y && ringPoints[i0].Y < val_y && ringPoints[i2].Y < val_y)
                            {
                                listX[cnt] = ringPoints[i1].X;
                                cnt++;
                                listX[cnt] = ringPoints[i1].X;
                                cnt++;
                            }

                            if (ringPoints[i1].Y == val_y && ringPoints[i0].Y > val_y && ringPoints[i2].Y > val_y)
                            {
                                listX[cnt] = ringPoints[i1].X;
                                cnt++;
                                listX[cnt] = ringPoints[i1].X;
                                cnt++;
                            }

                            // Neighbours lie on opposite sides, so the ring truly crosses the row
                            // at this vertex and it counts once.
                            if (ringPoints[i1].Y == val_y && ringPoints[i0].Y < val_y && ringPoints[i2].Y > val_y)
                            {
                                listX[cnt] = ringPoints[i1].X;
                                cnt++;
                            }

                            if (ringPoints[i1].Y == val_y && ringPoints[i0].Y > val_y && ringPoints[i2].Y < val_y)
                            {
                                listX[cnt] = ringPoints[i1].X;
                                cnt++;
                            }

                            // Ends of a horizontal run lying on the row: a vertex counts once when
                            // the run is entered from below or left towards below.
                            if (ringPoints[i1].Y == val_y && ringPoints[i0].Y < val_y && ringPoints[i2].Y == val_y)
                            {
                                listX[cnt] = ringPoints[i1].X;
                                cnt++;
                            }

                            if (ringPoints[i1].Y == val_y && ringPoints[i0].Y == val_y && ringPoints[i2].Y < val_y)
                            {
                                listX[cnt] = ringPoints[i1].X;
                                cnt++;
                            }
                        }

                        // Sort and use the list of points.
                        Array.Sort(listX, 0, cnt);
                        // Sorted crossings are used in pairs, each pair bounding an inside span of
                        // the row; e.g. crossings 12 and 38 with dx = 10 mark columns 1, 2 and 3,
                        // whose centres 15, 25 and 35 lie between them.
                        for (indx = 0; indx < cnt; indx += 2)
                        {
                            bool lOverStepping = true;
                            // Starts at the column holding the left crossing; a column whose
                            // centre lies left of that crossing is skipped, and the scan stops
                            // once a centre passes the right crossing or the bounding-box edge.
                            for (int ii = (int)Math.Floor(listX[indx] / m_dx); lOverStepping && ii <= i_max_x; ii++)
                            {
                                double gridLineX = m_dx * (ii + 0.5);

                                if (listX[indx] <= gridLineX && gridLineX <= listX[indx + 1])
                                {
                                    if (i_min_x <= ii && ii <= i_max_x && i_min_y <= j && j <= i_max_y)
                                    {
                                        // Mark the catchment grid
                                        SetCatchmentNumber((short)catchmentNo, ii, j);
                                    }
                                }
                                else if (gridLineX > listX[indx + 1])
                                {
                                    lOverStepping = false;
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Writes one cell. Coordinates outside the grid are ignored without error, which lets the
        /// polygon fill pass cells beyond the edge.
        /// </summary>
        public void SetCatchmentNumber(short no, int ix, int iy)
        {
            if (!IsInside(ix, iy))
            {
                return;
            }

            int n = ix + iy * m_nx;
            m_arrCatchment[n] = no;
        }

        /// <summary>
        /// Reads one cell. Unlike SetCatchmentNumber it throws for coordinates outside the grid, so
        /// callers that may step off the edge test IsInside first.
        /// </summary>
        public int GetCatchmentNumber(int ix, int iy)
        {
            if (!IsInside(ix, iy))
            {
                throw new Exception("Catchment pixel coordinate is out of bounds.");
            }

            int n = ix + iy * m_nx;
            return m_arrCatchment[n];
        }

        public bool IsCatchment(Pixel pixel)
        {
            return IsCatchment(pixel.FloorX, pixel.FloorY);
        }

        /// <summary>
        /// False both for cells off the grid and for cells numbered 0; any nonzero value counts,
        /// including a wrapped negative one.
        /// </summary>
        public bool IsCatchment(int ix, int iy)
        {
            if (!IsInside(ix, iy))
            {
                return false;
            }

            return this.GetCatchmentNumber(ix, iy) != 0;
        }

        /// <summary>
        /// If the catchment number in the pixel posistion = 0 then the pixel is not part of a catchment and it is therefore not and outlet pixel.
        /// The outlet pixel coordinates are stored in a hash table with the catchment numbers as the key. The stored outlet of the catchment
        /// is compared to the coordinates of the received pixel.
        /// </summary>
        /// <param name="pixel">Is the pixel coordinate</param>
        /// <returns>true = the coordinate is a catchment outlet</returns>
        public bool IsCatchmentOutlet(Pixel pixel)
        {
            int ix = pixel.FloorX;
            int iy = pixel.FloorY;

            if (!IsInside(ix, iy))
            {
                return false;
            }

            int catchmentNo = GetCatchmentNumber(ix, iy);

            if (catchmentNo == 0)
            {
                return false;
            }

            // The outlet is looked up by the number read from the grid. A number with cells but no
            // stored outlet answers false here.
            Pixel pix = this.m_CatchmentOutletPointHash[catchmentNo] as Pixel;
            if (pix == null)
            {
                return false;
            }

            return pix.FloorX == ix && pix.FloorY == iy;
        }

        /// <summary>
        /// Resets every cell holding the number to 0 with a full scan, then drops its outlet. The
        /// counter is not stepped back, so the add methods do not hand this number out again.
        /// </summary>
        public void ClearCatchment(int no)
        {
            int n = m_ny * m_nx;
            for (int i = 0; i < n; i++)
            {
                if (m_arrCatchment[i] == no)
                {
                    m_arrCatchment[i] = 0;
                }
            }

            if (this.m_CatchmentOutletPointHash[no] != null)
            {
                this.m_CatchmentOutletPointHash.Remove(no);
            }
        }

        public Pixel GetOutletPixelByCatchmentNo(int catchNo)
        {
            return this.m_CatchmentOutletPointHash[catchNo] as Pixel;
        }

        /// <summary>
        /// Full-grid scan. The list comes out column by column, ordered by ix and then iy, and is
        /// empty for a number with no cells.
        /// </summary>
        public List<Pixel> GetPixelsByCatchmentNo(int catchNo)
        {
            List<Pixel> lst = new List<Pixel>();

            for (int ix = 0; ix < this.m_nx; ix++)
            {
                for (int iy = 0; iy < this.m_ny; iy++)
                {
                    int n = ix + iy * m_nx;
                    if (this.m_arrCatchment[n] == catchNo)
                    {
                        lst.Add(new Pixel(ix, iy));
                    }
                }
            }
            return lst;
        }

        #endregion Get/Set the Catchment raster grid

        #region Find the shape of all catchments

        /// <summary>
        /// Builds the multipolygon of the catchment that holds cell (ix, iy), which must lie inside
        /// the grid because GetCatchmentNumber throws otherwise. The start cell is first moved east
        /// to the last cell of its run with the same number, so its east edge lies on the boundary
        /// where tracing begins.
        /// </summary>
        public WellKnownMultiPolygon GetCatchmentShapeFromPixelInsideCatchment(int ix, int iy)
        {
            WellKnownMultiPolygon res = new WellKnownMultiPolygon();

            int pixelX = ix;
            int pixelY = iy;
            int catchmentIndx_IndexOneBased = GetCatchmentNumber(ix, iy);

            while (IsInside(pixelX + 1, pixelY) && GetCatchmentNumber(pixelX + 1, pixelY) == catchmentIndx_IndexOneBased)
            {
                pixelX = pixelX + 1;
            }

            // Seeds are cells of this catchment where an outline may start. Tracing one outline
            // can push more seeds, and the loop below runs until none remain.
            Stack<Pixel> seedPixels = new Stack<Pixel>();
            seedPixels.Push(new Pixel(pixelX, pixelY));

            // In many cases there will be lakes and other holes inside catchment files, so we have to keep track of them so the outline tracer
            // only picks up an outline once.
            Hashtable usedPixels = new Hashtable();

            while (seedPixels.Count > 0)
            {
                // Trace the outline in one of the seed points given
                WellKnownPolygon outline = _TraceCatchmentOutline(seedPixels, usedPixels, catchmentIndx_IndexOneBased);
                // A null result means the seed's outline was already traced, so nothing is added.
                if (outline != null)
                {
                    res.Polygons.Add(outline);
                }
            }
            return res;
        }

        /// <summary>
        /// Traces one closed boundary by walking anti-clockwise from a seed. Cells whose east edge
        /// the trace walks north are recorded in usedPixels; such an edge lies on one outline only,
        /// so a seed whose start edge is recorded returns null and the same outline is not traced
        /// twice. Seeds for other outlines are pushed onto seedPixels.
        /// </summary>
        private WellKnownPolygon _TraceCatchmentOutline(Stack<Pixel> seedPixels, Hashtable usedPixels, int catchmentIndx_IndexOneBased)
        {
            WellKnownPolygon res = new WellKnownPolygon();

            // Pick a seed point from the available seed points left unused so far
            Pixel seedPoint = seedPixels.Pop();

            int pixelX = seedPoint.FloorX;
            int pixelY = seedPoint.FloorY;

            // In case the seed point is not completely in the right upper corner of an 4-pixel then move the
            // seed point to this corner basket
            while (IsInside(pixelX + 1, pixelY) && GetCatchmentNumber(pixelX + 1, pixelY) == catchmentIndx_IndexOneBased)
            {
                pixelX = pixelX + 1;
            }

            // The trace starts on the east edge of this cell, walking north
            if (usedPixels.Contains(pixelX + pixelY * m_nx))
            {
                return null;
            }

            // Find and store eight corners 4-pixel in case the catchment outline should start in a hole
            int southEastSeedPixelX;
            int southEastSeedPixelY;
            // Checks the south-east diagonal. When it holds this catchment but the cell straight
            // south does not, the two cells touch only at a corner, which the edge walk never
            // crosses, so the diagonal cell is kept as a seed for its own outline. A south cell
            // off the grid skips this.
            DirectionRaster.GoInDirection(pixelX, pixelY, DirectionRaster.directionEnum.SOUTHEAST, out southEastSeedPixelX, out southEastSeedPixelY);

            if (IsInside(southEastSeedPixelX, southEastSeedPixelY) && GetCatchmentNumber(southEastSeedPixelX, southEastSeedPixelY) == catchmentIndx_IndexOneBased)
            {
                int southX;
                int southY;
                DirectionRaster.GoInDirection(pixelX, pixelY, DirectionRaster.directionEnum.SOUTH, out southX, out southY);

                if (IsInside(southX, southY) && GetCatchmentNumber(southX, southY) != catchmentIndx_IndexOneBased)
                {
                    Pixel southEastSeedPixel = new Pixel(southEastSeedPixelX, southEastSeedPixelY);
                    int hashKey = southEastSeedPixel.FloorX + southEastSeedPixel.FloorY * m_nx;

                    if (!usedPixels.Contains(hashKey))
                    {
                        seedPixels.Push(southEastSeedPixel);
                    }
                }
            }

            // Now prepare to trace the boundary of the catchment starting in the northeast corner (could also be the upper right corner) of
            // the catchment pixel.
            int currentX = pixelX;
            int currentY = pixelY;
            // The ring starts at the lower-right corner of the start cell and runs up its east
            // edge; this corner is also what the stop test below compares against.
            Point firstVertex = GetCatchmentVertex(currentX, currentY, DirectionRaster.directionEnum.EAST);
            LinearRing ring = new LinearRing();

            ring.Points.Add(firstVertex);
            ring.Points.Add(GetCatchmentVertex(currentX, currentY, DirectionRaster.directionEnum.NORTH));

            // Mark the first catchment pixel as used (it will always be used with this code, but left in place for safety)
            int currHashKey = pixelX + pixelY * m_nx;

            if (!usedPixels.Contains(currHashKey))
            {
                usedPixels.Add(pixelX + pixelY * m_nx, null);
            }

            // The trace direction is set to NORTH, because this is always the the catchment pixel in the upper right corner must point NORTH
            DirectionRaster.directionEnum traceDirection = DirectionRaster.directionEnum.NORTH;
            // Diagonal cells met during the walk. They are pushed as seeds only after the ring is
            // done, once usedPixels holds every east edge this outline walked north.
            List<Pixel> possibleHoleSeedPixels = new List<Pixel>();

            bool continueTracing = true;
            while (continueTracing)
            {
                // Trace one step, anti clockwise here
                Pixel holeSeedPixel;
                // Moves on to the next boundary edge, keeping the catchment on the left of the
                // walk. Afterwards currentX, currentY and traceDirection name the cell and the
                // edge just walked, and GetCatchmentVertex gives that edge's end corner.
                OneStepAlongCatchmentBoundaryAntiClockwise(ref currentX, ref currentY, ref traceDirection, catchmentIndx_IndexOneBased, out holeSeedPixel);

                Point nextVertex = GetCatchmentVertex(currentX, currentY, traceDirection);
                ring.Points.Add(nextVertex);

                // Mark the second and following catchment pixels whose east edge is walked north as used
                int hshKey = currentX + currentY * m_nx;
                if (traceDirection == DirectionRaster.directionEnum.NORTH && !usedPixels.Contains(hshKey))
                {
                    usedPixels.Add(currentX + currentY * m_nx, null);
                }

                // Add to the possible hole seed points to the list of seed points. After this has been done all possible seed points will be in the list
                if (holeSeedPixel != null)
                {
                    possibleHoleSeedPixels.Add(holeSeedPixel);
                }

                // The back track setup has returned to the first encountered corner of the catchment pixel which is in the lover right.
                // Where the cell south of it is outside the area, the walk may pass that corner going west first, and turns south there.
                if (firstVertex.X == nextVertex.X && firstVertex.Y == nextVertex.Y && (traceDirection != DirectionRaster.directionEnum.WEST || (IsInside(pixelX, pixelY - 1) && GetCatchmentNumber(pixelX, pixelY - 1) == catchmentIndx_IndexOneBased)))
                {
                    // Worked case: if the cell south of the start belongs to the catchment, a walk
                    // that reaches the start corner going west along the top of the south-east
                    // cell would next go north up the start edge, so the ring is already closed.
                    // Otherwise the walk turns south there and this outline goes on.
                    continueTracing = false;
                }
            }

            // Use the boundary ring
            res.LinearRings.Add(ring);

            // As discussed here above the possible hole seed points will always be available, so they are filtered accordingly here.
            foreach (Pixel possibleHoleSeedPix in possibleHoleSeedPixels)
            {
                // Filters on the diagonal cell's own key. A seed that passes but whose run ends at
                // an outline already traced is still dropped by the check at the start of the next
                // trace.
                int hShKey = possibleHoleSeedPix.FloorX + possibleHoleSeedPix.FloorY * m_nx;
                if (!usedPixels.Contains(hShKey))
                {
                    seedPixels.Push(possibleHoleSeedPix);
                }
            }

            return res;
        }

        /// <summary>
        /// Returns the map position of the corner of cell (ix, iy) where an edge walked in the
        /// given direction ends, with the cell on the left of the walk. East along the bottom edge
        /// ends at the lower-right corner, north up the east edge at the upper-right, west along
        /// the top at the upper-left, and south down the west edge at the lower-left. Any other
        /// direction throws.
        /// </summary>
        private Point GetCatchmentVertex(int ix, int iy, DirectionRaster.directionEnum direction)
        {
            double pixelX, pixelY;

            // Select the pixel corner belonging to the direction
            switch (direction)
            {
                case DirectionRaster.directionEnum.EAST:
                    pixelX = 1;
                    pixelY = 0;
                    break;
                case DirectionRaster.directionEnum.NORTH:
                    pixelX = 1;
                    pixelY = 1;
                    break;
                case DirectionRaster.directionEnum.WEST:
                    pixelX = 0;
                    pixelY = 1;
                    break;
                case DirectionRaster.directionEnum.SOUTH:
                    pixelX = 0;
                    pixelY = 0;
                    break;
                default:
                    throw new Exception("Application programmer error.\nUnexpected direction found\nGetCatchmentVertex");
            }

            return PixelCoordToMapPoint(ix + pixelX, iy + pixelY);
        }

        /// <summary>
        /// Advances the anticlockwise walk by one cell edge. From the current direction it tries a
        /// left turn, then straight on, then a right turn, and takes the first move whose cell on
        /// the right of the new edge is not in the catchment; ix, iy and direc are updated in
        /// place. When the left turn is taken, a catchment cell on the diagonal ahead is returned
        /// in diagonalPixel, since it touches the current cell only at a corner.
        /// </summary>
        private void OneStepAlongCatchmentBoundaryAntiClockwise(ref int ix, ref int iy, ref DirectionRaster.directionEnum direc, int catchmentNo, out Pixel diagonalPixel)
        {
            diagonalPixel = null;
            bool firstLoop = true;

            bool found = false;
            int i_prim;
            int j_prim;
            int i_sec;
            int j_sec;
            int i_diag;
            int j_diag;
            DirectionRaster.directionEnum testDir = DirectionRaster.TurnLeft(direc);
            switch (direc)
            {
                // Example, walking north up the east edge of (5, 5): if (5, 6) is outside the
                // catchment, the walk turns west along the top of (5, 5); else, if (6, 6) is
                // outside, it goes north up the east edge of (5, 6); else it turns east along the
                // bottom of (6, 6).
                case DirectionRaster.directionEnum.NORTH:
                    for (int cnt = 1; found == false && cnt <= 3; cnt++)
                    {
                        switch (testDir)
                        {
                            case DirectionRaster.directionEnum.NORTH:
                                DirectionRaster.GoInDirection(ix, iy, DirectionRaster.directionEnum.NORTH, out i_prim, out j_prim);
                                DirectionRaster.GoInDirection(i_prim, j_prim, DirectionRaster.directionEnum.EAST, out i_sec, out j_sec);
                                break;

                            case DirectionRaster.directionEnum.EAST:
                                DirectionRaster.GoInDirection(ix, iy, DirectionRaster.directionEnum.NORTHEAST, out i_prim, out j_prim);
                                DirectionRaster.GoInDirection(i_prim, j_prim, DirectionRaster.directionEnum.SOUTH, out i_sec, out j_sec);
                                break;

                            case DirectionRaster.directionEnum.WEST:
                                // The NONE step is used where the walk stays on the current cell
                                // and only turns.
                                DirectionRaster.GoInDirection(ix, iy, DirectionRaster.directionEnum.NONE, out i_prim, out j_prim);
                                DirectionRaster.GoInDirection(i_prim, j_prim, DirectionRaster.directionEnum.NORTH, out i_sec, out j_sec);
                                break;

                            default:
                                throw new Exception("Application programmer error.\nUnexpected direction found\nCode=1");
                        }

                        found = !(IsInside(i_sec, j_sec) && GetCatchmentNumber(i_sec, j_sec) == catchmentNo); // Is the number of catchments not the same as for the outlet

                        if (found)
                        {
                            if (firstLoop)
                            {
                                // The left turn was taken, so north is outside, and east already
                                // lay outside the walked edge. A catchment cell at north-east
                                // therefore touches only at this corner; e.g. cells (5, 5) and (6,
                                // 6) alone give diagonalPixel (6, 6).
                                DirectionRaster.GoInDirection(ix, iy, DirectionRaster.directionEnum.NORTHEAST, out i_diag, out j_diag);
                                if (IsInside(i_diag, j_diag) && GetCatchmentNumber(i_diag, j_diag) == catchmentNo)
                                {
                                    diagonalPixel = new Pixel(i_diag, j_diag);
                                }
                            }

                            ix = i_prim;
                            iy = j_prim;
                            direc = testDir;
                            return;
                        }

                        // The next candidate is one quarter turn clockwise, giving the order left,
                        // straight, right. firstLoop goes false so that only the left turn reports
                        // a diagonal.
                        testDir = DirectionRaster.GetNextOfTheFourCompassDirectionsClockwice(testDir);
                        firstLoop = false;
                    }

                    if (!found)
                    {
                        throw new Exception("Application programmer error. No catchment neighbor found\nCode=1");
                    }
                    break;

                // Walking west along a top edge: try south down the same cell's west edge, then
                // west along the next cell's top edge, then north up the east edge of the
                // north-west cell.
                case DirectionRaster.directionEnum.WEST:
                    for (int cnt = 1; found == false && cnt <= 3; cnt++)
                    {
                        switch (testDir)
                        {
                            case DirectionRaster.directionEnum.WEST:
                                DirectionRaster.GoInDirection(ix, iy, DirectionRaster.directionEnum.WEST, out i_prim, out j_prim);
                                DirectionRaster.GoInDirection(i_prim, j_prim, DirectionRaster.directionEnum.NORTH, out i_sec, out j_sec);
                                break;

                            case DirectionRaster.directionEnum.NORTH:
                                DirectionRaster.GoInDirection(ix, iy, DirectionRaster.directionEnum.NORTHWEST, out i_prim, out j_prim);
                                DirectionRaster.GoInDirection(i_prim, j_prim, DirectionRaster.directionEnum.EAST, out i_sec, out j_sec);
                                break;

                            case DirectionRaster.directionEnum.SOUTH:
                                DirectionRaster.GoInDirection(ix, iy, DirectionRaster.directionEnum.NONE, out i_prim, out j_prim);
                                DirectionRaster.GoInDirection(i_prim, j_prim, DirectionRaster.directionEnum.WEST, out i_sec, out j_sec);
                                break;

                            default:
                                throw new Exception("Application programmer error.\nUnexpected direction found. Code=2");
                        }

                        found = !(IsInside(i_sec, j_sec) && GetCatchmentNumber(i_sec, j_sec) == catchmentNo);

                        if (found)
                        {
                            if (firstLoop)
                            {

                                DirectionRaster.GoInDirection(ix, iy, DirectionRaster.directionEnum.NORTHWEST, out i_diag, out j_diag);
                                if (IsInside(i_diag, j_diag) && GetCatchmentNumber(i_diag, j_diag) == catchmentNo)
                                {
                                    diagonalPixel = new Pixel(i_diag, j_diag);
                                }
                            }

                            ix = i_prim;
                            iy = j_prim;
                            direc = testDir;
                            return;
                        }

                        testDir = DirectionRaster.GetNextOfTheFourCompassDirectionsClockwice(testDir);
                        firstLoop = false;
                    }

                    if (!found)
                    {
                        throw new Exception("Application programmer error. No catchment neighbor found\nCode=2");
                    }

                    break;

                // Walking south down a west edge: try east along the same cell's bottom edge, then
                // south down the west edge of the cell below, then west along the top of the
                // south-west cell.
                case DirectionRaster.directionEnum.SOUTH:
                    for (int cnt = 1; found == false && cnt <= 3; cnt++)
                    {
                        switch (testDir)
                        {
                            case DirectionRaster.directionEnum.EAST:
                                DirectionRaster.GoInDirection(ix, iy, DirectionRaster.directionEnum.NONE, out i_prim, out j_prim);
                                DirectionRaster.GoInDirection(i_prim, j_prim, DirectionRaster.directionEnum.SOUTH, out i_sec, out j_sec);
                                break;
                            case DirectionRaster.directionEnum.SOUTH:
                                DirectionRaster.GoInDirection(ix, iy, DirectionRaster.directionEnum.SOUTH, out i_prim, out j_prim);
                                DirectionRaster.GoInDirection(i_prim, j_prim, DirectionRaster.directionEnum.WEST, out i_sec, out j_sec);
                                break;
                            case DirectionRaster.directionEnum.WEST:
                                DirectionRaster.GoInDirection(ix, iy, DirectionRaster.directionEnum.SOUTHWEST, out i_prim, out j_prim);
                                DirectionRaster.GoInDirection(i_prim, j_prim, DirectionRaster.directionEnum.NORTH, out i_sec, out j_sec);
                                break;
                            default:
                                throw new Exception("Application programmer error.\nUnexpected direction found\nCode=3");
                        }

                        found = !(IsInside(i_sec, j_sec) && GetCatchmentNumber(i_sec, j_sec) == catchmentNo);

                        if (found)
                        {
                            if (firstLoop)
                            {
                                DirectionRaster.GoInDirection(ix, iy, DirectionRaster.directionEnum.SOUTHWEST, out i_diag, out j_diag);
                                if (IsInside(i_diag, j_diag) && GetCatchmentNumber(i_diag, j_diag) == catchmentNo)
                                {
                                    diagonalPixel = new Pixel(i_diag, j_diag);
                                }
                            }

                            ix = i_prim;
                            iy = j_prim;
                            direc = testDir;
                            return;
                        }

                        testDir = DirectionRaster.GetNextOfTheFourCompassDirectionsClockwice(testDir);
                        firstLoop = false;
                    }

                    if (!found)
                    {
                        throw new Exception("Application programmer error. No catchment neighbor found\nCode=3");
                    }

                    break;

                // Walking east along a bottom edge: try north up the same cell's east edge, then
                // east along the bottom of the next cell, then south down the west edge of the
                // south-east cell.
                case DirectionRaster.directionEnum.EAST:
                    for (int cnt = 1; found == false && cnt <= 3; cnt++)
                    {
                        switch (testDir)
                        {
                            case DirectionRaster.directionEnum.NORTH:
                                DirectionRaster.GoInDirection(ix, iy, DirectionRaster.directionEnum.NONE, out i_prim, out j_prim);
                                DirectionRaster.GoInDirection(i_prim, j_prim, DirectionRaster.directionEnum.EAST, out i_sec, out j_sec);
                                break;

                            case DirectionRaster.directionEnum.EAST:
                                DirectionRaster.GoInDirection(ix, iy, DirectionRaster.directionEnum.EAST, out i_prim, out j_prim);
                                DirectionRaster.GoInDirection(i_prim, j_prim, DirectionRaster.directionEnum.SOUTH, out i_sec, out j_sec);
                                break;

                            case DirectionRaster.directionEnum.SOUTH:
                                DirectionRaster.GoInDirection(ix, iy, DirectionRaster.directionEnum.SOUTHEAST, out i_prim, out j_prim);
                                DirectionRaster.GoInDirection(i_prim, j_prim, DirectionRaster.directionEnum.WEST, out i_sec, out j_sec);
                                break;

                            default:
                                throw new Exception("Application programmer error.\nUnexpected direction found\nCode=4");
                        }

                        found = !(IsInside(i_sec, j_sec) && GetCatchmentNumber(i_sec, j_sec) == catchmentNo);

                        if (found)
                        {
                            if (firstLoop)
                            {
                                DirectionRaster.GoInDirection(ix, iy, DirectionRaster.directionEnum.SOUTHEAST, out i_diag, out j_diag);
                                if (IsInside(i_diag, j_diag) && GetCatchmentNumber(i_diag, j_diag) == catchmentNo)
                                {
                                    diagonalPixel = new Pixel(i_diag, j_diag);
                                }
                            }

                            ix = i_prim;
                            iy = j_prim;
                            direc = testDir;
                            return;
                        }

                        testDir = DirectionRaster.GetNextOfTheFourCompassDirectionsClockwice(testDir);
                        firstLoop = false;
                    }

                    if (!found)
                    {
                        throw new Exception("Application programmer error. No catchment neighbor found\nCode=4");
                    }
                    break;

                default:
                    throw new Exception("Application programmer error. Unexpected search direction.");
            }
        }
        #endregion Find the shape of all catchments
    }

    /// <summary>
    /// Holds an integer cell position and a single-precision Z value as public fields, with no
    /// checks and no behaviour of its own.
    /// </summary>
    internal class CAIPoint
    {
        public int ix;
        public int iy;
        public float Z;

        public CAIPoint()
        {
        }
    }
}
