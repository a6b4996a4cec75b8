/*
 * Runs the animation pipeline from end to end. AnimationService.Prepare turns a request into
 * rendered frames, and AnimationExporter.Export encodes them to a file. ReadGif then walks the GIF
 * bytes block by block to check the signature, screen size, image count, frame delays and looping
 * extension. Other tests check that missing data stops Prepare or Export early, that a site with
 * no plants still yields shadow points, and that GifEncoder keeps nearly identical colors apart.
 * Each test builds a Sample only for its effect on the shared scene, and the Scene collection
 * keeps these tests from running alongside others that use it.
 */
using RevitLandscapePlugin.Core.Animation;
using RevitLandscapePlugin.Services;

namespace WelroVia.Tests;

/// <summary>J30: the animation export window prepares its frames through AnimationService and
/// encodes them with AnimationExporter (GIF needs no FFmpeg).</summary>
[Collection("Scene")]
public class AnimationTests
{
    [Fact]
    public void Growth_animation_is_written_as_a_looping_gif_with_one_image_per_year_step()
    {
        var s = new Sample();
        var request = new AnimationRequest
        {
            Kind = AnimationKind.Growth, YearFrom = 0, YearTo = 4, YearStep = 2,
            Job = new AnimationJob { Format = AnimationFormat.Gif, WidthPx = 320, Fps = 4, Loop = true, HoldLastSeconds = 1 },
        };
        // Prepare hands back a function, and calling it at once returns the rendered frames
        // directly.
        var frames = AnimationService.Prepare(request)(null, CancellationToken.None);
        var path = Path.Combine(s.Folder, "growth.gif");
        var result = AnimationExporter.Export(request.Job, frames, path, null, CancellationToken.None);

        // Years 0 to 4 in steps of 2 give three stamps, and the job's title, never set here, comes
        // back filled in for the growth kind.
        Assert.Equal(new[] { "Year 0", "Year 2", "Year 4" }, frames.Select(f => f.Stamp));
        Assert.Equal("Growth over the years", request.Job.Title);
        var gif = File.ReadAllBytes(path);
        Assert.Equal("GIF89a", System.Text.Encoding.ASCII.GetString(gif, 0, 6));
        // In the GIF header, the logical screen width and height follow the six-byte signature as
        // 16-bit values.
        Assert.Equal(result.Width, BitConverter.ToUInt16(gif, 6));
        Assert.Equal(result.Height, BitConverter.ToUInt16(gif, 8));
        Assert.Equal(320, result.Width);
        var (delays, images, loops) = ReadGif(gif);
        Assert.True(loops);
        Assert.Equal(3, images);
        // 4 frames a second is 25 hundredths; the growth's last frame holds 1.5 s, plus the job's extra second.
        Assert.Equal(new[] { 25, 25, 250 }, delays);
        Assert.Equal(gif.Length, result.Bytes);
    }

    [Fact]
    public void Animations_without_their_data_stop_before_any_frame()
    {
        // The Sample is built only for its effect on the shared scene, which has no wind climate
        // at this point.
        new Sample();
        var wind = Assert.Throws<InvalidOperationException>(() => AnimationService.Prepare(new AnimationRequest { Kind = AnimationKind.WindRiskAges }));
        Assert.StartsWith("No wind climate yet", wind.Message);
        // Neither olive nor apple carries wind-pollination data in the shipped library.
        var pollen = Assert.Throws<InvalidOperationException>(() => AnimationService.Prepare(new AnimationRequest { Kind = AnimationKind.Pollination }));
        Assert.StartsWith("No wind-pollinated receiving tree", pollen.Message);
        // An empty frame list is refused with ArgumentException.
        Assert.Throws<ArgumentException>(() => AnimationExporter.Export(new AnimationJob(), new List<AnimationFrame>(),
            Path.Combine(Path.GetTempPath(), "none.gif"), null, CancellationToken.None));
    }

    [Fact]
    public void Shadow_animation_of_a_site_with_no_plants_yet_has_an_empty_input()
    {
        // The callback clears the sample project's plants, yet the input still carries its
        // analysis points.
        new Sample(p => p.Plants.Clear());
        var input = ShadowAnalysisService.BuildAnimationInput(0, 30);
        Assert.Empty(input.Plants);
        Assert.NotEmpty(input.Points);
    }

    [Fact]
    public void Gif_of_few_colors_keeps_grays_one_level_apart_distinct()
    {
        // Two pixels of the first color, one of the second: indices 0, 0, 1 whatever the colors.
        byte[] Gif(Rgb a, Rgb b)
        {
            var image = new RgbImage(3, 1, a);
            image.Set(2, 0, b);
            using var stream = new MemoryStream();
            GifEncoder.Write(stream, new[] { image }, new[] { 10 }, loop: false);
            // Skipping 13 bytes of signature and screen descriptor plus a 768-byte global color
            // table of 256 entries leaves only the frame blocks, so the comparison sees the index
            // stream and not the palette.
            return stream.ToArray()[(13 + 768)..];
        }
        // If grays 100 and 101 shared one palette entry, their indices would read 0, 0, 0 and
        // differ from the black and white case.
        Assert.Equal(Gif(new Rgb(0, 0, 0), new Rgb(255, 255, 255)), Gif(new Rgb(100, 100, 100), new Rgb(101, 101, 101)));
    }

    /// <summary>Walks the GIF blocks: the delay of each graphic control, the image count, the loop extension.</summary>
    private static (List<int> Delays, int Images, bool Loops) ReadGif(byte[] b)
    {
        var delays = new List<int>();
        // Parsing starts at byte 13, right after the signature and logical screen descriptor.
        int images = 0, i = 13;
        bool loops = false;
        // Byte 10 is the packed screen field: bit 0x80 flags a global color table of 3 × 2^(n+1)
        // bytes, where n is its low three bits, so n = 7 gives 768.
        if ((b[10] & 0x80) != 0) i += 3 << ((b[10] & 7) + 1);
        // 0x3B is the GIF trailer that ends the stream.
        while (b[i] != 0x3B)
        {
            if (b[i] == 0x21)
            {
                // In a graphic control extension, the delay in hundredths of a second sits after
                // the label, block size and packed byte.
                if (b[i + 1] == 0xF9) delays.Add(BitConverter.ToUInt16(b, i + 4));
                // This is an application extension whose eleven-byte identifier marks the looping
                // block.
                if (b[i + 1] == 0xFF && System.Text.Encoding.ASCII.GetString(b, i + 3, 11) == "NETSCAPE2.0") loops = true;
                // Steps past the introducer and label so that the sub-block loop below starts on
                // the block size byte.
                i += 2;
            }
            else
            {
                images++;
                // Otherwise the block is an image descriptor: ten bytes, then a local color table
                // if byte 9 flags one, then the one-byte LZW minimum code size before the data.
                i += 10 + ((b[i + 9] & 0x80) != 0 ? 3 << ((b[i + 9] & 7) + 1) : 0) + 1;
            }
            while (b[i] != 0) i += b[i] + 1;
            i++;
        }
        return (delays, images, loops);
    }
}
