/*
 * Writes an RGB image as a PNG stream: the signature, an IHDR chunk, a single IDAT chunk and an
 * empty IEND chunk. The IDAT payload is a zlib stream made by hand. It has a two-byte header, raw
 * DeflateStream output and an Adler-32 trailer computed over the same uncompressed rows. Pixels
 * are read as tightly packed rows of Width*3 bytes. Every chunk goes through Chunk, which adds the
 * length and a CRC-32 from a table built once.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;
namespace RevitLandscapePlugin.Core.Animation
{
    /// <summary>Encodes an RGB image as PNG using the BCL only (8-bit channels, no filtering).</summary>
    public static class PngWriter
    {
        /// <summary>
        /// Built at type initialisation; each entry is the CRC-32 remainder for one byte value.
        /// </summary>
        private static readonly uint[] CrcTable = BuildCrc();

        public static void Write(string path, RgbImage image)
        {
            // The file stream is disposed even if encoding throws.
            using (var stream = File.Create(path))
                Write(stream, image);
        }

        public static void Write(Stream output, RgbImage image)
        {
            // The fixed PNG signature must come before any chunk.
            output.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, 0, 8);

            var header = new byte[13];
            BigEndian(header, 0, (uint)image.Width);
            BigEndian(header, 4, (uint)image.Height);
            header[8] = 8;       // bit depth
            header[9] = 2;       // truecolour
            Chunk(output, "IHDR", header);

            using (var compressed = new MemoryStream())
            {
                // zlib header then raw deflate
                compressed.WriteByte(0x78);
                compressed.WriteByte(0x9C);
                // Adler-32 starts with sums 1 and 0, as zlib requires.
                uint adler = 1, s2 = 0;
                // leaveOpen keeps the MemoryStream usable, and disposing the deflater flushes its
                // last block before the trailer is appended.
                using (var deflate = new DeflateStream(compressed, CompressionLevel.Optimal, true))
                {
                    // per row: filter byte (0) + RGB
                    int rowBytes = image.Width * 3;
                    var row = new byte[rowBytes + 1];
                    for (int y = 0; y < image.Height; y++)
                    {
                        row[0] = 0;
                        // For width 4, rowBytes is 12 and the row buffer is 13. Pixels must hold
                        // at least Height*rowBytes bytes.
                        Array.Copy(image.Pixels, y * rowBytes, row, 1, rowBytes);
                        deflate.Write(row, 0, row.Length);
                        foreach (byte b in row)
                        {
                            // Reducing modulo 65521 after every byte keeps both sums within 32
                            // bits.
                            adler = (adler + b) % 65521;
                            s2 = (s2 + adler) % 65521;
                        }
                    }
                }
                var trailer = new byte[4];
                // s2 goes in the high 16 bits and adler in the low 16 bits, big-endian.
                BigEndian(trailer, 0, (s2 << 16) | adler);
                compressed.Write(trailer, 0, 4);
                Chunk(output, "IDAT", compressed.ToArray());
            }

            Chunk(output, "IEND", new byte[0]);
        }

        private static void Chunk(Stream output, string type, byte[] data)
        {
            var length = new byte[4];
            BigEndian(length, 0, (uint)data.Length);
            output.Write(length, 0, 4);
            var typeBytes = Encoding.ASCII.GetBytes(type);
            output.Write(typeBytes, 0, 4);
            output.Write(data, 0, data.Length);
            // The CRC covers the type bytes and the data, never the length field, and is inverted
            // at the end.
            uint crc = 0xFFFFFFFFu;
            foreach (byte b in typeBytes) crc = CrcTable[(crc ^ b) & 0xFF] ^ (crc >> 8);
            foreach (byte b in data) crc = CrcTable[(crc ^ b) & 0xFF] ^ (crc >> 8);
            var trailer = new byte[4];
            BigEndian(trailer, 0, crc ^ 0xFFFFFFFFu);
            output.Write(trailer, 0, 4);
        }

        private static void BigEndian(byte[] buffer, int offset, uint value)
        {
            buffer[offset] = (byte)(value >> 24);
            buffer[offset + 1] = (byte)(value >> 16);
            buffer[offset + 2] = (byte)(value >> 8);
            buffer[offset + 3] = (byte)value;
        }

        private static uint[] BuildCrc()
        {
            var table = new uint[256];
            for (uint n = 0; n < 256; n++)
            {
                uint c = n;
                for (int k = 0; k < 8; k++)
                    c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                table[n] = c;
            }
            return table;
        }
    }
}
