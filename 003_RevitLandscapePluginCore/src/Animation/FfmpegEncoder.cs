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
    /// Writes MP4 and WebP animations through the FFmpeg program the user names, or the one on the
    /// PATH. The frames are handed over as numbered PNG files at a fixed frame rate.
    /// </summary>
    public static class FfmpegEncoder
    {
        /// <summary>
        /// The FFmpeg executable to use: the named file, ffmpeg inside a named folder, or, when no
        /// path is given, the first ffmpeg on the PATH. Null when none is found.
        /// </summary>
        public static string Find(string path)
        {
            string exe = OperatingSystem.IsWindows() ? "ffmpeg.exe" : "ffmpeg";
            if (!string.IsNullOrWhiteSpace(path))
            {
                string p = path.Trim().Trim('"');
                if (File.Exists(p)) return Path.GetFullPath(p);
                if (Directory.Exists(p) && File.Exists(Path.Combine(p, exe))) return Path.GetFullPath(Path.Combine(p, exe));
                return null;
            }
            foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? string.Empty)
                         .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
            {
                try
                {
                    var candidate = Path.Combine(dir.Trim().Trim('"'), exe);
                    if (File.Exists(candidate)) return candidate;
                }
                catch (ArgumentException)
                {
                    // A PATH entry with characters a path cannot hold is skipped.
                }
            }
            return null;
        }

        /// <summary>
        /// Encodes the frames, each shown for its own number of frame slots at fps, into output.
        /// The format decides the container; MP4 uses FFmpeg's default video encoder for it in
        /// yuv420p, WebP an animated WebP that loops when asked to. Throws when FFmpeg is missing
        /// or fails, with the end of its error output.
        /// </summary>
        public static void Encode(string ffmpegPath, IReadOnlyList<RgbImage> frames, IReadOnlyList<int> slots,
            int fps, AnimationFormat format, bool loop, string output, CancellationToken cancel = default)
        {
            string ffmpeg = Find(ffmpegPath) ?? throw new InvalidOperationException(
                "FFmpeg was not found: install it, add it to the PATH or enter its path.");
            if (frames.Count == 0) throw new ArgumentException("No frames.");
            string dir = Path.Combine(Path.GetTempPath(), "welrovia-frames-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                int n = 0;
                for (int i = 0; i < frames.Count; i++)
                {
                    cancel.ThrowIfCancellationRequested();
                    int count = Math.Max(1, i < slots.Count ? slots[i] : 1);
                    string first = FrameFile(dir, n++);
                    PngWriter.Write(first, frames[i]);
                    // A held frame repeats as copies of the same file.
                    for (int k = 1; k < count; k++) File.Copy(first, FrameFile(dir, n++));
                }

                var args = new List<string>
                {
                    "-y", "-hide_banner", "-loglevel", "error",
                    "-framerate", Math.Max(1, fps).ToString(CultureInfo.InvariantCulture),
                    "-i", Path.Combine(dir, "frame_%06d.png"),
                };
                if (format == AnimationFormat.WebP)
                    args.AddRange(new[] { "-loop", loop ? "0" : "1", "-f", "webp" });
                else
                    args.AddRange(new[] { "-pix_fmt", "yuv420p", "-movflags", "+faststart", "-f", "mp4" });
                args.Add(output);
                Run(ffmpeg, args, cancel);
            }
            finally
            {
                try { Directory.Delete(dir, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
        }

        private static string FrameFile(string dir, int n) =>
            Path.Combine(dir, "frame_" + n.ToString("000000", CultureInfo.InvariantCulture) + ".png");

        private static void Run(string ffmpeg, IEnumerable<string> args, CancellationToken cancel)
        {
            var info = new ProcessStartInfo(ffmpeg)
            {
                UseShellExecute = false,
                RedirectStandardError = true,
                RedirectStandardOutput = true,
                CreateNoWindow = true,
            };
            foreach (var a in args) info.ArgumentList.Add(a);
            using (var process = Process.Start(info) ?? throw new InvalidOperationException("FFmpeg could not be started."))
            {
                var error = process.StandardError.ReadToEndAsync();
                var stdout = process.StandardOutput.ReadToEndAsync();
                while (!process.WaitForExit(200))
                {
                    if (!cancel.IsCancellationRequested) continue;
                    try { process.Kill(true); } catch (InvalidOperationException) { }
                    cancel.ThrowIfCancellationRequested();
                }
                process.WaitForExit();
                stdout.Wait();
                if (process.ExitCode != 0)
                {
                    var lines = error.Result.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
                    throw new InvalidOperationException("FFmpeg failed (exit code " + process.ExitCode + "): "
                        + string.Join(" ", lines.Skip(Math.Max(0, lines.Count - 3))));
                }
            }
        }
    }
}
