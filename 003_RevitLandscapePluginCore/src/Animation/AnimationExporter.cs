using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;

namespace RevitLandscapePlugin.Core.Animation
{
    /// <summary>
    /// Turns computed frames into the animation file of the job: each frame is composed into an
    /// image (a plan scene, a montage of panels, or a captured picture with the title over it),
    /// then the images are written as a GIF here, or as MP4 / WebP through FFmpeg.
    /// </summary>
    public static class AnimationExporter
    {
        public static AnimationResult Export(AnimationJob job, IReadOnlyList<AnimationFrame> frames, string path,
            IProgress<AnimationProgress> progress, CancellationToken cancel)
        {
            if (job == null) throw new ArgumentNullException(nameof(job));
            if (frames == null || frames.Count == 0) throw new ArgumentException("There are no frames to export.");
            var result = new AnimationResult { Path = path, Frames = frames.Count };
            int width = Math.Max(80, job.WidthPx);

            var images = new List<RgbImage>();
            for (int i = 0; i < frames.Count; i++)
            {
                cancel.ThrowIfCancellationRequested();
                images.Add(Compose(job, frames[i], width));
                progress?.Report(new AnimationProgress("Rendering", i + 1, frames.Count));
            }
            // Every frame of a file has one size: smaller ones are placed top-left on white.
            int w = images.Max(im => im.Width), h = images.Max(im => im.Height);
            w += w % 2;
            h += h % 2;
            for (int i = 0; i < images.Count; i++)
            {
                if (images[i].Width == w && images[i].Height == h) continue;
                var padded = new RgbImage(w, h, Rgb.White);
                padded.Blit(images[i], 0, 0);
                images[i] = padded;
            }
            result.Width = w;
            result.Height = h;

            // Each frame stays on screen for its own hold or one frame period; the last one also for
            // the job's extra hold.
            int fps = Math.Max(1, job.Fps);
            var seconds = frames.Select(f => f.HoldSeconds > 0 ? f.HoldSeconds : 1.0 / fps).ToList();
            seconds[seconds.Count - 1] += Math.Max(0, job.HoldLastSeconds);

            if (frames.Count > AnimationJob.WarnFrames)
                result.Warnings.Add(string.Format(CultureInfo.InvariantCulture,
                    "{0} frames (above {1}): a longer step gives a smaller file.", frames.Count, AnimationJob.WarnFrames));
            if (job.Format == AnimationFormat.Gif && w > AnimationJob.MaxGifWidth)
                result.Warnings.Add(string.Format(CultureInfo.InvariantCulture,
                    "A GIF {0} px wide is heavy to open; MP4 or a narrower width suits it better.", w));

            var clock = Stopwatch.StartNew();
            progress?.Report(new AnimationProgress("Encoding", 0, 1));
            var folder = Path.GetDirectoryName(Path.GetFullPath(path));
            if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
            if (job.Format == AnimationFormat.Gif)
            {
                // GIF delays are hundredths of a second; under 2 most viewers play too fast.
                var delays = seconds.Select(s => Math.Max(2, (int)Math.Round(s * 100))).ToList();
                using (var stream = File.Create(path))
                    GifEncoder.Write(stream, images, delays, job.Loop);
            }
            else
            {
                // FFmpeg runs at a fixed rate, so a hold becomes that many repeated frames.
                var slots = seconds.Select(s => Math.Max(1, (int)Math.Round(s * fps))).ToList();
                FfmpegEncoder.Encode(job.FfmpegPath, images, slots, fps, job.Format, job.Loop, path, cancel);
            }
            clock.Stop();
            progress?.Report(new AnimationProgress("Encoding", 1, 1));
            result.EncodeTime = clock.Elapsed;
            result.Bytes = File.Exists(path) ? new FileInfo(path).Length : 0;
            if (result.Bytes >= AnimationJob.WarnBytes)
                result.Warnings.Add(string.Format(CultureInfo.InvariantCulture,
                    "The file is {0:0} MB: fewer frames or a smaller width make it lighter.", result.Bytes / 1_048_576.0));
            return result;
        }

