/*
 * Models a rotated regular grid by its cell counts, cell sizes, rotation in degrees and lower-left
 * map origin, and converts points between map coordinates and fractional grid coordinates. The
 * instance conversions use cosine and sine values that the Rotation setter caches, while the
 * static MapToPixel computes them from its own arguments. WriteToStream and ReadFromStream handle
 * the same seven values in the same order. Subclasses that extend them must call the base first to
 * keep that layout.
 */
using System;
using System.IO;

using LANNOLOR.Solutions.GISManager.Common;

namespace LANNOLOR.MHydro.CatchmentDelineation.Data
{
  public class BaseRaster
  {
    #region Protected vars
    protected int m_nx;
    protected int m_ny;
    protected double m_dx = 1.0;
    protected double m_dy = 1.0;
    protected double m_Rotation = 0.0;
    /// <summary>
    /// The defaults match a rotation of zero. They stay in step with m_Rotation only when it is set
    /// through Rotation, so a direct write to m_Rotation leaves them stale.
    /// </summary>
    protected double m_cosRot = 1.0;
    protected double m_sinRot = 0.0;

    protected Point m_lowerLeftPoint = new Point(0.0, 0.0);

    #endregion Protected vars
    #region Properties
    public int nx { get { return m_nx; } }
    public int ny { get { return m_ny; } }
    public double dx { get { return m_dx; } }
    public double dy { get { return m_dy; } }
    public Point LowerLeftPoint { get { return m_lowerLeftPoint; } }
    public double Rotation 
    { 
      get
      {
        return m_Rotation;
      }
      set
      {
        m_Rotation = value;
        m_cosRot = Math.Cos(m_Rotation * Math.PI / 180.0);
        m_sinRot = Math.Sin(m_Rotation * Math.PI / 180.0);
      }
    }
    #endregion Properties
    #region Methods
    #region Methods - public

    public bool IsInside(int ix, int iy)
    {
      return (ix >= 0) && (ix < m_nx) && (iy >= 0) && (iy < m_ny);
    }

    public static Pixel MapToPixel(double X, double Y, double Xll, double Yll, double rotation, double dx, double dy)
    {
      double cosRot = Math.Cos(rotation * Math.PI / 180.0);
      double sinRot = Math.Sin(rotation * Math.PI / 180.0);

      // Rotates the offset from the origin by minus the rotation and divides by the cell size. For
      // example, with rotation 0, origin (100, 200) and dx = dy = 10, the point (125, 215) gives
      // grid (2.5, 1.5).
      double xgrid = ((X - Xll) * cosRot + (Y - Yll) * sinRot) / dx;
      double ygrid = ((Y - Yll) * cosRot - (X - Xll) * sinRot) / dy;

      return new Pixel(xgrid, ygrid);
    }

    public Pixel MapToPixel(double X, double Y)
    {
      // A null origin yields grid (0, 0) instead of throwing.
      if (m_lowerLeftPoint == null)
        return new Pixel(0.0, 0.0);

      double xgrid = ((X - m_lowerLeftPoint.X) * m_cosRot + (Y - m_lowerLeftPoint.Y) * m_sinRot) / m_dx;
      double ygrid = ((Y - m_lowerLeftPoint.Y) * m_cosRot - (X - m_lowerLeftPoint.X) * m_sinRot) / m_dy;

      return new Pixel(xgrid, ygrid);
    }

    public Pixel MapToPixel(Point pointMapCoor)
    {
      return MapToPixel(pointMapCoor.X, pointMapCoor.Y);
    }

    public Point PixelCoordToMapPoint(int ix, int iy)
    {
      // The 0.5 offsets place the result at the cell centre. In the example above, cell (2, 1)
      // maps back to (125, 215).
      double xgMapLocation = m_lowerLeftPoint.X + m_cosRot * (ix + 0.5) * m_dx - m_sinRot * (iy + 0.5) * m_dy;
      double ygMapLocation = m_lowerLeftPoint.Y + m_sinRot * (ix + 0.5) * m_dx + m_cosRot * (iy + 0.5) * m_dy;
      return new Point(xgMapLocation, ygMapLocation);
    }

    public Point PixelCoordToMapPoint(double xgrid, double ygrid)
    {
      double xgMapLocation = m_lowerLeftPoint.X + m_cosRot * xgrid * m_dx - m_sinRot * ygrid * m_dy;
      double ygMapLocation = m_lowerLeftPoint.Y + m_sinRot * xgrid * m_dx + m_cosRot * ygrid * m_dy;
      return new Point(xgMapLocation, ygMapLocation);
    }

    public bool IsAtBoundary(int ix, int iy)
    {
      // Only tests for the first or last row or column, and does not check that the cell is inside
      // the grid.
      return ix == 0 || ix == m_nx - 1 || iy == 0 || iy == m_ny - 1;
    }

    public virtual void WriteToStream(BinaryWriter writer)
    {
      writer.Write(m_nx);
      writer.Write(m_ny);
      writer.Write(m_dx);
      writer.Write(m_dy);
      writer.Write(m_Rotation);
      writer.Write(LowerLeftPoint.X);
      writer.Write(LowerLeftPoint.Y);
    }

    public virtual void ReadFromStream(BinaryReader reader)
    {
      m_nx = reader.ReadInt32();
      m_ny = reader.ReadInt32();
      m_dx = reader.ReadDouble();
      m_dy = reader.ReadDouble();
      // Assigned through the property so the cached cosine and sine are refreshed.
      Rotation = reader.ReadDouble();
      double x = reader.ReadDouble();
      double y = reader.ReadDouble();
      m_lowerLeftPoint = new Point(x, y);
    }
    #endregion Methods - public

    #region Events

    public delegate void PreProcessHandler(DelineationEventInfo delineationEventInfo);
    public event PreProcessHandler PreProcessEvent;

    protected void OnPreProcess(DelineationEventInfo delineationEventInfo)
    {
      // Skips the call when no handler is attached.
      if (PreProcessEvent != null)
        PreProcessEvent(delineationEventInfo);
    }
    #endregion Events
    #endregion Methods

  }
}
