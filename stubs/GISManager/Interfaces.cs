// Stand-in for the GIS library's feature interface, which can't be had here; the catchment
// delineation library only holds collections of it.
namespace LANNOLOR.Solutions.GISManager.Interfaces
{
  public interface IBaseFeature
  {
  }
}