        /// <summary>One frame as an image at the job's width.</summary>
        public static RgbImage Compose(AnimationJob job, AnimationFrame frame, int width)
        {
            if (frame.Panels != null && frame.Panels.Count > 0)
                return PlanRenderer.RenderPanels(frame.Panels.Select(p => (p.Item1, p.Item2)).ToList(),
                    job.Title, frame.Stamp, width, job.ShowMark);
            if (frame.Scene != null)
                return PlanRenderer.Render(frame.Scene, job.Title, frame.Stamp, width, job.ShowMark);
            if (frame.Picture != null)
                return Titled(frame.Picture, job.Title, frame.Stamp, width, job.ShowMark);
            throw new ArgumentException("A frame has neither a scene nor a picture.");
        }

        /// <summary>
        /// A captured picture fitted to the width, with the title and stamp on a band over its top
        /// and the mark at its foot, as on the plan images.
        /// </summary>
        private static RgbImage Titled(RgbImage picture, string title, string stamp, int width, bool mark)
        {
            width += width % 2;
            int height = Math.Max(2, (int)Math.Round(picture.Height * (double)width / picture.Width));
            height += height % 2;
            var img = Resize(picture, width, height);
            // Text is laid out at the plan design width and scaled up like the plan images.
            int native = Math.Min(width, PlanRenderer.DesignWidth);
            img.Zoom = (double)width / native;
            var ink = new Rgb(32, 33, 36);
            img.FillRect(0, 0, native, 40, Rgb.White, 0.8);
            int stampW = BitmapFont.Measure(stamp, 3);
            img.Text(PlanRenderer.Fit(title, native - PlanRenderer.Margin * 2 - stampW - 20, 2), PlanRenderer.Margin, 12, ink, 2);
            if (!string.IsNullOrEmpty(stamp))
                img.Text(stamp, native - PlanRenderer.Margin - stampW, 8, ink, 3);
            if (mark)
            {
                const string Mark = "WelroVia - Garrafen Labs";
                int nativeH = (int)Math.Floor(height / img.Zoom);
                img.FillRect(native - PlanRenderer.Margin - BitmapFont.Measure(Mark, 2) - 6, nativeH - 26, native, nativeH, Rgb.White, 0.8);
                img.Text(Mark, native - PlanRenderer.Margin - BitmapFont.Measure(Mark, 2), nativeH - 20, new Rgb(95, 99, 104), 2);
            }
            img.Zoom = 1.0;
            return img;
        }

        /// <summary>Box-filtered resize: each output pixel averages the source pixels it covers.</summary>
        private static RgbImage Resize(RgbImage src, int width, int height)
        {
            if (src.Width == width && src.Height == height)
            {
                var copy = new RgbImage(width, height);
                Array.Copy(src.Pixels, copy.Pixels, copy.Pixels.Length);
                return copy;
            }
            var dst = new RgbImage(width, height);
            double sx = (double)src.Width / width, sy = (double)src.Height / height;
            for (int y = 0; y < height; y++)
            {
                int y0 = (int)Math.Floor(y * sy), y1 = Math.Max(y0 + 1, Math.Min(src.Height, (int)Math.Ceiling((y + 1) * sy)));
                for (int x = 0; x < width; x++)
                {
                    int x0 = (int)Math.Floor(x * sx), x1 = Math.Max(x0 + 1, Math.Min(src.Width, (int)Math.Ceiling((x + 1) * sx)));
                    int r = 0, g = 0, b = 0, n = 0;
                    for (int yy = y0; yy < y1; yy++)
                        for (int xx = x0; xx < x1; xx++)
                        {
                            int i = (yy * src.Width + xx) * 3;
                            r += src.Pixels[i]; g += src.Pixels[i + 1]; b += src.Pixels[i + 2]; n++;
                        }
                    int o = (y * width + x) * 3;
                    dst.Pixels[o] = (byte)(r / n);
                    dst.Pixels[o + 1] = (byte)(g / n);
                    dst.Pixels[o + 2] = (byte)(b / n);
                }
            }
            return dst;
        }
    }
}
