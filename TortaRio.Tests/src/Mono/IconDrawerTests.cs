using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using FluentAssertions;
using Xunit;

namespace TortaRio.Tests.Mono;

public class IconDrawerTests
{
    [Fact]
    public void Main_WritesOneIcoWhoseEntriesMatchTheirPngs()
    {
        var path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".ico");
        try
        {
            Assembly.Load("IconDrawer").EntryPoint!.Invoke(null, new object[] { new[] { path } });

            var data = File.ReadAllBytes(path);
            using var r = new BinaryReader(new MemoryStream(data));
            new[] { r.ReadInt16(), r.ReadInt16(), r.ReadInt16() }.Should().Equal(0, 1, 7);
            int expectedOffset = 6 + 7 * 16;
            foreach (int size in new[] { 16, 24, 32, 48, 64, 128, 256 })
            {
                byte stored = (byte)(size == 256 ? 0 : size);
                new[] { r.ReadByte(), r.ReadByte() }.Should().Equal(stored, stored);
                r.ReadBytes(6);
                int length = r.ReadInt32(), offset = r.ReadInt32();
                offset.Should().Be(expectedOffset);
                using var img = Image.FromStream(new MemoryStream(data, offset, length));
                img.RawFormat.Should().Be(ImageFormat.Png);
                new[] { img.Width, img.Height }.Should().Equal(size, size);
                expectedOffset += length;
            }
            expectedOffset.Should().Be(data.Length);
        }
        finally { File.Delete(path); }
    }
}
