using System;
using System.Collections.Generic;
using System.IO;

using LANNOLOR.Solutions.GISManager.Common;

namespace LANNOLOR.MHydro.CatchmentDelineation.Data
{
  /// <summary>
  /// Flags per cell, stored row by row: index ix + iy * nx.
  /// </summary>
  public class BranchRaster : BaseRaster
  {
    #region Protected vars

    protected bool[] m_arrIsBranch;
    #endregion
    #region Constructors
    public BranchRaster(Point lowerLeftPoint, int nx, int ny, double dx, double dy, double rotation)
    {
      m_nx = nx;
      m_ny = ny;
      m_dx = dx;
      m_dy = dy;
      Rotation = rotation;
      m_lowerLeftPoint = lowerLeftPoint;
      // Every cell starts unflagged.
      m_arrIsBranch = new bool[nx * ny];
    }

    /// <summary>
    /// Reads the base header, then a length and that many flags, the same layout WriteToStream
    /// produces.
    /// </summary>
    public BranchRaster(BinaryReader reader)
    {
      ReadFromStream(reader);
      int length = reader.ReadInt32();
      m_arrIsBranch = new bool[length];
      for (int i = 0; i < length; i++)
        m_arrIsBranch[i] = reader.ReadBoolean();
    }
    #endregion Constructors
    #region Methods
    #region Methods - public

    public override void WriteToStream(BinaryWriter writer)
    {
      base.WriteToStream(writer);
      writer.Write(m_arrIsBranch.Length);
      foreach (bool isBranch in m_arrIsBranch)
        writer.Write(isBranch);
    }

    /// <summary>
    /// Set all raster pixels crossed by the line shape to the given flag value.
    /// </summary>
    /// <param name="branchShape">The shape to flag raster pixels in.</param>
    public void FlagBranchPixels(WellKnownLineString branchShape, bool flag)
    {
      bool isFirstPnt = true;
      IList<Point> pnts = branchShape.Points;
      // Throws on an empty point list; a single point flags nothing.
      Point pntPrev = pnts[0];

      foreach(Point pnt in pnts)
      {
        if (isFirstPnt)
        {
          isFirstPnt = false;
          continue;
        }

        Pixel pixel = MapToPixel(pnt);
        Pixel pixelPrev = MapToPixel(pntPrev);
        // Segment stays in one grid column: flag every row between its two ends.
        if (pixel.FloorX == pixelPrev.FloorX)
        {
          int ix = pixel.FloorX;
          int iymin = pixel.FloorY < pixelPrev.FloorY ? pixel.FloorY : pixelPrev.FloorY;
          int iymax = pixel.FloorY > pixelPrev.FloorY ? pixel.FloorY : pixelPrev.FloorY;
          for (int iy = iymin; iy <= iymax; iy++)
          {
            if (IsInside(ix, iy))
            {
              int ixy = ix + iy * m_nx;
              m_arrIsBranch[ixy] = flag;
            }
          }
        }
        else
        {

          double xs, ys, xe, ye;
          // Orders the ends so xs is the smaller x, making the column loop run upward.
          if (pixel.ix > pixelPrev.ix)
          {
            xs = pixelPrev.ix;
            ys = pixelPrev.iy;
            xe = pixel.ix;
            ye = pixel.iy;
          }
          else
          {
            xs = pixel.ix;
            ys = pixel.iy;
            xe = pixelPrev.ix;
            ye = pixelPrev.iy;
          }
          // Small nudge so sampling at a cell edge floors into the cell to its right or above, not
          // the one before.
          double ieps = 0.00001;
          double dytodx = (ye - ys) / (xe - xs);

          // One sample per column, at its left edge or at the segment's start if that lies inside
          // the column, along the segment line.
          for (int ix = (int)Math.Floor(xs); ix <= (int)Math.Floor(xe); ix++)
          {
            double xt = Math.Max(ix, xs) + ieps;
            double y0 = ys + dytodx * (xt - xs);
            int ix0 = (int)Math.Floor(xt);
            int iy0 = (int)Math.Floor(y0);

            // Parts of the segment outside the grid are skipped silently.
            if (IsInside(ix0, iy0))
            {
              int ixy = ix0 + iy0 * m_nx;
              m_arrIsBranch[ixy] = flag;
            }
          }

          double ymin, ymax;
          if (pixel.FloorY > pixelPrev.FloorY)
          {
            ymin = pixelPrev.FloorY;
            ymax = pixel.FloorY;
          }
          else
          {
            ymin = pixel.FloorY;
            ymax = pixelPrev.FloorY;
          }

          // A second pass, one sample per row, catches cells the column pass misses on steep
          // segments. The first row is sampled at the segment's lower end, as the first column.
          for (int iy = (int)ymin; iy <= (int)ymax; iy++)
          {
            double yt = Math.Max(iy, Math.Min(ys, ye)) + ieps;
            double x0 = (yt - ys) / dytodx + xs;
            int ix0 = (int)Math.Floor(x0);
            int iy0 = (int)Math.Floor(yt);
            if (IsInside(ix0, iy0))
            {
              int ixy = ix0 + iy0 * m_nx;
              m_arrIsBranch[ixy] = flag;
            }
          }
        }
        pntPrev = pnt;
      }
    }

    /// <summary>
    /// Check whether the given pixel is flagged as a branch pixel.
    /// </summary>
    public bool IsBranchPixel(int ix, int iy)
    {
      int ixy = ix + iy * m_nx;
      return m_arrIsBranch[ixy];
    }
    #endregion Methods - public

    #endregion Methods

  }
}
