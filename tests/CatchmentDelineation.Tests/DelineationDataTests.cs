/*
 * Checks which grids CreateDerivedRaster builds for each requested type, that saved data reloads
 * from a file or a stream, and that loading refuses foreign or damaged input. Each test gets its
 * own folder under the temp path. xUnit builds a new instance for every test and calls Dispose
 * afterwards, which deletes the folder and its files.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using Xunit;

namespace LANNOLOR.MHydro.CatchmentDelineation.Data.Tests
{
  public class DelineationDataTests : IDisposable
  {
    /// <summary>
    /// The folder is not created here. The tests rely on SavePreprocessedDelineationData creating a
    /// missing folder, and the rejection test creates it itself before File.Create.
    /// </summary>
    private readonly string m_folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

    public void Dispose()
    {
      if (Directory.Exists(m_folder))
        Directory.Delete(m_folder, true);
    }

    [Fact]
    public void CreateDerivedRasterCreatesWhatEachTypeNeedsAndKeepsExistingGrids()
    {
      DelineationData data = Grids.FromRows(Grids.Valley);
      data.CreateDerivedRaster(DelineationData.DerivedRasterTypeEnum.DIRECTION);
      DirectionRaster directions = data.DirectionRaster;
      Assert.NotNull(directions);
      Assert.Null(data.LakeRaster);
      data.CreateDerivedRaster(DelineationData.DerivedRasterTypeEnum.BRANCH);
      Assert.NotNull(data.BranchRaster);
      Assert.Null(data.CatchmentRaster);
      data.CreateDerivedRaster(DelineationData.DerivedRasterTypeEnum.ALLDERIVED);
      // Asking for all grids keeps the direction grid already built, the very same instance, and
      // adds the lake and catchment grids.
      Assert.Same(directions, data.DirectionRaster);
      Assert.NotNull(data.LakeRaster);
      Assert.NotNull(data.CatchmentRaster);
    }

    [Fact]
    public void SavedDataLoadsBackFromAFileAndAStream()
    {
      DelineationData data = Grids.FromRows(Grids.Valley);
      data.CreateDerivedRaster(DelineationData.DerivedRasterTypeEnum.ALLDERIVED);
      string file = Path.Combine(m_folder, "valley.bin");
      data.SavePreprocessedDelineationData(file);
      AssertSameData(data, new DelineationData(file));

      string streamFile = Path.Combine(m_folder, "stream.bin");
      // The overload taking a stream must produce content that loads to the same data as the one
      // taking a path.
      data.SavePreprocessedDelineationData(File.Create(streamFile));
      AssertSameData(data, new DelineationData(File.OpenRead(streamFile)));
    }

    private static void AssertSameData(DelineationData saved, DelineationData loaded)
    {
      Assert.Equal(saved.ElevationRaster.fArrar, loaded.ElevationRaster.fArrar);
      Assert.Equal(saved.DirectionRaster.LocalMinCollection.Count, loaded.DirectionRaster.LocalMinCollection.Count);
      for (int ix = 0; ix < saved.ElevationRaster.nx; ix++)
        for (int iy = 0; iy < saved.ElevationRaster.ny; iy++)
        {
          Assert.Equal(saved.DirectionRaster.GetDirection(ix, iy), loaded.DirectionRaster.GetDirection(ix, iy));
          Assert.Equal(saved.LakeRaster.IsLake(ix, iy), loaded.LakeRaster.IsLake(ix, iy));
        }
      // These are Valley values. The pit (3, 2) has lake level 12 and the spill cell (2, 2) is its
      // outlet. A catchment started at the pit with false grows to 18 cells. No line was ever
      // drawn, so no branch cell is set.
      Assert.Equal(12f, loaded.LakeRaster.GetLakeLevel(3, 2));
      Assert.True(loaded.LakeRaster.IsOutlet(2, 2));
      int no;
      Assert.True(loaded.CatchmentRaster.AddCatchmentFromDownstreamPixel(false, 3, 2, out no));
      Assert.Equal(18, loaded.CatchmentRaster.GetPixelsByCatchmentNo(no).Count);
      Assert.False(loaded.BranchRaster.IsBranchPixel(1, 1));
    }

    [Fact]
    public void SavingOverALargerFileLeavesOnlyWhatIsWritten()
    {
      string small = Path.Combine(m_folder, "small.bin");
      string file = Path.Combine(m_folder, "over.bin");
      Grids.FromRows("1,2;3,4").SavePreprocessedDelineationData(small);
      Grids.FromRows(Grids.Valley).SavePreprocessedDelineationData(file);
      // Writing the 2 by 2 grid over a file that held the larger Valley data must leave bytes
      // identical to a fresh save, so saving truncates what was there.
      Grids.FromRows("1,2;3,4").SavePreprocessedDelineationData(file);
      Assert.Equal(File.ReadAllBytes(small), File.ReadAllBytes(file));
    }

    [Fact]
    public void LoadingRejectsOtherFilesNewerVersionsAMissingEndMarkerAndOtherTypes()
    {
      string file = Path.Combine(m_folder, "bad.bin");
      Directory.CreateDirectory(m_folder);
      // The first writer puts a different header string. The second writes the expected header
      // followed by version 2, which the loader must refuse.
      foreach (Action<BinaryWriter> write in new Action<BinaryWriter>[] { w => w.Write("OtherData"), w => { w.Write("PreprocessedDelineationData"); w.Write(2); } })
      {
        using (BinaryWriter writer = new BinaryWriter(File.Create(file)))
          write(writer);
        Assert.Throws<Exception>(() => new DelineationData(file));
      }
      Grids.FromRows("1,2;3,4").SavePreprocessedDelineationData(file);
      byte[] bytes = File.ReadAllBytes(file);
      // Zeroing a byte 4 from the end damages the marker written last, so the load must throw.
      bytes[bytes.Length - 4] = 0;
      File.WriteAllBytes(file, bytes);
      Assert.Throws<Exception>(() => new DelineationData(file));

      // A direction grid holding another type after its 48-byte header is refused before that type is built.
      DelineationData data = Grids.FromRows("1,2;3,4");
      data.CreateDerivedRaster(DelineationData.DerivedRasterTypeEnum.DIRECTION);
      MemoryStream stream = new MemoryStream();
      data.DirectionRaster.WriteToStream(new BinaryWriter(stream));
      // Cuts the stream right after the header and appends a BinaryFormatter payload of an
      // ArrayList at that point.
      stream.SetLength(48);
      stream.Position = 48;
      new BinaryFormatter().Serialize(stream, new System.Collections.ArrayList());
      stream.Position = 0;
      Assert.Throws<SerializationException>(() => new DirectionRaster(new BinaryReader(stream)));
    }

    [Fact]
    public void CatchmentNumberIsFoundById()
    {
      DelineationData data = Grids.FromRows("1,2;3,4");
      // CatchmentIdHash maps a catchment number to its id. Lookup by id goes the other way, and an
      // unknown id throws Exception.
      data.CatchmentIdHash[3] = "upper";
      Assert.Equal(3, data.GetCatchmentNumberById("upper"));
      Assert.Throws<Exception>(() => data.GetCatchmentNumberById("lower"));
    }
  }
}
