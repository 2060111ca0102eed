/*
 * Checks height lookups by map point and by cell, conversion between map and cell coordinates on a
 * rotated grid, resampling, cropping and the filling of no-data holes.
 */
using System.Linq;
using LANNOLOR.Solutions.GISManager.Common;
using Xunit;

namespace LANNOLOR.MHydro.CatchmentDelineation.Data.Tests
{
  public class ElevationRasterTests
  {
    private const float NoData = -9999;

    /// <summary>
    /// nx by ny cells of 10 by 10 holding ix + 10 * iy.
    /// </summary>
    private static ElevationRaster Linear(int nx, int ny, Point lowerLeft, double rotation)
    {
      return new ElevationRaster(lowerLeft, nx, ny, 10, 10, rotation, NoData, Enumerable.Range(0, nx * ny).Select(i => (float)(i % nx + 10 * (i / nx))).ToArray());
    }

    [Fact]
    public void LookupsAtMapPointsAndCells()
    {
      ElevationRaster grid = Linear(3, 3, new Point(100, 200), 0);
      // With the lower-left corner at (100, 200), the point (125, 215) lies in cell (2, 1), which
      // holds 2 + 10 = 12. Integer arguments are cell indices, so (-1, 0) is off the grid.
      Assert.Equal(12f, grid.GetZValue(125.0, 215.0));
      Assert.Equal(NoData, grid.GetZValue(-1, 0));
      // A Pixel holds fractional cell coordinates: (2.5, 1.5) is the centre of cell (2, 1), and a
      // Pixel outside the grid gives an empty string.
      Assert.Equal(12.ToString("F2"), grid.GetZValueStr(new Pixel(2.5, 1.5)));
      Assert.Equal("", grid.GetZValueStr(new Pixel(3.5, 1.5)));
      // Between the centres of cells (0..1, 0..1): linear in both directions.
      Assert.Equal(9.7f, grid.GetInterpolatedZValue(112, 214), 4);
      grid.SetZValue(2, 2, NoData);
      Assert.Equal(NoData, grid.GetZValue(2, 2));
      Assert.Equal(NoData, grid.GetInterpolatedZValue(new Point(122, 222)));
      Rectangle extent = grid.Extent;
      Assert.Equal(new double[] { 100, 130, 230, 200 }, new[] { extent.Left, extent.Right, extent.Top, extent.Bottom });
    }

    [Fact]
    public void MapToPixelAndBackOnARotatedGrid()
    {
      ElevationRaster grid = new ElevationRaster(new Point(0, 0), 3, 3, 10, 20, 90, NoData, new float[9]);
      Pixel pixel = grid.MapToPixel(-30, 15);
      Assert.Equal(1.5, pixel.ix, 9);
      Assert.Equal(1.5, pixel.iy, 9);
      // Rotation 90 turns the grid counter-clockwise about its lower-left corner. The centre of
      // (1, 1) sits at (15, 30) before turning and lands on (-30, 15). MapToPixel returns 1.5 for
      // a centre, while PixelCoordToMapPoint takes the cell index.
      Point centre = grid.PixelCoordToMapPoint(1, 1);
      Assert.Equal(-30, centre.X, 9);
      Assert.Equal(15, centre.Y, 9);
    }

    [Fact]
    public void ResampleTakesTheMinimumOfEachBlock()
    {
      float[] z = { 5, 3, NoData, NoData, 4, 6, NoData, NoData, 9, NoData, 1, 2, 8, 7, 3, 4 };
      ElevationRaster coarse = new ElevationRaster(new Point(0, 0), 4, 4, 10, 10, 0, NoData, z).Resample(2);
      Assert.Equal(new[] { 2, 2 }, new[] { coarse.nx, coarse.ny });
      Assert.Equal(20, coarse.dx);
      // Each 2 by 2 block gives its least defined value: 3, then no-data for the all-missing
      // block, then 7 and 1. The cell size doubles to 20.
      Assert.Equal(new[] { 3, NoData, 7, 1 }, coarse.fArrar);
    }

    [Theory]
    [InlineData(0)]
    [InlineData(30)]
    public void CroppedGridGivesTheOriginalValuesAtMapPoints(double rotation)
    {
      ElevationRaster grid = Linear(10, 10, new Point(0, 0), rotation);
      ElevationRaster cropped = grid.Cropping(new Point(15, 15), new Point(55, 55));
      if (rotation == 0)
      {
        Assert.Equal(new[] { 5, 5 }, new[] { cropped.nx, cropped.ny });
        // Without rotation the crop is 5 by 5 cells. A lookup by map point gives the original cell
        // (2, 2) value, 2 + 10 * 2 = 22.
        Assert.Equal(22f, cropped.GetZValue(22.0, 22.0));
      }
      for (int ix = 0; ix < cropped.nx; ix++)
        for (int iy = 0; iy < cropped.ny; iy++)
        {
          Point centre = cropped.PixelCoordToMapPoint(ix, iy);
          Assert.Equal(grid.GetZValue(centre.X, centre.Y), cropped.GetZValue(ix, iy));
        }
    }

    [Fact]
    public void GapFillFillsInnerHolesOnly()
    {
      float[] z = Enumerable.Repeat(5f, 25).ToArray();
      z[7] = 3;
      z[0] = z[6] = z[18] = NoData;
      ElevationRaster grid = new ElevationRaster(new Point(0, 0), 5, 5, 10, 10, 0, NoData, z);
      grid.GapFillInternalUndefinedAreas();
      // The inner hole (3, 3) gets a value, while the edge cell (0, 0) and the cell (1, 1)
      // diagonally next to it stay no-data.
      Assert.Equal(2f, grid.GetZValue(3, 3));
      Assert.Equal(NoData, grid.GetZValue(0, 0));
      Assert.Equal(NoData, grid.GetZValue(1, 1));
    }
  }
}
