using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace JoyRideTurboBuilder
{
    // Unpacks an Xbox 360 STFS package (LIVE/PIRS/CON), read block by block from the file.
    public static class StfsPackage
    {
        private const int BlockSize = 0x1000;
        private const int EntrySize = 0x40;

        private sealed class Entry
        {
            public string Name;
            public bool IsFolder;
            public bool Consecutive;
            public int FirstBlock;
            public int Parent;
            public long Size;
        }

        /// <summary>
        /// Returns the number of files written. Folders are created but not counted.
        /// </summary>
        public static int ExtractAll(string packagePath, string outDir)
        {
            using (FileStream fs = File.OpenRead(packagePath))
            {
                // Data blocks start at headerSize rounded up to a BlockSize boundary, e.g. 0x971A
                // becomes 0xA000.
                uint headerSize = BinaryPrimitives.ReadUInt32BigEndian(ReadAt(fs, 0x340, 4));
                long blockArea = (headerSize + 0xFFFL) & ~0xFFFL;
                byte[] volume = ReadAt(fs, 0x37B, 6);
                // The low bit of volume[0] picks shift 0 or 1. BlockOffset scales each skipped
                // hash-table count by 1 << shift.
                int shift = (volume[0] & 1) == 1 ? 0 : 1;
                // Table block count (16-bit) and first block (24-bit) are little-endian, unlike
                // the big-endian header size.
                int tableBlocks = volume[1] | (volume[2] << 8);
                int tableFirst = volume[3] | (volume[4] << 8) | (volume[5] << 16);

                var entries = new List<Entry>();
                for (int t = 0; t < tableBlocks; t++)
                {
                    byte[] block = ReadAt(fs, BlockOffset(blockArea, tableFirst + t, shift), BlockSize);
                    for (int e = 0; e < BlockSize / EntrySize; e++)
                    {
                        int o = e * EntrySize;
                        int flags = block[o + 0x28];
                        // Empty slots (name length 0) stay as null so each list index equals the
                        // entry index that Parent refers to.
                        entries.Add((flags & 0x3F) == 0 ? null : new Entry
                        {
                            Name = Encoding.ASCII.GetString(block, o, flags & 0x3F),
                            IsFolder = (flags & 0x80) != 0,
                            Consecutive = (flags & 0x40) != 0,
                            FirstBlock = block[o + 0x2F] | (block[o + 0x30] << 8) | (block[o + 0x31] << 16),
                            Parent = BinaryPrimitives.ReadUInt16BigEndian(block.AsSpan(o + 0x32, 2)),
                            Size = BinaryPrimitives.ReadUInt32BigEndian(block.AsSpan(o + 0x34, 4))
                        });
                    }
                }

                int written = 0;
                foreach (Entry entry in entries)
                {
                    if (entry == null) continue;
                    string path = Path.Combine(outDir, RelativePath(entries, entry));
                    string inside = Path.GetRelativePath(outDir, path);
                    // Rejects entries whose combined path resolves outside outDir, such as a ".."
                    // name or a rooted one.
                    if (inside == ".." || inside.StartsWith(".." + Path.DirectorySeparatorChar) || Path.IsPathRooted(inside))
                    {
                        throw new InvalidDataException("STFS entry '" + entry.Name + "' points outside the output folder.");
                    }
                    if (entry.IsFolder)
                    {
                        Directory.CreateDirectory(path);
                        continue;
                    }
                    // Only contiguous block runs are read. Zero-size files pass this check and
                    // become empty files.
                    if (entry.Size > 0 && !entry.Consecutive)
                    {
                        throw new InvalidDataException("STFS file '" + entry.Name + "' has non-consecutive blocks, which this extractor cannot follow.");
                    }

                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    using (FileStream output = File.Create(path))
                    {
                        long remaining = entry.Size;
                        // Each block number still goes through BlockOffset so hash-table gaps are
                        // skipped. The last read is partial, e.g. size 0x1800 reads 0x1000 then
                        // 0x800.
                        for (int b = entry.FirstBlock; remaining > 0; b++)
                        {
                            int count = (int)Math.Min(BlockSize, remaining);
                            output.Write(ReadAt(fs, BlockOffset(blockArea, b, shift), count), 0, count);
                            remaining -= count;
                        }
                    }
                    written++;
                }
                return written;
            }
        }

        // Data block number to file offset, stepping over the hash tables stored among the data blocks.
        private static long BlockOffset(long blockArea, int block, int shift)
        {
            // Example with shift 0: block 0 gives backing 1, offset blockArea + 0x1000. Block 0xAA
            // gives backing 0xAD.
            long backing = block + (((long)(block + 0xAA) / 0xAA) << shift);
            if (block >= 0xAA) backing += ((long)(block + 0x70E4) / 0x70E4) << shift;
            if (block >= 0x70E4) backing += 1L << shift;
            return blockArea + backing * BlockSize;
        }

        private static string RelativePath(List<Entry> entries, Entry entry)
        {
            string path = entry.Name;
            var seen = new HashSet<int>();
            // The walk stops at 0xFFFF, an out-of-range index or an empty slot. seen throws on a
            // loop instead of spinning forever.
            for (int p = entry.Parent; p != 0xFFFF && p < entries.Count && entries[p] != null; p = entries[p].Parent)
            {
                if (!seen.Add(p))
                {
                    throw new InvalidDataException("STFS entry '" + entry.Name + "' has a parent folder chain that loops.");
                }
                path = Path.Combine(entries[p].Name, path);
            }
            return path;
        }

        private static byte[] ReadAt(Stream stream, long offset, int count)
        {
            var buffer = new byte[count];
            stream.Position = offset;
            // Throws EndOfStreamException if the file ends before count bytes.
            stream.ReadExactly(buffer, 0, count);
            return buffer;
        }
    }
}
