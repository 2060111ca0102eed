using LANNOLOR.MHydro.CatchmentDelineation.Data;
using LANNOLOR.Solutions.GISManager.Common;
using Xunit;

namespace LANNOLOR.MHydro.CatchmentDelineation.Data.Tests
{
  public class DelineationDataTests
  {
    [Fact]
    public void DirectionPointsToSteepestNeighbour()
    {
      // 3 x 3, row by row from iy = 0: the lowest cell is the south-west corner.
      float[] z = { 1, 5, 6, 4, 7, 8, 6, 8, 9 };
      DelineationData data = new DelineationData(new ElevationRaster(new Point(0, 0), 3, 3, 10, 10, 0, -9999, z));
      data.CreateDerivedRaster(DelineationData.DerivedRasterTypeEnum.DIRECTION);
      Assert.Equal(DirectionRaster.directionEnum.SOUTHWEST, data.DirectionRaster.GetDirection(1, 1));
    }
  }
}
