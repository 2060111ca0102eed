/*
 * Grows catchments upstream from an outlet cell on the Valley grid, marks one from a polygon,
 * clears one, and traces outlines into polygons whose vertices are cell corners in map units. The
 * Valley grid is 6 by 5 with 10 by 10 cells, so cell (ix, iy) spans x from 10 ix to 10 ix + 10,
 * and likewise in y. SetCatchmentNumber takes the number first, then ix and iy.
 */
using System;
using System.Linq;
using LANNOLOR.Solutions.GISManager.Common;
using Xunit;

namespace LANNOLOR.MHydro.CatchmentDelineation.Data.Tests
{
  public class CatchmentRasterTests
  {
    /// <summary>
    /// useFill is passed on to CreateDerivedRaster, which fills depressions when it is true.
    /// </summary>
    private static CatchmentRaster ValleyCatchments(bool useFill = false)
    {
      DelineationData data = Grids.FromRows(Grids.Valley);
      data.CreateDerivedRaster(DelineationData.DerivedRasterTypeEnum.CATCHMENT, useFill);
      return data.CatchmentRaster;
    }

    private static double[][] Ring(WellKnownPolygon polygon)
    {
      return Assert.Single(polygon.LinearRings).Points.Select(p => new[] { p.X, p.Y }).ToArray();
    }

    [Fact]
    public void CatchmentsGrowUpstreamAndStopAtOtherCatchments()
    {
      CatchmentRaster catchments = ValleyCatchments();
      int lakeNo, valleyNo;
      // The depression and the slopes that drain into it: 17 cells.
      Assert.True(catchments.AddCatchmentFromDownstreamPixel(true, 3, 2, out lakeNo));
      Assert.Equal(17, catchments.GetPixelsByCatchmentNo(lakeNo).Count);
      // Moving the lake catchment's outlet down to the spill cell (2, 2) adds that one cell.
      Assert.True(catchments.UpdateCatchmentShapeFromDownstreamPixel(true, 2, 2, lakeNo));
      Assert.Equal(18, catchments.GetPixelsByCatchmentNo(lakeNo).Count);
      // The valley catchment stops at the 18 cells already taken, so the two catchments together
      // cover all 30 cells of the grid.
      Assert.True(catchments.AddCatchmentFromDownstreamPixel(true, 0, 2, out valleyNo));
      Assert.Equal(12, catchments.GetPixelsByCatchmentNo(valleyNo).Count);
      Assert.Equal(lakeNo, catchments.GetCatchmentNumber(5, 4));
      Assert.Equal(valleyNo, catchments.GetCatchmentNumber(2, 4));
      int outsideNo;
      Assert.False(catchments.AddCatchmentFromDownstreamPixel(true, 6, 2, out outsideNo));
    }

    [Theory]
    [InlineData(false, 18)]
    [InlineData(true, 14)]
    public void AnOutletInALakeMovesToTheLakeOutlet(bool useFill, int cells)
    {
      CatchmentRaster catchments = ValleyCatchments(useFill);
      int no;
      catchments.AddCatchmentFromDownstreamPixel(false, 3, 2, out no);
      // Whether or not the pit is filled, an outlet given at the pit (3, 2) with false ends at the
      // spill cell.
      Pixel outlet = catchments.GetOutletPixelByCatchmentNo(no);
      Assert.Equal(new[] { 2, 2 }, new[] { outlet.FloorX, outlet.FloorY });
      Assert.Equal(cells, catchments.GetPixelsByCatchmentNo(no).Count);
    }

    [Fact]
    public void BookkeepingOfNumbersOutletsAndClearing()
    {
      CatchmentRaster catchments = ValleyCatchments();
      int no;
      catchments.AddCatchmentFromDownstreamPixel(true, 3, 2, out no);
      Assert.True(catchments.IsCatchment(4, 3));
      Assert.False(catchments.IsCatchment(0, 2));
      // Only the cell the catchment was started from counts as its outlet, not the other cells
      // inside it.
      Assert.True(catchments.IsCatchmentOutlet(new Pixel(3, 2)));
      Assert.False(catchments.IsCatchmentOutlet(new Pixel(4, 2)));
      catchments.ClearCatchment(no);
      Assert.False(catchments.IsCatchment(4, 3));
      Assert.Empty(catchments.GetPixelsByCatchmentNo(no));
      Assert.Null(catchments.GetOutletPixelByCatchmentNo(no));
      // Assert.Throws matches the exact type, so a cell outside the grid must raise a plain
      // Exception.
      Assert.Throws<Exception>(() => catchments.GetCatchmentNumber(-1, 0));
    }

