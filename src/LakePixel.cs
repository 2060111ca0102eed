using System;

namespace LANNOLOR.MHydro.CatchmentDelineation.Data
{
    [Serializable]
    public class LakePixel : Pixel
    {
        /// <summary>
        /// Pixel from which the lake outlet flows.
        /// </summary>
        public Pixel outletPixel;
        /// <summary>
        /// Whether or not there are any boundary points in this lake pixel.
        /// </summary>
        public bool hasBoundaryPoints;

        public LakePixel(double iix, double iiy) : base(iix, iiy)
        {
            // Every lake cell starts out marked as having boundary points until code clears the
            // flag.
            hasBoundaryPoints = true;
        }
    }
}
