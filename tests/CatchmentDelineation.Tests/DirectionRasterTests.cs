/*
 * Checks the steepest-descent direction of each cell, the list of local minima, and how flat areas
 * get directions when CreateDerivedRaster is called with true.
 */
using System.Linq;
using Xunit;

namespace LANNOLOR.MHydro.CatchmentDelineation.Data.Tests
{
  public class DirectionRasterTests
  {
    [Fact]
    public void SteepestDescentWeighsDiagonalsAndMarksMinimaAndNoData()
    {
      // The centre drops 2 to the south and 2.5 to the south-west, which weighs 2.5 / sqrt 2.
      DelineationData data = Grids.FromRows("-9999,12,12;11,10,12;7.5,8,12");
      data.CreateDerivedRaster(DelineationData.DerivedRasterTypeEnum.DIRECTION);
      DirectionRaster directions = data.DirectionRaster;
      // Per metre of distance, the drop to the south is 2 / 10 = 0.2, against about 2.5 / 14.14 =
      // 0.18 to the south-west, so south wins.
      Assert.Equal(DirectionRaster.directionEnum.SOUTH, directions.GetDirection(1, 1));
      Assert.Equal(DirectionRaster.directionEnum.WEST, directions.GetDirection(1, 0));
      // At 7.5, (0, 0) is lower than all its neighbours, so it is a local minimum even though it
      // lies on the edge. The no-data cell (0, 2) gets UNDEFINED.
      Assert.Equal(DirectionRaster.directionEnum.LOCALMIN, directions.GetDirection(0, 0));
      Assert.Equal(DirectionRaster.directionEnum.UNDEFINED, directions.GetDirection(0, 2));
      Assert.Equal(new[] { "(0, 0)" }, directions.LocalMinCollection.Select(p => p.ToString()));
    }

    [Fact]
    public void FlatsDrainToTheirWayOut()
    {
      DelineationData data = Grids.FromRows("9,9,9,9,9;9,5,5,5,9;9,5,5,5,4;9,5,5,5,9;9,9,9,9,9");
      data.CreateDerivedRaster(DelineationData.DerivedRasterTypeEnum.DIRECTION, true);
      // The only way out of the flat of 5 is the east edge cell (4, 2) at 4. The check walks from
      // every cell to the boundary and refuses loops and non-compass steps.
      Grids.AssertEveryPathLeavesTheGrid(data.DirectionRaster);
      Assert.Empty(data.DirectionRaster.LocalMinCollection);
    }

    [Fact]
    public void AnEnclosedFlatDrainsToOneLocalMinimum()
    {
      DelineationData data = Grids.FromRows("9,9,9,9,9;9,5,5,5,9;9,5,5,5,9;9,5,5,5,9;9,9,9,9,9");
      data.CreateDerivedRaster(DelineationData.DerivedRasterTypeEnum.DIRECTION, true);
      DirectionRaster directions = data.DirectionRaster;
      Pixel localMin = Assert.Single(directions.LocalMinCollection);
      for (int ix = 1; ix < 4; ix++)
        for (int iy = 1; iy < 4; iy++)
        {
          int x = ix, y = iy;
          // Nine steps are enough to cross the 3 by 3 flat, so a path that has not reached the
          // minimum by then fails the assertion.
          for (int step = 0; step < 9 && directions.GetDirection(x, y) != DirectionRaster.directionEnum.LOCALMIN; step++)
            directions.GoStepestDescent(x, y, out x, out y);
          Assert.Equal(new[] { localMin.FloorX, localMin.FloorY }, new[] { x, y });
        }
    }
  }
}
