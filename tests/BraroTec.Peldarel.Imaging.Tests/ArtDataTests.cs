using System;
using BraroTec.Peldarel.Imaging.Art;
using Xunit;

namespace BraroTec.Peldarel.Imaging.Tests
{
    public class ArtDataTests
    {
        [Fact]
        public void MemoryStorageFailsARequestBeyondItsAllocator()
        {
            // A 65536 x 65537 frame of bytes, more than a single block can hold.
            ArtDataStorageMemory storage = new ArtDataStorageMemory();

            Assert.Throws<OutOfMemoryException>(() => storage.Alloc(65536L * 65537));
        }
    }
}
