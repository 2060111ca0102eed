/*
 * Builds an 8 by 5 elevation grid whose valley floor, row iy = 2, falls west to the edge and holds
 * one pit. It derives all grids from it and prints a catchment, its outline and a flow path. It
 * then saves the derived data to a temporary file, loads it into a new DelineationData and reads a
 * lake level and a direction from the copy.
 */
using System;
using System.IO;
using LANNOLOR.MHydro.CatchmentDelineation.Data;
using LANNOLOR.Solutions.GISManager.Common;

namespace Example
{
  /// <summary>
  /// Plays the library's caller: a valley draining to the west edge with a closed depression.
  /// </summary>
  public static class Program
  {
    public static void Main()
    {
      const int nx = 8, ny = 5;
      float[] heights = new float[nx * ny];
      for (int iy = 0; iy < ny; iy++)
      {
        for (int ix = 0; ix < nx; ix++)
        {
          // Cells are stored row by row from the south row, at index ix + iy * nx. The floor row
          // iy = 2 runs from 10 at ix = 0 up to 17, and each row away from it adds 2, so (7, 4)
          // holds 10 + 7 + 4 = 21.
          heights[ix + iy * nx] = 10 + ix + 2 * Math.Abs(iy - 2);
        }
      }
      // The depression in the valley floor, below its rim of 14.
      heights[5 + 2 * nx] = 12;

      // Lower-left corner at the origin, 10 by 10 cells, no rotation and -9999 for missing values,
      // the same layout the tests use.
      ElevationRaster elevation = new ElevationRaster(new Point(0, 0), nx, ny, 10, 10, 0, -9999, heights);
      DelineationData data = new DelineationData(elevation);
      data.PreProcessEvent += delegate(DelineationEventInfo info) { Console.WriteLine("Progress: " + info.ProgressBar_Message); };
      data.CreateDerivedRaster(DelineationData.DerivedRasterTypeEnum.ALLDERIVED);

      int catchmentNo;
      // Passing true keeps (0, 2) itself as the outlet; the tests show that false moves an outlet
      // lying in a lake to that lake's outlet.
      data.CatchmentRaster.AddCatchmentFromDownstreamPixel(true, 0, 2, out catchmentNo);
      Console.WriteLine("Catchment {0} from the outlet (0, 2): {1} cells", catchmentNo, data.CatchmentRaster.GetPixelsByCatchmentNo(catchmentNo).Count);
      WellKnownMultiPolygon shape = data.CatchmentRaster.GetCatchmentShapeFromPixelInsideCatchment(0, 2);
      foreach (WellKnownPolygon polygon in shape.Polygons)
      {
        foreach (LinearRing ring in polygon.LinearRings)
        {
          Console.Write("Outline:");
          foreach (Point point in ring.Points)
            Console.Write(" ({0}, {1})", point.X, point.Y);
          Console.WriteLine();
        }
      }

      Console.Write("Flow path from (7, 4):");
      // The points are cell centres in map units, leading downhill from (7, 4) through any lake to
      // the minimum where the path ends.
      foreach (Point point in data.LakeRaster.GoStepestDescentVertexPointsToLocalMin(7, 4))
        Console.Write(" ({0}, {1})", point.X, point.Y);
      Console.WriteLine();

      string file = Path.Combine(Path.GetTempPath(), "example-delineation.bin");
      data.SavePreprocessedDelineationData(file);
      DelineationData loaded = new DelineationData(file);
      File.Delete(file);
      Console.WriteLine("Reloaded: lake level at (5, 2) is {0}, direction at (7, 4) is {1}",
        loaded.LakeRaster.GetLakeLevel(5, 2), loaded.DirectionRaster.StepestDescentDirectionStr(7, 4));
    }
  }
}
