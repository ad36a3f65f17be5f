using System.Drawing;
using System.Text.Json;

/// <summary>
/// Where the Companion window sits, and resizing it from an edge.
/// </summary>
/// <remarks>
/// The saved bounds travel between screens: restoring them or moving them to
/// another screen can leave them entirely off every screen, so saved bounds are
/// fitted to the screen that holds most of them.
/// </remarks>
internal static partial class WindowPlacement
{
    /// <summary>The smallest size a Companion window gets.</summary>
    internal static readonly Size Minimum = new(380, 300);

    /// <summary>The file holding the Companion window's last bounds.</summary>
    internal const string FileName = "window.json";

    /// <summary>How close to a corner a point counts, across and down.</summary>
    internal const int CornerReach = 24;

    /// <summary>
    /// The bounds a Companion window gets before it is ever resized: on the
    /// given screen area, up against its right edge, clear of its top.
    /// </summary>
    internal static Rectangle Default(Rectangle area)
    {
        // Wide where a screen allows, and never past the screen's own width: a
        // window wider than the area sticks out one side and never comes back.
        var width = Math.Min(Math.Max(Minimum.Width, Math.Min(880, area.Width - CornerReach)), area.Width);
        // Same rule as the width: 48 below the area's height where that still leaves the minimum,
        // and never taller than the area itself.
        var height = Math.Min(Math.Max(Minimum.Height, area.Height - 48), area.Height);

        // X backs off 12 from the right edge but never past the left edge. Y sits CornerReach
        // below the top unless that would push the bottom off the area. Example: a 1920×1040 area
        // gives (1028, 24, 880, 992).
        return new Rectangle(
            Math.Max(area.Left, area.Right - width - 12),
            Math.Max(area.Top, Math.Min(area.Top + CornerReach, area.Bottom - height)),
            width,
            height);
    }

    /// <summary>
    /// The saved bounds fitted onto the screen area that holds most of them, or
    /// null when no area large enough for a Companion window holds any of them.
    /// </summary>
    internal static Rectangle? Fit(Rectangle saved, IEnumerable<Rectangle> areas)
    {
        // Only an area that strictly beats the best overlap so far is taken. On a tie the earlier
        // area wins, and saved bounds touching no area leave this null.
        Rectangle? fits = null;
        var mostOverlap = 0L;
        foreach (var candidate in areas)
        {
            // An area smaller than the minimum window can never hold one, so it is passed over
            // even when it holds all of the saved bounds.
            if (candidate.Width < Minimum.Width || candidate.Height < Minimum.Height)
            {
                continue;
            }

            var overlap = Overlap(saved, candidate);
            if (overlap > mostOverlap)
            {
                (mostOverlap, fits) = (overlap, candidate);
            }
        }

        // Null here means no area big enough overlaps the saved bounds at all. The caller then has
        // to choose a default of its own.
        if (fits is not { } area)
        {
            return null;
        }

        // Kept at its own size where the area allows, and moved only as far as
        // it takes to be wholly on the area.
        var width = Math.Min(Math.Max(saved.Width, Minimum.Width), area.Width);
        // Because width and height never exceed the area, the clamp bounds below always satisfy
        // min ≤ max, so Math.Clamp cannot throw.
        var height = Math.Min(Math.Max(saved.Height, Minimum.Height), area.Height);
        return new Rectangle(
            Math.Clamp(saved.X, area.Left, area.Right - width),
            Math.Clamp(saved.Y, area.Top, area.Bottom - height),
            width,
            height);
    }

    /// <summary>
    /// Right and Bottom are worked out in long. For bounds such as X=100, Width=int.MaxValue, the
    /// int sum would overflow and the overlap would come out wrong.
    /// </summary>
    private static long Overlap(Rectangle saved, Rectangle area)
    {
        var width = Math.Min((long)saved.X + saved.Width, area.Right) - Math.Max(saved.X, area.Left);
        var height = Math.Min((long)saved.Y + saved.Height, area.Bottom) - Math.Max(saved.Y, area.Top);
        // Width times height of a wide saved rectangle can go past int, so the product is kept as
        // long.
        return width <= 0 || height <= 0 ? 0 : width * height;
    }

    /// <summary>
    /// Whether <paramref name="window"/> lies wholly on <paramref name="area"/>
    /// at no less than the minimum size.
    /// </summary>
    internal static bool Holds(Rectangle area, Rectangle window) =>
        area.Contains(window) && window.Width >= Minimum.Width && window.Height >= Minimum.Height;

