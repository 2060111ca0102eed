using System;

namespace LANNOLOR.MHydro.CatchmentDelineation.Data
{
    /// <summary>
    /// Cells carry a fractional position and an elevation, and they sort by elevation so they can
    /// be processed from lowest to highest.
    /// </summary>
    [Serializable]
    public class Pixel : IComparable
    {
        /// <summary>
        /// Fractional part is position within cell. The x and y coordinates are at the pixel corners, taking the lower-left corner as the origin: (0, 0) = lower-left corner, (1, 0) = lower-right, (1, 1) = upper-right, (0, 1) = upper-left.
        /// </summary>
        public double ix, iy;

        /// <summary>
        /// Height above msl at pixel corner.
        /// </summary>
        public float Z;

        public Pixel(double iix, double iiy)
        {
            this.ix = iix;
            this.iy = iiy;
        }

        /// <summary>
        /// Math.Floor rounds toward negative infinity, so ix = -0.5 maps to cell -1, not 0.
        /// </summary>
        public int FloorX { get { return (int)Math.Floor(this.ix); } }

        public int FloorY { get { return (int)Math.Floor(this.iy); } }
        /// <summary>
        /// Equal elevations return 1, never 0, so ties never count as equal and duplicate heights
        /// are kept apart in sorted collections.
        /// </summary>
        public int CompareTo(object other)
        {
            // Throws InvalidCastException if other is not a Pixel.
            double d = this.Z - ((Pixel)other).Z;
            if (d > 0) return 1;
            else if (d < 0) return -1;
            else return 1;
        }

        public override string ToString()
        {
            return string.Format("({0}, {1})", ix, iy);
        }
    }
}
