// Stand-in for the GIS library's geometry types, which can't be had here: plain holders of the
// values that the catchment delineation library reads and writes.
using System.Collections.Generic;

namespace LANNOLOR.Solutions.GISManager.Common
{
  public class Point
  {
    public Point(double x, double y)
    {
      X = x;
      Y = y;
    }

    public double X { get; private set; }
    public double Y { get; private set; }
  }

  public class Rectangle
  {
    public Rectangle(double left, double right, double top, double bottom)
    {
      Left = left;
      Right = right;
      Top = top;
      Bottom = bottom;
    }

    public double Left { get; private set; }
    public double Right { get; private set; }
    public double Top { get; private set; }
    public double Bottom { get; private set; }
  }

  public class WellKnownLineString
  {
    private readonly List<Point> m_points = new List<Point>();
    public IList<Point> Points { get { return m_points; } }
  }

  public class LinearRing
  {
    private readonly List<Point> m_points = new List<Point>();
    public IList<Point> Points { get { return m_points; } }
  }

  public class WellKnownPolygon
  {
    private readonly List<LinearRing> m_linearRings = new List<LinearRing>();
    public IList<LinearRing> LinearRings { get { return m_linearRings; } }
  }

  public class WellKnownMultiPolygon
  {
    private readonly List<WellKnownPolygon> m_polygons = new List<WellKnownPolygon>();
    public IList<WellKnownPolygon> Polygons { get { return m_polygons; } }
  }
}
