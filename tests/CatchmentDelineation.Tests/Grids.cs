using System.Collections.Generic;
using System.Linq;
using LANNOLOR.Solutions.GISManager.Common;
using Xunit;

namespace LANNOLOR.MHydro.CatchmentDelineation.Data.Tests
{
  internal static class Grids
  {
    /// <summary>
    /// A valley draining west to the edge cell (0, 2), with a closed depression at (3, 2) whose
    /// lake spills over (2, 2) at 12.
    /// </summary>
    public const string Valley = "14,15,16,17,18,19;12,13,14,15,16,17;10,11,12,11,14,15;12,13,14,15,16,17;14,15,16,17,18,19";

    /// <summary>
    /// Rows are given from the north row down, values from west to east; cells are 10 by 10.
    /// </summary>
    public static DelineationData FromRows(string rows)
    {
      float[][] r = rows.Split(';').Select(row => row.Split(',').Select(float.Parse).ToArray()).ToArray();
      int nx = r[0].Length, ny = r.Length;
      float[] z = new float[nx * ny];
      for (int iy = 0; iy < ny; iy++)
        for (int ix = 0; ix < nx; ix++)
          z[ix + iy * nx] = r[ny - 1 - iy][ix];
      return new DelineationData(new ElevationRaster(new Point(0, 0), nx, ny, 10, 10, 0, -9999, z));
    }

    public static void AssertEveryPathLeavesTheGrid(DirectionRaster directions)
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
  }
}