    /// <summary>
    /// The window bounds in <paramref name="path"/>, or null when the file does
    /// not exist, is not parseable JSON, or holds bounds that could not be a
    /// window.
    /// </summary>
    internal static Rectangle? Read(string path)
    {
        // Every failure, from a missing file or folder to unreadable bytes or malformed JSON, is
        // treated the same as having no saved bounds.
        try
        {
            using var document = JsonDocument.Parse(File.ReadAllBytes(path));
            if (document.RootElement is not { ValueKind: JsonValueKind.Object } root)
            {
                return null;
            }

            // Zero or negative sizes are refused. X and Y may be negative, which is how a screen
            // left of or above the primary is reached.
            return Whole(root, "x") is { } x
                && Whole(root, "y") is { } y
                && Whole(root, "width") is { } width && width > 0
                && Whole(root, "height") is { } height && height > 0
                    ? new Rectangle(x, y, width, height)
                    : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Only a JSON number that fits an int counts. A quoted number, a fraction or an out-of-range
    /// value makes the whole file read as nothing.
    /// </summary>
    private static int? Whole(JsonElement root, string name) =>
        root.TryGetProperty(name, out var value)
        && value.ValueKind == JsonValueKind.Number
        && value.TryGetInt32(out var whole)
            ? whole
            : null;

    /// <summary>
    /// Replaces the window bounds in <paramref name="path"/> with
    /// <paramref name="bounds"/>, creating the folder where it is missing. Each
    /// write gets its own file beside the target and then takes the target's
    /// place, so a write that is cut off leaves the last complete file intact.
    /// </summary>
    internal static void Write(string path, Rectangle bounds)
    {
        // GetDirectoryName gives null only for a root path, and this file always sits inside a
        // folder.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);

        // The name is unique for each write, so two writes running at once never share a temporary
        // file. CreateNew then refuses any leftover file with that name.
        var next = $"{path}.{Guid.NewGuid():N}.tmp";
        try
        {
            using (var file = new FileStream(next, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                JsonSerializer.Serialize(file, new { x = bounds.X, y = bounds.Y, width = bounds.Width, height = bounds.Height });
                // The bytes are forced to disk before the rename. Otherwise the move could land
                // ahead of the data it points to.
                file.Flush(flushToDisk: true);
            }

            // Replacing the target through a rename means a reader sees either the old file or the
            // new one, never a half-written file.
            File.Move(next, path, overwrite: true);
        }
        finally
        {
            try
            {
                // The file is still here only when the move did not happen. After a successful
                // move, nothing is left at this name.
                if (File.Exists(next))
                {
                    File.Delete(next);
                }
            }
            catch
            {
                // Clean-up that failed leaves a file nothing reads; the write's
                // own outcome is what reports whether the save worked.
            }
        }
    }

    /// <summary>
    /// Serializes the Companion's window bounds into one file, off the thread
    /// that asked for the save.
    /// </summary>
    /// <remarks>
    /// Writing is disk I/O, so saves are queued here and run off the caller's
    /// thread; <see cref="Flush"/> waits for whatever is still pending, so a
    /// save is not lost to a quick close.
    /// </remarks>
    internal sealed class Writer(string path, Action<Exception> failed,
        Action<string, Rectangle>? write = null)
    {
        // `write` replaces the default disk write — a self-test's way to watch the
        // worker handle saves without touching a real profile's file.
        private Task last = Task.CompletedTask;

        /// <summary>
        /// Queues <paramref name="bounds"/> to be written. Queued saves are
        /// written one at a time, the last one asked for last — even one queued
        /// while another is still writing.
        /// </summary>
        internal Task Save(Rectangle bounds) => last = last.ContinueWith(
            _ =>
            {
                // Every exception goes to failed instead of out of the task. That keeps the chain
                // faulted-free, so later saves and Flush still run normally.
                try
                {
                    (write ?? WindowPlacement.Write)(path, bounds);
                }
                catch (Exception error)
                {
                    // This runs on a thread-pool thread, so the callback must not touch interface
                    // objects directly.
                    failed(error);
                }
            },
            CancellationToken.None,
            TaskContinuationOptions.None,
            TaskScheduler.Default);

        /// <summary>
        /// Waits up to <paramref name="timeout"/> for the queued saves, returning
        /// whether they all finished — so a close never waits on a disk stuck
        /// writing.
        /// </summary>
        internal bool Flush(TimeSpan timeout) => last.Wait(timeout);
    }

    /// <summary>Which edge or corner a point on the Companion's border resizes by.</summary>
    /// <returns>A window border code for a side or corner, or 0 for neither.</returns>
    internal static int ResizeHit(Point point, Size client, int edge)
    {
        // The four bands are checked separately, so a point inside both a side band and a top or
        // bottom band comes out as a corner.
        var left = point.X < edge;
        var right = point.X >= client.Width - edge;
        var top = point.Y < edge;
        var bottom = point.Y >= client.Height - edge;

        if (left || right)
        {
            // Once a point is on a side band, the corner zone along that side is CornerReach deep,
            // not just the thin edge band.
            top |= point.Y < CornerReach;
            bottom |= point.Y >= client.Height - CornerReach;
        }

        if (top || bottom)
        {
            // The same widening is applied across the top and bottom, so every corner grip reaches
            // CornerReach along both edges it touches.
            left |= point.X < CornerReach;
            right |= point.X >= client.Width - CornerReach;
        }

        // Corners are listed before sides, because a corner point also matches the side patterns
        // below it.
        return (top, bottom, left, right) switch
        {
            (true, _, true, _) => 13,    // HTTOPLEFT
            (true, _, _, true) => 14,    // HTTOPRIGHT
            (_, true, true, _) => 16,    // HTBOTTOMLEFT
            (_, true, _, true) => 17,    // HTBOTTOMRIGHT
            (true, _, _, _) => 12,       // HTTOP
            (_, true, _, _) => 15,       // HTBOTTOM
            (_, _, true, _) => 10,       // HTLEFT
            (_, _, _, true) => 11,       // HTRIGHT
            _ => 0,                      // not a border
        };
    }
}