    [Fact]
    public void PolygonMarksTheCellsWhoseCentresAreInside()
    {
      CatchmentRaster catchments = ValleyCatchments();
      // An L: the bottom row of three cells and the two cells above its west end.
      LinearRing ring = new LinearRing();
      foreach (double[] xy in new[] { new double[] { 10, 10 }, new double[] { 40, 10 }, new double[] { 40, 20 }, new double[] { 20, 20 }, new double[] { 20, 40 }, new double[] { 10, 40 } })
        ring.Points.Add(new Point(xy[0], xy[1]));
      WellKnownPolygon polygon = new WellKnownPolygon();
      polygon.LinearRings.Add(ring);
      WellKnownMultiPolygon shape = new WellKnownMultiPolygon();
      shape.Polygons.Add(polygon);
      int no;
      catchments.AddCatchment(shape, new Point(15, 15), out no);
      // Cell centres lie at (10 ix + 5, 10 iy + 5). The centre of (2, 2), at (25, 25), falls in
      // the notch of the L and is left out. Cells come back column by column.
      Assert.Equal(new[] { "(1, 1)", "(1, 2)", "(1, 3)", "(2, 1)", "(3, 1)" }, catchments.GetPixelsByCatchmentNo(no).Select(p => p.ToString()));
      Assert.True(catchments.IsCatchmentOutlet(new Pixel(1, 1)));
      Assert.Throws<Exception>(() => catchments.AddCatchment(null, new Point(15, 15), out no));
    }

    [Fact]
    public void OutlineIsTheRingOfCellCorners()
    {
      CatchmentRaster catchments = ValleyCatchments();
      catchments.SetCatchmentNumber(5, 1, 1);
      catchments.SetCatchmentNumber(5, 2, 1);
      WellKnownMultiPolygon shape = catchments.GetCatchmentShapeFromPixelInsideCatchment(1, 1);
      // The ring starts and ends at (30, 10) and runs counter-clockwise. It keeps a vertex at
      // every cell corner, including the straight-through corners (20, 20) and (20, 10).
      Assert.Equal(new[] { new double[] { 30, 10 }, new double[] { 30, 20 }, new double[] { 20, 20 }, new double[] { 10, 20 }, new double[] { 10, 10 }, new double[] { 20, 10 }, new double[] { 30, 10 } },
        Ring(Assert.Single(shape.Polygons)));
    }

    [Fact]
    public void PartsTouchingAtACornerGiveTwoPolygons()
    {
      CatchmentRaster catchments = ValleyCatchments();
      catchments.SetCatchmentNumber(5, 1, 2);
      catchments.SetCatchmentNumber(5, 2, 1);
      // Cells (1, 2) and (2, 1) share only the corner (20, 20), so they form two parts; the second
      // polygon is the square of (2, 1).
      WellKnownMultiPolygon shape = catchments.GetCatchmentShapeFromPixelInsideCatchment(1, 2);
      Assert.Equal(2, shape.Polygons.Count);
      Assert.Equal(new[] { new double[] { 30, 10 }, new double[] { 30, 20 }, new double[] { 20, 20 }, new double[] { 20, 10 }, new double[] { 30, 10 } }, Ring(shape.Polygons[1]));
    }

    [Fact]
    public void AnOutlineTouchingItselfAtACornerIsTracedOnce()
    {
      CatchmentRaster catchments = ValleyCatchments();
      // Cells around (2, 2) with a gap at (3, 3): the outline passes the corner (30, 30) twice.
      foreach (int[] cell in new[] { new[] { 1, 1 }, new[] { 2, 1 }, new[] { 3, 1 }, new[] { 1, 2 }, new[] { 3, 2 }, new[] { 1, 3 }, new[] { 2, 3 } })
        catchments.SetCatchmentNumber(5, cell[0], cell[1]);
      WellKnownMultiPolygon shape = catchments.GetCatchmentShapeFromPixelInsideCatchment(2, 3);
      // The seven cells have 28 edges, less twice the 6 shared ones, which leaves 16 unit edges on
      // the boundary. So 16 corners plus the repeated first one give 17 points in one ring.
      Assert.Equal(17, Assert.Single(Assert.Single(shape.Polygons).LinearRings).Points.Count);
    }
  }
}
