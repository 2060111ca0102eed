/*
 * Keeps at most one pixel per grid cell in a dictionary keyed by a row-major index built from
 * whole-number cell coordinates.
 */
using System.Collections.Generic;

namespace LANNOLOR.MHydro.CatchmentDelineation.Data
{
    public class PixelHash : Dictionary<int, Pixel>
    {
        private int _nx;
        private int _ny;

        public PixelHash(int nx, int ny)
        {
            _nx = nx;
            _ny = ny;
        }

        public Pixel this[int ix, int iy]
        {
            get { return base[_GetIndex(ix, iy)]; }
            set { base[_GetIndex(ix, iy)] = value; }
        }

        public void Add(Pixel pixel)
        {
            // Keys by the floored corner coordinates and overwrites any pixel already in that
            // cell; with nx = 10, a pixel at (3.7, 2.2) lands at index 23.
            this[pixel.FloorX, pixel.FloorY] = pixel;
        }

        public Pixel Add(int ix, int iy)
        {
            int index = _GetIndex(ix, iy);
            // Returns the existing pixel rather than replacing it.
            if (!ContainsKey(index))
            {
                Pixel pixel = new Pixel(ix, iy);
                this.Add(pixel);
                return pixel;
            }
            else
            {
                return this[index];
            }
        }

        private int _GetIndex(int ix, int iy)
        {
            // Needs 0 <= ix < nx; otherwise cells collide, as (12, 0) and (2, 1) both give 12 when
            // nx = 10.
            return ix + iy * _nx;
        }
    }
}
