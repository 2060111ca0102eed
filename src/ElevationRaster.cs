/*
 * Holds a grid of float elevations with a no-data value and supports lookup, bilinear
 * interpolation, resampling, cropping and the steps of catchment delineation. Cells live in one
 * row-major array indexed ix + iy * nx that every method shares. MapToPixel from the base class
 * turns map coordinates into fractional pixel coordinates, and GetZValue(int, int) is the
 * bounds-checked read that interpolation, neighbor tests and flood filling build on.
 * GetPourElevation finds the lowest spill level of a pixel set, and FillLake raises a set's cells
 * to a given level. WriteToStream and the BinaryReader constructor persist and restore the raster
 * in the same field order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using LANNOLOR.Solutions.GISManager.Common;
using System.Runtime.Serialization.Formatters.Binary;

namespace LANNOLOR.MHydro.CatchmentDelineation.Data
{
    public class ElevationRaster : BaseRaster
    {
        /// <summary>
        /// The no-data value, which marks undefined cells and is also what every out-of-range read
        /// returns.
        /// </summary>
        private float m_fDelVal;
        /// <summary>
        /// Elevations in row-major order, so cell (ix, iy) sits at ix + iy * nx and the length is
        /// expected to be nx * ny.
        /// </summary>
        private float[] m_Arr;
        /// <summary>
        /// Stores the given array by reference, so later edits through SetZValue, FillLake or the
        /// gap filling also change the caller's array.
        /// </summary>
        public ElevationRaster(Point lowerLeftPoint, int nx, int ny, double dx, double dy, double rotation, float fDelVal, float[] Arr)
        {
            m_nx = nx;
            m_ny = ny;
            m_dx = dx;
            m_dy = dy;
            m_lowerLeftPoint = lowerLeftPoint;
            this.Rotation = rotation;
            this.m_fDelVal = fDelVal;
            this.m_Arr = Arr;
        }
        /// <summary>
        /// Constructor that use a binary reader
        /// </summary>
        /// <param name="reader"></param>
        public ElevationRaster(BinaryReader reader)
        {
            // The base header must be read first, then the no-data float, then the serialized
            // array, which mirrors the write order in WriteToStream.
            this.ReadFromStream(reader);
            m_fDelVal = reader.ReadSingle();

            m_Arr = new float[m_nx * m_ny];
            BinaryFormatter Formatter = new BinaryFormatter();
            // The binder restricts which types the formatter may create while reading the array.
            Formatter.Binder = new FloatArrayBinder();
            // No need to stipulate the type - it's recorded in the stream
            m_Arr = ((float[])(Formatter.Deserialize(reader.BaseStream)));

        }
        public override void WriteToStream(BinaryWriter writer)
        {
            // Writes in the order the BinaryReader constructor reads: base header, no-data value,
            // then the array as a formatter graph.
            base.WriteToStream(writer);
            writer.Write(m_fDelVal);
            BinaryFormatter Formatter = new BinaryFormatter();
            Formatter.Serialize(writer.BaseStream, m_Arr);
        }
        public Point LowerLeftCorner
        {
            get { return m_lowerLeftPoint; }
        }
        /// <summary>
        /// Get the extension
        /// </summary>
        public Rectangle Extent
        {
            get
            {
                // A zero width or height becomes 1 so the rectangle is never degenerate; for
                // example, nx = 0 gives a width of 1 map unit.
                double tmpdx = m_dx * m_nx;
                tmpdx = tmpdx == 0 ? 1 : tmpdx;
                double tmpdy = m_dy * m_ny;
                tmpdy = tmpdy == 0 ? 1 : tmpdy;
                double right = m_lowerLeftPoint.X + tmpdx;
                double top = m_lowerLeftPoint.Y + tmpdy;
                double left = m_lowerLeftPoint.X;
                double bottom = m_lowerLeftPoint.Y;
                Rectangle rect = new Rectangle(left, right, top, bottom);
                return rect;
            }
        }

        public float GetZValue(double X, double Y)
        {
            // Reads the cell that contains the point, using the floored pixel coordinates with no
            // interpolation.
            Pixel pixel = MapToPixel(X, Y);
            return GetZValue(pixel);
        }
        public float GetZValue(Pixel gridCoord)
        {
            int ix = gridCoord.FloorX; int iy = gridCoord.FloorY;
            return GetZValue(ix, iy);
        }


        public float GetZValue(int ix, int iy)
        {
            // A size of -1 in either direction is treated as an unset grid, so every read returns
            // no-data.
            if (m_nx == -1 || m_ny == -1)
            {
                return m_fDelVal;
            }
            // Off-grid reads return no-data instead of throwing, which lets neighbor scans at the
            // edges treat outside cells like undefined ones.
            if (ix < 0 || ix >= m_nx)
            {
                return m_fDelVal;
            }
            else if (iy < 0 || iy >= m_ny)
            {
                return m_fDelVal;
            }
            else
            {
                return m_Arr[ix + iy * this.m_nx];
            }
        }

        /// <summary>
        /// Returns grid value as string
        /// </summary>
        /// <param name="gridCoord"></param>
        /// <returns></returns>
        public string GetZValueStr(Pixel gridCoord)
        {
            float gridValue = this.GetZValue(gridCoord);
            // No-data cells yield an empty string; other values use two decimals in the current
            // culture.
            if (gridValue != m_fDelVal)
            {
                return string.Format("{0:F2}", gridValue);
            }
            else
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Set value in the grid defined by ix,iy
        /// </summary>
        /// <param name="ix"></param>
        /// <param name="iy"></param>

        public void SetZValue(int ix, int iy, float z)
        {
            // Writes outside the grid are ignored silently.
            if ((ix >= 0) && (ix < this.m_nx) && (iy >= 0) && (iy < this.m_ny))
            {
                m_Arr[ix + iy * this.m_nx] = z;
            }
        }
        public float GetInterpolatedZValue(Point pointMap)
        {
            return GetInterpolatedZValue(pointMap.X, pointMap.Y);
        }

        public float GetInterpolatedZValue(double X, double Y)
        {
            Pixel pixel = MapToPixel(X, Y);
            return GetInterpolatedZValue(pixel);
        }

        public float GetInterpolatedZValue(Pixel pixel)
        {
            // Cell centers lie at fractional offset 0.5, so if the point is in the lower half of
            // its cell, the step shifts one cell back so that the point falls between the centers
            // of ix and ix + 1.
            int ix = pixel.FloorX;
            double dx = pixel.ix - ix;
            if (dx < 0.5)
            {
                ix--;
                dx++;
            }
            // Example: pixel.ix = 3.2 gives ix = 3 and dx = 0.2, which shifts to ix = 2 and dx =
            // 1.2. The weights then become 0.3 for column 2 and 0.7 for column 3, since 3.2 lies
            // 0.7 of the way from center 2.5 to center 3.5.
            int iy = pixel.FloorY;
            double dy = pixel.iy - iy;
            if (dy < 0.5)
            {
                iy--;
                dy++;
            }

            float z00 = GetZValue(ix, iy + 1);
            float z10 = GetZValue(ix + 1, iy + 1);
            float z01 = GetZValue(ix, iy);
            float z11 = GetZValue(ix + 1, iy);

            // If any of the four surrounding cells is no-data, the result is no-data rather than a
            // blend that includes the no-data value.
            if ((z00 == this.DelVal) || (z10 == this.DelVal) || (z01 == this.DelVal) || (z11 == this.DelVal))
            {
                return this.DelVal;
            }

            // xx and yy lie in [0, 1) and give the weights toward column ix + 1 and row iy + 1;
            // z00 and z10 are on row iy + 1 and so take yy.
            double yy = dy - 0.5;
            double xx = dx - 0.5;
            double z2 = z00 * (1.0 - xx) * yy +
            z10 * xx * yy +
            z01 * (1.0 - xx) * (1.0 - yy) +
            z11 * xx * (1.0 - yy);
            return Convert.ToSingle(z2);
        }
        public bool HasNeighborsInAllDirections(int ix, int iy)
        {
            int nextix;
            int nextiy;
            foreach (DirectionRaster.directionEnum compassDir in DirectionRaster.EightCompassDirections)
            {
                DirectionRaster.GoInDirection(ix, iy, compassDir, out nextix, out nextiy);
                // Neighbors are read through GetZValue, so any cell on the grid edge returns false
                // because its off-grid neighbors read as no-data.
                if (this.GetZValue(nextix, nextiy) == m_fDelVal)
                {
                    return false;
                }
            }
            return true;
        }
        public float DelVal
        {
            get { return this.m_fDelVal; }
        }

        /// <summary>
        /// Returns the live array, not a copy, so writes through it change this raster.
        /// </summary>
        public float[] fArrar
        {
            get { return m_Arr; }
        }

        /// <summary>
        /// Resample the elevation raster to a coarser resolution by taking the minimum elevation value in the 
        /// block of cells covered by the coarse resolution cell. Cells with no-data are ignored; only if all
        /// cells in the block contain no-data is the no-data value transferred to the new raster.
        /// </summary>
        /// <param name="factor">The size of the cell in the new raster measured in the cell size of the original raster.</param>
        /// <returns> The new resampled the elevation raster. </returns>
        public ElevationRaster Resample(int factor)
        {
            // Integer division drops leftover columns and rows. For example, nx = 10 with factor 3
            // gives 3 new columns covering old columns 0 to 8, with column 9 left out; the origin
            // stays at the same lower-left corner.
            int nxnew = this.nx / factor;
            int nynew = this.ny / factor;
            double dxnew = this.dx * factor;
            double dynew = this.dy * factor;
            float[] Arr2new = new float[nxnew * nynew];

            for (int i = 0; i < nxnew; i++)
            {
                for (int j = 0; j < nynew; j++)
                {
                    int beginx = i * factor;
                    int endx = beginx + (factor - 1);
                    int beginy = j * factor;
                    int endy = beginy + (factor - 1);

                    // minz stays at float.MaxValue only when every cell in the block is no-data,
                    // and that case is checked below.
                    float minz = float.MaxValue;

                    for (int ix = beginx; ix <= endx; ix++)
                    {
                        for (int iy = beginy; iy <= endy; iy++)
                        {
                            float z = this.m_Arr[ix + (iy * m_nx)];
                            if (z != this.m_fDelVal && z < minz)
                            {
                                minz = z;
                            }
                        }
                    }

                    if (minz == float.MaxValue)
                    {
                        Arr2new[i + j * nxnew] = this.m_fDelVal;
                    }
                    else
                    {
                        Arr2new[i + j * nxnew] = minz;
                    }
                }
            }

            return new ElevationRaster(this.LowerLeftCorner, nxnew, nynew, dxnew, dynew, this.Rotation, this.DelVal, Arr2new);
        }
        public static void GetCroppedDimension()
        {
        }

        public ElevationRaster Cropping(Point lowerLeft, Point upperRight)
        {
            // The other two corners of the box are mapped as well, so a rotated grid still gets
            // the full pixel range the box touches.
            Point ps1 = new Point(upperRight.X, lowerLeft.Y);
            Point ps2 = new Point(lowerLeft.X, upperRight.Y);
            Pixel Pixel_00 = this.MapToPixel(lowerLeft);
            Pixel Pixel_11 = this.MapToPixel(upperRight);
            Pixel Pixel_10 = this.MapToPixel(ps1);
            Pixel Pixel_01 = this.MapToPixel(ps2);

            int ixMin = Math.Min(Pixel_00.FloorX, Pixel_11.FloorX);
            ixMin = Math.Min(ixMin, Pixel_10.FloorX);
            ixMin = Math.Min(ixMin, Pixel_01.FloorX);

            int iyMin = Math.Min(Pixel_00.FloorY, Pixel_11.FloorY);
            iyMin = Math.Min(iyMin, Pixel_10.FloorY);
            iyMin = Math.Min(iyMin, Pixel_01.FloorY);

            int ixMax = Math.Max(Pixel_00.FloorX, Pixel_11.FloorX);
            ixMax = Math.Max(ixMax, Pixel_10.FloorX);
            ixMax = Math.Max(ixMax, Pixel_01.FloorX);

            int iyMax = Math.Max(Pixel_00.FloorY, Pixel_11.FloorY);
            iyMax = Math.Max(iyMax, Pixel_10.FloorY);
            iyMax = Math.Max(iyMax, Pixel_01.FloorY);

            // The pixel range is clamped to the grid so the copy loop below reads only existing
            // cells. For example, floored corners spanning x from -2 to 5 become 0 to 5, giving
            // Newnx = 6.
            if (ixMin < 0)
            {
                ixMin = 0;
            }
            if (iyMin < 0)
            {
                iyMin = 0;
            }
            if (ixMax >= nx)
            {
                ixMax = nx - 1;
            }
            if (iyMax >= ny)
            {
                iyMax = ny - 1;
            }
            int Newnx = ixMax - ixMin + 1;
            int Newny = iyMax - iyMin + 1;

            float[] NewArr = new float[Newnx * Newny];
            for (int ix = 0; ix < Newnx; ix++)
            {
                for (int iy = 0; iy < Newny; iy++)
                {
                    int gridix = ixMin + ix;
                    int gridiy = iyMin + iy;
                    NewArr[ix + iy * Newnx] = this.m_Arr[gridix + (gridiy * m_nx)];
                }
            }
            // The new raster's origin is the corner of the first copied cell, so both grids give the
            // same value at every map point that the new one covers.
            return new ElevationRaster(PixelCoordToMapPoint((double)ixMin, (double)iyMin), Newnx, Newny, dx, dy, Rotation, DelVal, NewArr);
        }

        /// <summary>
        /// Get value of elevation raster on the most downstream pixel in set of pixels
        /// </summary>
        /// <param name="pixels"></param>
        /// <returns></returns>
        internal float GetPourElevation(PixelHash pixels)
        {
            // If no pixel in the set is on a boundary, for example when the set is empty, the
            // result stays float.MaxValue.
            float minVal = float.MaxValue;
            foreach (KeyValuePair<int, Pixel> kvp in pixels)
            {
                float localSpill;
                // The pour elevation is the lowest local spill over all boundary pixels of the
                // set.
                if (_IsBoundary(kvp.Value, pixels, out localSpill))
                {
                    if (localSpill < minVal)
                    {
                        minVal = localSpill;
                    }
                }
            }
            return minVal;
        }

        /// <summary>
        /// Returns true if pixel is boundary and sets value of the local spill in the neighbor that spills
        /// </summary>
        /// <param name="pixel"></param>
        /// <param name="upstreamPixels"></param>
        /// <param name="localSpill"></param>
        private bool _IsBoundary(Pixel pixel, PixelHash upstreamPixels, out float localSpill)
        {
            // A pixel is on the boundary if any of its eight neighbors is off the grid or not in
            // the set. The set's int keys are assumed to be the linear index ix + iy * nx, since
            // that is what is looked up.
            bool isBoundary = false;
            localSpill = float.MaxValue;
            int ix = pixel.FloorX;
            int iy = pixel.FloorY;
            int ii = ix + iy * this.m_nx;
            float currentVal = m_Arr[ii];

            int ixNext;
            int iyNext;
            foreach (DirectionRaster.directionEnum compassDir in DirectionRaster.EightCompassDirections)
            {
                DirectionRaster.GoInDirection(ix, iy, compassDir, out ixNext, out iyNext);
                if (IsInside(ixNext, iyNext))
                {
                    int iNext = ixNext + iyNext * m_nx;
                    if (!upstreamPixels.ContainsKey(iNext))
                    {
                        isBoundary = true;
                        float otherVal = m_Arr[iNext];
                        // Outflow into a no-data neighbor or off the grid is counted at the
                        // pixel's own elevation, while outflow into a defined outside neighbor is
                        // counted at that neighbor's elevation.
                        if (otherVal == m_fDelVal)
                        {
                            localSpill = currentVal < localSpill ? currentVal : localSpill;
                        }
                        else
                        {
                            localSpill = otherVal < localSpill ? otherVal : localSpill;
                        }
                    }
                }
                else
                {
                    isBoundary = true;
                    localSpill = currentVal < localSpill ? currentVal : localSpill;
                }
            }
            // Water cannot leave a pixel below its own level, so the spill is raised to the
            // pixel's value. For example, with a pixel at 10 and outside neighbors at 8 and 12,
            // the minimum of 8 becomes 10; with neighbors at 12 and 15, the spill is 12.
            if (currentVal > localSpill)
            {
                localSpill = currentVal;
            }
            return isBoundary;
        }

        /// <summary>
        /// Raises the pixels that are lower than minElev to minElev
        /// </summary>
        /// <param name="lakeCatchmentPixels"></param>
        internal void FillLake(PixelHash lakeCatchmentPixels, float minElev)
        {
            float z;
            int ii;
            foreach (Pixel pixel in lakeCatchmentPixels.Values)
            {
                // Only cells below minElev change, so cells already at or above the level keep
                // their elevation.
                z = GetZValue(pixel);
                if (z < minElev)
                {
                    ii = pixel.FloorX + pixel.FloorY * m_nx;
                    m_Arr[ii] = minElev;
                }
            }
        }

        /// <summary>
        /// All internal undefined areas are filled with a value lower than the minimum elevation found in the initial raster.
        /// Undefined areas connected to the outer border are left undefined.
        /// </summary>
        public void GapFillInternalUndefinedAreas()
        {
            DelineationEventInfo delineationEventInfo = new DelineationEventInfo();
            delineationEventInfo.ProgressBar_Message = "Gap fill internal undefined areas";
            delineationEventInfo.ProgressBar_Value = 0;
            // Progress is reported once, at value 0, before the work starts.
            OnPreProcess(delineationEventInfo);

            int n = m_nx * m_ny;
            float minElev = float.MaxValue;
            int ii;
            for (ii = 0; ii < n; ii++)
            {
                if (this.m_Arr[ii] != m_fDelVal && this.m_Arr[ii] < minElev)
                {
                    minElev = this.m_Arr[ii];
                }
            }
            // Enclosed holes get a value one unit below the lowest defined elevation, so they
            // become the lowest cells in the grid.
            float lowerVal = minElev - 1.0f;
            // tempVal is a marker for no-data connected to the border and must differ from the
            // no-data value, because FillNeighborhood only spreads into cells still equal to
            // no-data.
            float tempVal = 1e30f;
            if (m_fDelVal == tempVal)
            {
                tempVal = 1e29f;
            }

            // Fill outside border
            for (int ix = 0; ix < m_nx; ix++)
            {
                int iiTop = ix + (m_ny - 1) * this.m_nx;
                int iiBottom = ix;
                // A border cell is filled only if it still holds no-data, so regions already
                // marked by an earlier fill from another border cell are skipped.
                if (this.m_Arr[iiTop] == this.m_fDelVal)
                {
                    FillNeighborhood(ix, m_ny - 1, tempVal);
                }
                if ((this.m_Arr[iiBottom] == this.m_fDelVal))
                {
                    FillNeighborhood(ix, 0, tempVal);
                }
            }
            for (int iy = 0; iy < m_ny; iy++)
            {
                int iiLeft = iy * this.m_nx;
                int iiRight = (m_nx - 1) + iy * this.m_nx;
                if (this.m_Arr[iiLeft] == this.m_fDelVal)
                {
                    FillNeighborhood(0, iy, tempVal);
                }
                if ((this.m_Arr[iiRight] == this.m_fDelVal))
                {
                    FillNeighborhood(m_nx - 1, iy, tempVal);
                }
            }

            // Finish up
            for (ii = 0; ii < n; ii++)
            {
                // Any no-data left after the border fills cannot be reached from the edge, so it
                // is an internal hole; cells holding the marker are turned back into no-data.
                if (m_Arr[ii] == m_fDelVal)
                {
                    m_Arr[ii] = lowerVal;
                }
                else if (m_Arr[ii] == tempVal)
                {
                    m_Arr[ii] = m_fDelVal;
                }
            }
        }

        /// <summary>
        /// Sets the cell at ixc, iyc and all undefined cells connected to it to the given value.
        /// </summary>
        /// <param name="ixc"></param>
        /// <param name="iyc"></param>
        /// <param name="val"></param>
        internal void FillNeighborhood(int ixc, int iyc, float val)
        {
            //Set starting value at ixc, iyc
            m_Arr[ixc + iyc * m_nx] = val;
            // The fill spreads in waves through the eight neighbors. Each cell gets val before it
            // is queued, so it no longer matches no-data and cannot be queued twice. This holds
            // only when val differs from the no-data value.
            List<Pixel> cells = new List<Pixel>();

            //Add center point
            cells.Add(new Pixel(ixc, iyc));
            List<Pixel> newCells;

            while (cells.Count > 0)
            {
                //Loop through neighbors, set those that are undefined to val and add them to the newCells list
                newCells = new List<Pixel>();
                foreach (Pixel cell in cells)
                {
                    int ix = cell.FloorX; int iy = cell.FloorY;
                    int ixNext; int iyNext;
                    foreach (DirectionRaster.directionEnum compassDir in DirectionRaster.EightCompassDirections)
                    {
                        DirectionRaster.GoInDirection(ix, iy, compassDir, out ixNext, out iyNext);
                        // IsInside keeps the fill on the grid; the no-data test limits it to cells
                        // that are still undefined and connected to the start cell.
                        if (IsInside(ixNext, iyNext) && this.GetZValue(ixNext, iyNext) == m_fDelVal)
                        {
                            m_Arr[ixNext + iyNext * m_nx] = val;
                            newCells.Add(new Pixel(ixNext, iyNext));
                        }
                    }
                }
                cells = newCells;
            }
        }

        /// <summary>
        /// Only allows a float array to be read from the stream.
        /// </summary>
        private sealed class FloatArrayBinder : SerializationBinder
        {
            /// <summary>
            /// Only the full type name is compared, and the assembly name is not checked. Any type
            /// other than float[] throws, which stops the deserialization.
            /// </summary>
            public override Type BindToType(string assemblyName, string typeName)
            {
                if (typeName == typeof(float[]).FullName)
                {
                    return typeof(float[]);
                }
                throw new SerializationException("Unexpected type in elevation stream: " + typeName);
            }
        }
    }
}
