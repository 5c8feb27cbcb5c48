/*
 * Checks how Art loads the gzip-compressed mesh file: a full World load must split the glass
 * cell's triangles out of the frame into their own mesh, and direct calls to the private reader
 * through reflection show that a missing stream or a wrong header is logged and leaves no meshes.
 */
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using ShipMedbay;
using Xunit;

namespace Tests
{
    public class ArtTests
    {
        private static void Read(Stream s) =>
            typeof(Art).GetMethod("ReadMeshes", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { s });

        /// <summary>
        /// leaveOpen keeps the MemoryStream usable after the GZipStream is disposed, which flushes
        /// the compressed tail; rewinding lets the reader start at the header.
        /// </summary>
        private static Stream Gz(byte[] data)
        {
            var ms = new MemoryStream();
            using (var gz = new GZipStream(ms, CompressionLevel.Fastest, true)) gz.Write(data);
            ms.Position = 0;
            return ms;
        }

        [Fact]
        public void TheGlassIsSplitOutOfTheFrame()
        {
            using var w = new World();
            Assert.DoesNotContain("Error", w.Out.ToString());
            Assert.Equal(new[] { "Frame", "Glass", "Glow", "Ring", "RingGlow" }, Art.Meshes.Keys.OrderBy(k => k));
            bool InCell(UnityEngine.Vector2 u) => u.x >= 0.25f && u.x <= 0.5f && u.y >= 0.25f && u.y <= 0.5f;
            var glass = Art.Meshes["Glass"];
            Assert.NotEmpty(glass.triangles);
            Assert.All(glass.triangles, i => Assert.True(InCell(glass.uv[i])));
            var frame = Art.Meshes["Frame"];
            // Equal counts mean every frame vertex is still used by some triangle after the split.
            Assert.Equal(frame.vertices.Length, frame.triangles.Distinct().Count());
            Assert.All(Enumerable.Range(0, frame.triangles.Length / 3),
                t => Assert.False(frame.triangles.Skip(t * 3).Take(3).All(i => InCell(frame.uv[i]))));
            Assert.Equal(4, Art.Palette.width);
        }

        [Fact]
        public void AMissingOrWrongFileIsLoggedNotThrown()
        {
            using var w = new World();
            Art.Meshes.Clear();
            Read(null);
            // This is a header of the right length with the wrong tag, compressed as a real file
            // would be.
            Read(Gz(Encoding.ASCII.GetBytes("BBD2\0\0\0\0")));
            Assert.Contains("Ship Medbay: medbay.bin is missing.", w.Out.ToString());
            Assert.Contains("Ship Medbay: medbay.bin isn't BBD1.", w.Out.ToString());
            Assert.Empty(Art.Meshes);

            // A frame with no glass cell is kept whole, and no Glass is made.
            var b = new BinaryWriter(new MemoryStream());
            b.Write(Encoding.ASCII.GetBytes("BBD1")); b.Write(1); b.Write(5); b.Write(Encoding.UTF8.GetBytes("Frame"));
            b.Write(3); b.Write(3);
            // Each vertex gets six floats and then a UV of (0.9, 0.9), outside the 0.25 to 0.5
            // glass cell, so no triangle counts as glass.
            for (int v = 0; v < 3; v++) { for (int f = 0; f < 6; f++) b.Write((float)v); b.Write(0.9f); b.Write(0.9f); }
            foreach (ushort i in new ushort[] { 0, 1, 2 }) b.Write(i);
            Read(Gz(((MemoryStream)b.BaseStream).ToArray()));
            Assert.Equal(new[] { "Frame" }, Art.Meshes.Keys);
            Assert.Equal(3, Art.Meshes["Frame"].triangles.Length);
        }
    }
}
