/*
 * Checks that deriving the lake grid finds depressions, their levels and outlets, and that it
 * reports progress and can be cancelled. It also checks that no direction path is left stuck
 * inside the grid, and that with fill pits rise to their pour height. The tests use the Valley
 * grid and a few generated ones.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LANNOLOR.Solutions.GISManager.Common;
using Xunit;

namespace LANNOLOR.MHydro.CatchmentDelineation.Data.Tests
{
  public class LakeRasterTests
  {
    [Fact]
    public void CreateLakesFindsTheDepressionItsLevelAndItsOutlet()
    {
      DelineationData data = Grids.FromRows(Grids.Valley);
      List<string> messages = new List<string>();
      data.PreProcessEvent += info => messages.Add(info.ProgressBar_Message);
      data.CreateDerivedRaster(DelineationData.DerivedRasterTypeEnum.LAKE);
      LakeRaster lakes = data.LakeRaster;

      Assert.True(lakes.IsLake(3, 2));
      Assert.False(lakes.IsLake(1, 2));
      // The level is the height of the spill cell (2, 2), which is also the lake's outlet.
      Assert.Equal(12f, lakes.GetLakeLevel(3, 2));
      int x, y;
      lakes.GetOutlet(3, 2, out x, out y);
      Assert.Equal(new[] { 2, 2 }, new[] { x, y });
      Assert.True(lakes.IsOutlet(2, 2));
      Assert.False(lakes.IsOutlet(3, 2));
      // From the outlet, the way out of the lake leads west to (1, 2) at 11, which is the first
      // cell past the outlet and the one GetOutOfLakeRecursive returns.
      Assert.Equal(DirectionRaster.directionEnum.WEST, lakes.GetStepestDescentDirectionOutOfLake(2, 2));
      lakes.GetOutOfLakeRecursive(3, 2, out x, out y);
      Assert.Equal(new[] { 1, 2 }, new[] { x, y });
      Grids.AssertEveryPathLeavesTheGrid(data.DirectionRaster);
      // Two minima, the edge cell and the depression, each reported with a step of 1.
      Assert.Contains("Preprocessing local depression no 1 of 2", messages);
      Assert.Contains("Preprocessing local depression no 2 of 2", messages);
    }

    [Fact]
    public void ProgressIsReportedEveryStepOfMinima()
    {
      // 34 x 34 single-cell pits, each lower than all other cells: 1156 minima give a step of 5.
      const int n = 70;
      float[] z = new float[n * n];
      for (int i = 0; i < z.Length; i++)
        z[i] = (i % n) % 2 == 1 && (i / n) % 2 == 1 && i % n < n - 2 && i / n < n - 2 ? i : i + 10000;
      DelineationData data = new DelineationData(new ElevationRaster(new Point(0, 0), n, n, 1, 1, 0, -9999, z));
      List<string> messages = new List<string>();
      data.PreProcessEvent += info => { if (info.ProgressBar_Message.StartsWith("Preprocessing local depression no")) messages.Add(info.ProgressBar_Message); };
      data.CreateDerivedRaster(DelineationData.DerivedRasterTypeEnum.LAKE);
      // Substring(31) drops "Preprocessing local depression ". With a step of 5 the reported
      // numbers are 1, 6, 11 and so on up to 1156 = 1 + 5 * 231, which makes 232 messages.
      Assert.Equal(new[] { "no 1 of 1156", "no 6 of 1156", "no 11 of 1156" }, messages.Take(3).Select(m => m.Substring(31)));
      Assert.Equal(232, messages.Count);
    }

    [Fact]
    public void CancelInAProgressHandlerStopsCreateLakes()
    {
      DelineationData data = Grids.FromRows(Grids.Valley);
      // Setting cancelOperation in the handler makes the lake step throw CanceledByUserException
      // instead of finishing.
      data.PreProcessEvent += info => info.cancelOperation = true;
      Assert.Throws<CanceledByUserException>(() => data.CreateDerivedRaster(DelineationData.DerivedRasterTypeEnum.LAKE));
    }

    [Theory]
    [InlineData("4,5,5,6,5;4,5,5,4,6;5,5,5,4,5;4,4,4,6,6;5,4,6,4,5")]
    [InlineData("4,5,5,6,6,7;4,5,4,4,5,7;4,4,5,6,6,7;5,3,5,5,6,6;4,5,5,6,7,6;4,3,5,6,7,5")]
    [InlineData("4,5,5,5,5,7,6;5,5,4,6,5,7,6;3,4,5,6,5,6,7;5,4,4,6,6,5,6;5,5,4,5,5,5,7;4,5,5,4,5,6,8;3,5,6,6,5,5,8")]
    [InlineData("3,5,7,7,7;6,4,3,4,7;5,4,6,4,5;7,4,5,3,3;5,6,6,3,4")]
    [InlineData("8,6,8,5,7,5,8;3,8,5,5,7,5,5;4,7,8,8,5,4,5;3,4,5,8,3,4,8;4,4,4,6,5,6,5;8,4,8,8,3,3,7;6,6,8,7,7,5,6")]
    public void CreateLakesOnGridsWithTiesLeavesNoPathInside(string rows)
    {
      DelineationData data = Grids.FromRows(rows);
      // Each grid has equal heights side by side. After lakes are made, no path may loop or stop
      // before the boundary.
      data.CreateDerivedRaster(DelineationData.DerivedRasterTypeEnum.LAKE);
      Grids.AssertEveryPathLeavesTheGrid(data.DirectionRaster);
    }

    [Fact]
    public void FillRaisesTheDepressionToItsPourHeight()
    {
      DelineationData data = Grids.FromRows(Grids.Valley);
      data.CreateDerivedRaster(DelineationData.DerivedRasterTypeEnum.LAKE, true);
      // The pit rises from 11 to the spill height 12 while the slope cell (4, 3) keeps 16.
      // Afterwards no local minimum is listed, not even the edge cell (0, 2), which counts as one
      // without fill.
      Assert.Equal(12f, data.ElevationRaster.GetZValue(3, 2));
      Assert.Equal(16f, data.ElevationRaster.GetZValue(4, 3));
      Assert.Empty(data.DirectionRaster.LocalMinCollection);
      Grids.AssertEveryPathLeavesTheGrid(data.DirectionRaster);
    }

    [Fact]
    public void FillAndOutletFollowAFlowPathLongerThanTheCallStack()
    {
      // The middle row falls east over 100000 cells to a pit, between two higher rows.
      int n = 100000, nx = n + 2;
      float[] z = new float[nx * 3];
      for (int ix = 0; ix < nx; ix++)
      {
        z[ix] = z[ix + 2 * nx] = n + 10;
        // Cells ix ≤ n hold n - ix, while the last cell and both outer rows hold n + 10, so the
        // only way out is (0, 1) at height n.
        z[ix + nx] = ix <= n ? n - ix : n + 10;
      }
      DelineationData data = new DelineationData(new ElevationRaster(new Point(0, 0), nx, 3, 10, 10, 0, -9999, z));
      data.CreateDerivedRaster(DelineationData.DerivedRasterTypeEnum.LAKE, true);
      // Filling lifts the pit to n, the height of (0, 1), and the lake's outlet is that west edge
      // cell, 100000 cells away.
      Assert.Equal(n, data.ElevationRaster.GetZValue(n, 1));
      int ixOutlet, iyOutlet;
      data.LakeRaster.GetOutlet(n, 1, out ixOutlet, out iyOutlet);
      Assert.Equal(new[] { 0, 1 }, new[] { ixOutlet, iyOutlet });
    }

    [Fact]
    public void VertexPointsFollowThePathThroughTheLake()
    {
      DelineationData data = Grids.FromRows(Grids.Valley);
      data.CreateDerivedRaster(DelineationData.DerivedRasterTypeEnum.LAKE);
      IEnumerable<double[]> points = data.LakeRaster.GoStepestDescentVertexPointsToLocalMin(4, 2).Select(p => new[] { p.X, p.Y });
      // These are cell centres in map units, from (4, 2) into the pit (3, 2), over the outlet (2,
      // 2) and on to the edge minimum (0, 2).
      Assert.Equal(new[] { new double[] { 45, 25 }, new double[] { 35, 25 }, new double[] { 25, 25 }, new double[] { 15, 25 }, new double[] { 5, 25 } }, points);
    }
  }
}
