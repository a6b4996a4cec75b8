/*
 * Encodes a list of equal-sized RGB frames as an animated GIF and leaves the output stream open.
 * Write checks the frames and calls BuildPalette once, so every frame shares one global 256-entry
 * table. For each frame it maps pixels to palette indices, using an exact color match first and
 * the 15-bit cell lookup table otherwise, and passes that index buffer to WriteLzw. BuildPalette
 * counts every pixel into a 32768-cell histogram and falls back to MedianCut when there are more
 * than 256 distinct colors. WriteLzw packs variable-width codes into length-prefixed sub-blocks of
 * at most 255 bytes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace RevitLandscapePlugin.Core.Animation
{
    /// <summary>
    /// Minimal GIF89a writer: a global 256-color table, one image descriptor
    /// per frame and LZW compressed pixel data.
    ///
    /// The palette comes from a median cut over a 5-bit-per-channel
    /// histogram when the frames hold more than 256 distinct colors.
    /// </summary>
    public static class GifEncoder
    {
        /// <summary>
        /// delaysCs gives each frame's delay in hundredths of a second, and loop adds the Netscape
        /// repeat extension; all frames must share one size.
        /// </summary>
        public static void Write(Stream output, IReadOnlyList<RgbImage> frames,
            IReadOnlyList<int> delaysCs, bool loop = true)
        {
            if (frames.Count == 0)
            {
                throw new ArgumentException("No frames.");
            }

            int width = frames[0].Width;
            int height = frames[0].Height;
            // Every frame is checked against the first one's size, because one index buffer and
            // one canvas size are used for all frames.
            if (frames.Any(f => f.Width != width || f.Height != height))
            {
                throw new ArgumentException("Every frame must have the same size.");
            }
            // Width and height are stored as unsigned 16-bit fields, so 65535 is the largest value
            // that survives the cast.
            if (width > 0xFFFF || height > 0xFFFF)
            {
                throw new ArgumentException("Frames are too large for GIF.");
            }

            var palette = BuildPalette(frames);
            var paletteColors = palette.Item1;
            var map5 = palette.Item2;
            // This maps a 24-bit RGB key back to its palette slot; when the palette holds the same
            // color twice, the lower index is kept.
            var exactIndex = new Dictionary<int, byte>();
            for (int i = 0; i < paletteColors.Count; i++)
            {
                int colorKey = (paletteColors[i].R << 16) | (paletteColors[i].G << 8) | paletteColors[i].B;
                if (!exactIndex.ContainsKey(colorKey))
                {
                    exactIndex[colorKey] = (byte)i;
                }
            }
            var writer = new BinaryWriter(output);

            writer.Write(System.Text.Encoding.ASCII.GetBytes("GIF89a"));
            writer.Write((ushort)width);
            writer.Write((ushort)height);
            writer.Write((byte)0xF7); // global color table, 8 bits, size 256
            writer.Write((byte)0);    // background color index
            writer.Write((byte)0);    // aspect ratio

            // The table always holds 256 entries to match the size declared in the packed byte;
            // slots past the palette's length are filled with black.
            for (int i = 0; i < 256; i++)
            {
                var color = i < paletteColors.Count ? paletteColors[i] : Rgb.Black;
                writer.Write(color.R);
                writer.Write(color.G);
                writer.Write(color.B);
            }

            if (loop)
            {
                // Netscape looping extension; 0 repeats forever.
                writer.Write(new byte[] { 0x21, 0xFF, 0x0B });
                writer.Write(System.Text.Encoding.ASCII.GetBytes("NETSCAPE2.0"));
                // This data sub-block has length 3 and holds id 1 followed by a little-endian
                // repeat count, then the zero terminator.
                writer.Write(new byte[] { 0x03, 0x01, 0x00, 0x00, 0x00 });
            }

            // Scratch buffer reused for every frame.
            var indices = new byte[width * height];
            for (int f = 0; f < frames.Count; f++)
            {
                byte[] pixels = frames[f].Pixels;
                // Pixels are read as consecutive R, G, B bytes, so pixel p starts at byte p*3.
                for (int p = 0; p < indices.Length; p++)
                {
                    // A pixel whose exact color is in the palette uses that entry; otherwise the
                    // lookup goes through its 15-bit cell. map5 has an entry for every cell any
                    // frame touched.
                    int pixelKey = (pixels[p * 3] << 16) | (pixels[p * 3 + 1] << 8) | pixels[p * 3 + 2];
                    byte index;
                    if (!exactIndex.TryGetValue(pixelKey, out index))
                    {
                        // For example, a pixel (200, 100, 8) missing from the palette falls into
                        // cell 25985 and takes map5's nearest entry for that cell.
                        index = map5[Key15(
                            pixels[p * 3], pixels[p * 3 + 1], pixels[p * 3 + 2])];
                    }
                    indices[p] = index;
                }

                // Frames past the end of the delay list, or every frame when delaysCs is null, get
                // 10 hundredths of a second.
                int delay = delaysCs != null && f < delaysCs.Count ? delaysCs[f] : 10;

                // This graphic control extension has 4 data bytes; packed byte 0x04 sets disposal
                // method 1, which leaves the frame in place, and sets no transparency flag.
                writer.Write(new byte[] { 0x21, 0xF9, 0x04, 0x04 });
                // The delay is clamped to 2..65535, so 0 or a negative value becomes 2 and 70000
                // becomes 65535.
                writer.Write((ushort)Math.Max(2, Math.Min(0xFFFF, delay)));
                // These are the transparent index, unused because its flag is clear, and the block
                // terminator.
                writer.Write(new byte[] { 0x00, 0x00 });
                // This image descriptor covers the whole canvas from the origin; packed byte 0
                // means no local color table and no interlacing.
                writer.Write((byte)0x2C);
                writer.Write((ushort)0);
                writer.Write((ushort)0);
                writer.Write((ushort)width);
                writer.Write((ushort)height);
                writer.Write((byte)0);
                // The minimum code size is 8 because indices span the full 0–255 range of the
                // global table.
                WriteLzw(writer, indices, 8);
            }

            // The trailer byte ends the GIF; the writer is flushed but not disposed, so the caller
            // keeps ownership of the stream.
            writer.Write((byte)0x3B);
            writer.Flush();
        }

        /// <summary>
        /// The top five bits of each channel are packed with red highest, e.g. (200, 100, 8) gives
        /// (25&lt;&lt;10)|(12&lt;&lt;5)|1 = 25985.
        /// </summary>
        private static int Key15(byte r, byte g, byte b)
        {
            return (r >> 3 << 10) | (g >> 3 << 5) | (b >> 3);
        }

        // ------------------------------------------------------------------
        // Palette
        // ------------------------------------------------------------------

        /// <summary>
        /// Builds at most 256 colors from the union of all frames. When the
        /// whole animation already fits in 256 colors that subset is used
        /// verbatim. Otherwise a median-cut over a 5-bit histogram is used.
        /// A lookup table maps every occupied 5-bit cell to its nearest
        /// palette entry.
        /// </summary>
        public static (List<Rgb>, byte[]) BuildPalette(IReadOnlyList<RgbImage> frames)
        {
            // exact counts occurrences of each 24-bit color, while histogram counts every pixel of
            // every frame per 15-bit cell.
            var exact = new Dictionary<int, long>();
            var histogram = new long[32768];

            bool tooMany = false;
            foreach (var frame in frames)
            {
                byte[] pixels = frame.Pixels;
                for (int p = 0; p < pixels.Length; p += 3)
                {
                    histogram[Key15(pixels[p], pixels[p + 1], pixels[p + 2])]++;
                    // Once the distinct-color limit is passed, exact counting stops but the
                    // histogram keeps counting, because MedianCut needs full cell populations.
                    if (tooMany)
                    {
                        continue;
                    }

                    int key = (pixels[p] << 16) | (pixels[p + 1] << 8) | pixels[p + 2];
                    long seen;
                    exact.TryGetValue(key, out seen);
                    exact[key] = seen + 1;
                    // The flag trips on the 257th distinct color.
                    if (exact.Count > 256)
                    {
                        tooMany = true;
                    }
                }
            }

            List<Rgb> colors;
            if (!tooMany)
            {
                // Each distinct color gets its own entry, most frequent first, so every pixel
                // later finds an exact match in exactIndex.
                colors = exact
                    .OrderByDescending(kv => kv.Value)
                    .Select(kv => new Rgb((byte)(kv.Key >> 16), (byte)(kv.Key >> 8), (byte)kv.Key))
                    .ToList();
            }
            else
            {
                colors = MedianCut(histogram, 256);
            }

            // Nearest palette entry for every occupied 5-bit cell; unoccupied
            // cells can never be looked up so they stay at 0.
            var map5 = new byte[32768];
            for (int key = 0; key < 32768; key++)
            {
                if (histogram[key] == 0)
                {
                    continue;
                }

                // Cell coordinates are scaled back to 0–255 with integer division, e.g. 25 * 255 /
                // 31 = 205.
                int r = ((key >> 10) & 31) * 255 / 31;
                int g = ((key >> 5) & 31) * 255 / 31;
                int b = (key & 31) * 255 / 31;

                int best = 0;
                int bestDist = int.MaxValue;
                for (int i = 0; i < colors.Count; i++)
                {
                    var c = colors[i];
                    // Palette colors are snapped to the same 5-bit grid before comparison, so
                    // distances are measured between cell centers; the strict comparison keeps the
                    // lowest index on ties.
                    int dist = Sq((c.R >> 3) * 255 / 31 - r)
                        + Sq((c.G >> 3) * 255 / 31 - g)
                        + Sq((c.B >> 3) * 255 / 31 - b);
                    if (dist < bestDist)
                    {
                        bestDist = dist;
                        best = i;
                    }
                }

                map5[key] = (byte)best;
            }

            return (colors, map5);
        }

        private static int Sq(int v)
        {
            return v * v;
        }

        /// <summary>
        /// This returns at most count colors, and fewer when there are fewer occupied cells than
        /// count.
        /// </summary>
        private static List<Rgb> MedianCut(long[] histogram, int count)
        {
            // Every occupied 5-bit cell starts in one box.
            var all = Enumerable.Range(0, 32768).Where(k => histogram[k] > 0).ToList();

            var boxes = new List<List<int>> { all };
            while (boxes.Count < count)
            {
                // Split the box whose widest channel range, weighted by the
                // logarithm of its population, is the largest.
                List<int> target = null;
                double best = -1;
                foreach (var box in boxes)
                {
                    if (box.Count < 2)
                    {
                        continue;
                    }
                    var range = Range(box);
                    // A box with at least two distinct cells has a spread of at least 1 and a
                    // positive log term, so any splittable box beats the initial -1; on ties the
                    // earliest box wins.
                    double weight = range.Item1 * Math.Log(1 + box.Sum(k => (double)histogram[k]));
                    if (weight > best)
                    {
                        best = weight;
                        target = box;
                    }
                }
                // The loop ends when every box holds a single cell, so 100 occupied cells yield
                // 100 colors.
                if (target == null)
                {
                    break;
                }

                var splitRange = Range(target);
                int channel = splitRange.Item2;
                // The box is sorted along its widest channel so that one cut separates low values
                // from high values.
                var ordered = target.OrderBy(k => Channel(k, channel)).ToList();
                long total = ordered.Sum(k => histogram[k]);
                long acc = 0;
                int splitIndex = 1;
                // The cut goes after the first cell where the running population reaches half the
                // total, and it stays within 1..Count-1 so both halves are non-empty. For
                // populations 1, 1, 10 the total is 12 and the running sum never reaches 6, so
                // splitIndex ends at 2 and the halves are [1,1] and [10].
                for (int i = 0; i < ordered.Count - 1; i++)
                {
                    acc += histogram[ordered[i]];
                    if (acc >= total / 2)
                    {
                        splitIndex = i + 1;
                        break;
                    }
                    splitIndex = i + 1;
                }

                // Both halves are appended at the end of the list and replace the split box.
                boxes.Remove(target);
                boxes.Add(ordered.Take(splitIndex).ToList());
                boxes.Add(ordered.Skip(splitIndex).ToList());
            }

            return boxes
                .Where(b => b.Count > 0)
                .Select(box =>
                {
                    // Weighted mean in 5-bit space, scaled back to 8 bits.
                    double r = 0;
                    double g = 0;
                    double b = 0;
                    double mass = 0;
                    foreach (var key in box)
                    {
                        long hits = histogram[key];
                        r += ((key >> 10) & 31) * hits;
                        g += ((key >> 5) & 31) * hits;
                        b += (key & 31) * hits;
                        mass += hits;
                    }
                    // As an example, a weighted mean red cell of 25 scales to about 205.6 and
                    // rounds to 206.
                    return new Rgb(
                        (byte)Math.Round(r / mass * 255 / 31),
                        (byte)Math.Round(g / mass * 255 / 31),
                        (byte)Math.Round(b / mass * 255 / 31));
                })
                .ToList();
        }

        /// <summary>
        /// Channel 0 is red, 1 is green, and any other value means blue.
        /// </summary>
        private static int Channel(int key, int channel)
        {
            switch (channel)
            {
                case 0: return (key >> 10) & 31;
                case 1: return (key >> 5) & 31;
                default: return key & 31;
            }
        }

        /// <summary>
        /// This returns the largest per-channel spread and its channel; the strict comparison
        /// favors red, then green, on ties.
        /// </summary>
        private static (int, int) Range(List<int> box)
        {
            int spread = -1;
            int axis = 0;
            for (int c = 0; c < 3; c++)
            {
                int min = 31;
                int max = 0;
                foreach (var key in box)
                {
                    int v = Channel(key, c);
                    if (v < min)
                    {
                        min = v;
                    }
                    if (v > max)
                    {
                        max = v;
                    }
                }
                if (max - min > spread)
                {
                    spread = max - min;
                    axis = c;
                }
            }
            return (spread, axis);
        }

        // ------------------------------------------------------------------
        // LZW
        // ------------------------------------------------------------------

        private static void WriteLzw(BinaryWriter writer, byte[] indices, int minCodeSize)
        {
            // The minimum code size byte comes before the data sub-blocks.
            writer.Write((byte)minCodeSize);

            // With a minimum size of 8, the clear code is 256, the end code is 257, and new string
            // codes start at 258.
            int clearCode = 1 << minCodeSize;
            int endCode = clearCode + 1;

            var block = new byte[255];
            int blockLength = 0;
            int bitBuffer = 0;
            int bitCount = 0;

            // Codes are appended LSB-first; whole bytes move into block, and a full block is
            // written at once with its 255 length prefix. Fewer than 8 bits remain between calls
            // and codes are at most 12 bits wide, so the int buffer stays under 20 bits.
            void Emit(int code, int size)
            {
                bitBuffer |= code << bitCount;
                bitCount += size;
                while (bitCount >= 8)
                {
                    block[blockLength++] = (byte)(bitBuffer & 0xFF);
                    bitBuffer >>= 8;
                    bitCount -= 8;
                    if (blockLength == 255)
                    {
                        writer.Write((byte)255);
                        writer.Write(block, 0, 255);
                        blockLength = 0;
                    }
                }
            }

            // Dictionary keyed by (prefix code, next index) packed into an int.
            var table = new Dictionary<int, int>(4096);

            // Codes start 9 bits wide, and a clear code is sent first so the decoder begins with a
            // fresh table.
            int codeSize = minCodeSize + 1;
            int nextCode = endCode + 1;
            Emit(clearCode, codeSize);

            // This needs at least one pixel; prefix holds the code of the longest string matched
            // so far.
            int prefix = indices[0];
            for (int i = 1; i < indices.Length; i++)
            {
                byte value = indices[i];
                // prefix is below 4096, so shifting it left 8 and adding the index byte gives a
                // unique key that fits in an int.
                int key = (prefix << 8) | value;

                int found;
                if (table.TryGetValue(key, out found))
                {
                    prefix = found;
                    continue;
                }

                // When there is no match, the code of the current string is output and the string
                // plus value becomes a new code, unless the table is full.
                Emit(prefix, codeSize);

                if (nextCode < 4096)
                {
                    table[key] = nextCode++;
                    // The width grows once nextCode passes the current power of two, e.g. after
                    // code 512 is assigned nextCode is 513 and 9 bits become 10; it is capped at
                    // 12.
                    if (nextCode > (1 << codeSize) && codeSize < 12)
                    {
                        codeSize++;
                    }
                }
                else
                {
                    // At 4096 codes no entry is added; a clear code is sent and the table and
                    // width reset, and value still starts the next string.
                    Emit(clearCode, codeSize);
                    table.Clear();
                    codeSize = minCodeSize + 1;
                    nextCode = endCode + 1;
                }

                prefix = value;
            }

            // The last pending string is written, and the end code can take one extra bit when
            // nextCode has reached the current power of two.
            Emit(prefix, codeSize);
            if (nextCode >= (1 << codeSize) && codeSize < 12)
            {
                codeSize++;
            }
            Emit(endCode, codeSize);

            // Leftover bits are zero-padded into a final byte, and the block is written if that
            // byte fills it.
            if (bitCount > 0)
            {
                block[blockLength++] = (byte)(bitBuffer & 0xFF);
                if (blockLength == 255)
                {
                    writer.Write((byte)255);
                    writer.Write(block, 0, 255);
                    blockLength = 0;
                }
            }
            if (blockLength > 0)
            {
                writer.Write((byte)blockLength);
                writer.Write(block, 0, blockLength);
            }
            // A zero-length sub-block ends the frame's image data.
            writer.Write((byte)0);
        }
    }
}
