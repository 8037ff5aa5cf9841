using System.IO;
using BraroTec.Peldarel.CommonImaging;
using BraroTec.Peldarel.Imaging;
using Xunit;

namespace BraroTec.Peldarel.Imaging.Tests
{
    public class ArtImageIOTmpStreamTests
    {
        [Fact]
        public void CreateTmpStreamReturnsAnOpenStreamForSubFileRows()
        {
            string name = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName(), "tmp.raw");
            using (FileStream stream = ArtImageIO.CreateTmpStream(name, 4, 3))
            {
                // The same seek and write WriteRawSubFile does for one row, read back as ReadRawSubFile does.
                stream.Seek(ArtRawFile.HeaderSize + 1 + 4L * 2, SeekOrigin.Begin);
                stream.Write(new byte[] { 7, 9 }, 0, 2);
                byte[] row = new byte[4];
                stream.Seek(ArtRawFile.HeaderSize + 4L * 2, SeekOrigin.Begin);
                stream.Read(row, 0, 4);
                Assert.Equal(new byte[] { 0, 7, 9, 0 }, row);
            }
            Directory.Delete(Path.GetDirectoryName(name), true);
        }
    }
}
