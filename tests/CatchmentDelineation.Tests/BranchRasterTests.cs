/*
 * Checks that drawing a line string onto a flat grid marks exactly the cells it passes through,
 * and that the marks survive a write to and a read from a binary stream.
 */
using System.Collections.Generic;
using System.IO;
using LANNOLOR.Solutions.GISManager.Common;
using Xunit;

namespace LANNOLOR.MHydro.CatchmentDelineation.Data.Tests
{
  public class BranchRasterTests
  {
    /// <summary>
    /// All-zero heights on 1 by 1 cells at the origin, so map coordinates are cell indices plus a
    /// fraction; only the branch grid is derived.
    /// </summary>
    private static BranchRaster UnitCells(int n)
    {
      DelineationData data = new DelineationData(new ElevationRaster(new Point(0, 0), n, n, 1, 1, 0, -9999, new float[n * n]));
      data.CreateDerivedRaster(DelineationData.DerivedRasterTypeEnum.BRANCH);
      return data.BranchRaster;
    }

    private static WellKnownLineString Line(params double[] xy)
    {
      WellKnownLineString line = new WellKnownLineString();
      for (int i = 0; i < xy.Length; i += 2)
        line.Points.Add(new Point(xy[i], xy[i + 1]));
      return line;
    }

    /// <summary>
    /// Collects marked cells row by row from iy = 0, west to east, so expected arrays must follow
    /// that order.
    /// </summary>
    private static List<string> Flagged(BranchRaster branches)
    {
      List<string> cells = new List<string>();
      for (int iy = 0; iy < branches.ny; iy++)
        for (int ix = 0; ix < branches.nx; ix++)
          if (branches.IsBranchPixel(ix, iy))
            cells.Add(ix + "," + iy);
      return cells;
    }

    [Fact]
    public void FlagsTheCellsThatTheLineCrossesAndReadsThemBack()
    {
      BranchRaster branches = UnitCells(5);
      // From a cell centre east along a row, then up a steep slope.
      branches.FlagBranchPixels(Line(0.5, 0.5, 3.5, 0.5, 4.5, 2.5), true);
      // The second segment rises 2 for each 1 east. It reaches y = 1 at x = 3.75, giving (3, 1),
      // crosses x = 4 at y = 1.5, giving (4, 1), and ends in (4, 2).
      Assert.Equal(new[] { "0,0", "1,0", "2,0", "3,0", "3,1", "4,1", "4,2" }, Flagged(branches));

      MemoryStream stream = new MemoryStream();
      branches.WriteToStream(new BinaryWriter(stream));
      stream.Position = 0;
      Assert.Equal(Flagged(branches), Flagged(new BranchRaster(new BinaryReader(stream))));
    }

    [Fact]
    public void ASegmentStartingInsideACellFlagsNothingBeyondItsEnds()
    {
      BranchRaster branches = UnitCells(12);
      branches.FlagBranchPixels(Line(0.9, 5.1, 1.9, 10.0), true);
      // The segment crosses x = 1 at y = 5.59. Its end at y = 10.0 lies on the south edge of row
      // 10, which is marked, while row 11 is not.
      Assert.Equal(new[] { "0,5", "1,5", "1,6", "1,7", "1,8", "1,9", "1,10" }, Flagged(branches));
    }
  }
}
