using System;
using System.Buffers.Binary;
using System.IO;
using System.Text;
using JoyRideTurboBuilder;
using Xunit;

public class StfsPackageTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("stfs-test").FullName;

    public void Dispose()
    {
        Directory.Delete(_dir, true);
    }

    [Theory]
    [InlineData(0)] // hash tables stored twice
    [InlineData(1)] // hash tables stored once
    public void ExtractsFoldersAndFilesByteForByte(byte blockSeparation)
    {
        var random = new Random(blockSeparation);
        byte[] xex = new byte[0xAA * 0x1000 + 0x1234];
        byte[] intro = new byte[5000];
        random.NextBytes(xex);
        random.NextBytes(intro);
        string package = WritePackage(blockSeparation,
            ("media", 0xFFFF, true, true, null),
            ("default.xex", 0xFFFF, false, true, xex),
            ("intro.bin", 0, false, true, intro));

        int written = StfsPackage.ExtractAll(package, Path.Combine(_dir, "out"));

        Assert.Equal(2, written);
        Assert.Equal(xex, File.ReadAllBytes(Path.Combine(_dir, "out", "default.xex")));
        Assert.Equal(intro, File.ReadAllBytes(Path.Combine(_dir, "out", "media", "intro.bin")));
    }

    [Fact]
    public void RefusesFileWithNonConsecutiveBlocks()
    {
        string package = WritePackage(1, ("scattered.bin", 0xFFFF, false, false, new byte[100]));

        var error = Assert.Throws<InvalidDataException>(() => StfsPackage.ExtractAll(package, Path.Combine(_dir, "out")));
        Assert.Contains("scattered.bin", error.Message);
    }

    [Fact]
    public void RefusesEntryThatPointsOutsideTheOutputFolder()
    {
        string package = WritePackage(1, ("../escape.bin", 0xFFFF, false, true, new byte[100]));

        var error = Assert.Throws<InvalidDataException>(() => StfsPackage.ExtractAll(package, Path.Combine(_dir, "out")));
        Assert.Contains("../escape.bin", error.Message);
        Assert.False(File.Exists(Path.Combine(_dir, "escape.bin")));
    }

    [Fact]
    public void RefusesEntryWhoseParentChainLoops()
    {
        string package = WritePackage(1, ("media", 0, true, true, null));

        var error = Assert.Throws<InvalidDataException>(() => StfsPackage.ExtractAll(package, Path.Combine(_dir, "out")));
        Assert.Contains("media", error.Message);
    }

    // Lays a package out as the console does: a level-0 hash table before every 0xAA data blocks and the
    // level-1 table before the second group, each stored twice unless bit 0 of the block separation is set.
    private string WritePackage(byte blockSeparation, params (string Name, int Parent, bool Folder, bool Consecutive, byte[] Data)[] entries)
    {
        const int headerSize = 0x971A, blockArea = 0xA000;
        int copies = (blockSeparation & 1) == 1 ? 1 : 2;
        var header = new byte[blockArea];
        Encoding.ASCII.GetBytes("CON ").CopyTo(header, 0);
        BinaryPrimitives.WriteUInt32BigEndian(header.AsSpan(0x340), headerSize);
        header[0x37B] = blockSeparation;
        header[0x37C] = 1; // file table: one block, data block 0

        string path = Path.Combine(_dir, "package");
        using (var fs = File.Create(path))
        {
            fs.Write(header);
            var table = new byte[0x1000];
            int nextBlock = 1;
            for (int i = 0; i < entries.Length; i++)
            {
                var e = entries[i];
                Span<byte> entry = table.AsSpan(i * 0x40, 0x40);
                Encoding.ASCII.GetBytes(e.Name).CopyTo(entry);
                entry[0x28] = (byte)(e.Name.Length | (e.Consecutive ? 0x40 : 0) | (e.Folder ? 0x80 : 0));
                entry[0x2F] = (byte)nextBlock;
                BinaryPrimitives.WriteUInt16BigEndian(entry.Slice(0x32), (ushort)e.Parent);
                if (e.Data == null) continue;
                BinaryPrimitives.WriteUInt32BigEndian(entry.Slice(0x34), (uint)e.Data.Length);
                for (int offset = 0; offset < e.Data.Length; offset += 0x1000, nextBlock++)
                {
                    fs.Position = blockArea + BackingBlock(nextBlock, copies) * 0x1000L;
                    fs.Write(e.Data, offset, Math.Min(0x1000, e.Data.Length - offset));
                }
            }
            fs.Position = blockArea + BackingBlock(0, copies) * 0x1000L;
            fs.Write(table);
        }
        return path;
    }

    private static long BackingBlock(int dataBlock, int copies)
    {
        long backing = 0;
        for (int b = 0; ; b++, backing++)
        {
            if (b % 0xAA == 0) backing += b == 0xAA ? 2 * copies : copies;
            if (b == dataBlock) return backing;
        }
    }
}
