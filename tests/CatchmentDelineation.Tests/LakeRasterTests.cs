using System;
using System.Collections.Generic;
using System.Linq;
using LANNOLOR.MHydro.CatchmentDelineation.Data;
using LANNOLOR.Solutions.GISManager.Common;
using Xunit;

namespace LANNOLOR.MHydro.CatchmentDelineation.Data.Tests
{
  public class LakeRasterTests
  {
    /// <summary>
    /// Rows are given from the north row down, values from west to east.
    /// </summary>
    internal static DelineationData FromRows(string rows)
    {
      float[][] r = rows.Split(';').Select(row => row.Split(',').Select(float.Parse).ToArray()).ToArray();
      int nx = r[0].Length, ny = r.Length;
      float[] z = new float[nx * ny];
      for (int iy = 0; iy < ny; iy++)
        for (int ix = 0; ix < nx; ix++)
          z[ix + iy * nx] = r[ny - 1 - iy][ix];
      return new DelineationData(new ElevationRaster(new Point(0, 0), nx, ny, 10, 10, 0, -9999, z));
    }

    internal static void AssertEveryPathLeavesTheGrid(DirectionRaster directions)
    {
      for (int ix = 0; ix < directions.nx; ix++)
        for (int iy = 0; iy < directions.ny; iy++)
        {
          HashSet<int> visited = new HashSet<int>();
          int x = ix, y = iy;
          while (!directions.IsAtBoundary(x, y))
          {
            Assert.True(visited.Add(x + y * directions.nx), string.Format("path from ({0}, {1}) loops", ix, iy));
            Assert.True(DirectionRaster.IsCompassDirection(directions.GoStepestDescent(x, y, out x, out y)), string.Format("path from ({0}, {1}) stops inside", ix, iy));
          }
        }
    }

    [Theory]
    [InlineData("4,5,5,6,5;4,5,5,4,6;5,5,5,4,5;4,4,4,6,6;5,4,6,4,5")]
    [InlineData("4,5,5,6,6,7;4,5,4,4,5,7;4,4,5,6,6,7;5,3,5,5,6,6;4,5,5,6,7,6;4,3,5,6,7,5")]
    [InlineData("4,5,5,5,5,7,6;5,5,4,6,5,7,6;3,4,5,6,5,6,7;5,4,4,6,6,5,6;5,5,4,5,5,5,7;4,5,5,4,5,6,8;3,5,6,6,5,5,8")]
    public void CreateLakesOnGridsWithTiesLeavesNoPathInside(string rows)
    {
      DelineationData data = FromRows(rows);
      data.CreateDerivedRaster(DelineationData.DerivedRasterTypeEnum.LAKE);
      AssertEveryPathLeavesTheGrid(data.DirectionRaster);
    }
  }
}
