using System.Diagnostics;
using System.Drawing;

internal static partial class WindowPlacement
{
    /// <summary>
    /// The Companion window's sizing and placement rules, against bounds that
    /// should change only if the rules do.
    /// </summary>
    /// <remarks>
    /// The input is what the rules are asked about: saved bounds across every
    /// kind of screen layout, every way they can come off the screens, and every
    /// kind of damaged saved file — plus every place a border can be grabbed.
    /// </remarks>
    internal static void SelfTest()
    {
        // This is a 1080p screen with a 40-pixel taskbar taken off its height.
        var hd = new Rectangle(0, 0, 1920, 1040);

        // The default placement: up against the area's right edge and clear of
        // its top, at a fixed size where the area allows, and wholly on the area
        // where it does not.
        foreach (var (screen, want) in new (Rectangle Area, Rectangle Window)[]
        {
            (hd, new Rectangle(1028, CornerReach, 880, 992)),
            (new Rectangle(0, 0, 800, 560), new Rectangle(12, CornerReach, 776, 512)),
            (new Rectangle(0, 40, 1920, 1000), new Rectangle(1028, 64, 880, 952)),
            (new Rectangle(1920, 0, 1280, 320), new Rectangle(2308, 20, 880, 300)),
            (new Rectangle(0, 0, 390, 600), new Rectangle(0, CornerReach, 380, 552)),
            (new Rectangle(0, 0, 300, 1040), new Rectangle(0, CornerReach, 300, 992)),
            (new Rectangle(0, 0, 800, 280), new Rectangle(12, 0, 776, 280)),
        })
        {
            // These are exact expected bounds, so any change to the 880, 48, 12 or CornerReach
            // numbers shows up here.
            if (Default(screen) != want)
            {
                throw new Exception($"The default Companion bounds on {screen} changed.");
            }

            // The window must always stay on the area. It only has to reach the minimum size when
            // the area itself is that big.
            if (!screen.Contains(Default(screen))
                || (screen.Width >= Minimum.Width && screen.Height >= Minimum.Height
                    && !Holds(screen, Default(screen))))
            {
                throw new Exception($"The default Companion bounds leave {screen}.");
            }
        }

        // Saved bounds go to the screen holding most of them, keep their own
        // size where it fits, and are moved only as far as it takes to be wholly
        // on that screen.
        var second = new Rectangle(1920, 0, 2560, 1400);
        // In the fifth case, 120×800 of the saved bounds lie on the left screen and 780×800 on the
        // second. The window therefore moves right onto the second screen.
        foreach (var (saved, onto, want) in new (Rectangle Saved, Rectangle[] Areas, Rectangle? Fits)[]
        {
            (new Rectangle(900, 40, 600, 900), [hd, second], new Rectangle(900, 40, 600, 900)),
            (new Rectangle(3000, 100, 1200, 1200), [hd, second], new Rectangle(3000, 100, 1200, 1200)),
            (new Rectangle(3000, 100, 1200, 1200), [hd], null),
            (new Rectangle(1700, -50, 600, 900), [hd], new Rectangle(1320, 0, 600, 900)),
            (new Rectangle(1800, 100, 900, 800), [hd, second], new Rectangle(1920, 100, 900, 800)),
            (new Rectangle(0, 0, 2560, 1400), [hd], hd),
            (new Rectangle(100, 100, 50, 50), [hd], new Rectangle(100, 100, Minimum.Width, Minimum.Height)),
            // A screen too small for a Companion window never takes one, and a
            // window wider than its screen keeps the screen's own width.
            (new Rectangle(2000, 0, 700, 600), [hd, new Rectangle(1920, 0, 800, 280)], null),
            (new Rectangle(1800, 0, 700, 600), [hd, new Rectangle(1920, 0, 800, 280)],
             new Rectangle(1220, 0, 700, 600)),
            (new Rectangle(100, 100, int.MaxValue, 500), [hd], new Rectangle(0, 100, 1920, 500)),
        })
        {
            // A null result passes only when null was expected. A null from Fit is never compared
            // against a wanted rectangle.
            if (Fit(saved, onto) is not { } onScreen)
            {
                if (want.HasValue)
                {
                    throw new Exception($"Saved Companion bounds {saved} were not fitted to the screens.");
                }

                continue;
            }

            if (onScreen != want)
            {
                throw new Exception($"Saved Companion bounds {saved} were not fitted to the screens.");
            }
        }

        // Whatever the saved bounds, a fitted window lies wholly on one screen
        // and at no less than the minimum size.
        var sizes = new[] { int.MinValue, -5000, -1, 0, 1, 500, 1919, 1920, 3000, int.MaxValue };
        // The extents include 1 and int.MaxValue, to exercise the minimum size and the long
        // arithmetic in Overlap.
        var extents = new[] { 1, 299, 300, 1000, 5000, int.MaxValue };
        // The third layout puts one screen at negative coordinates and adds one screen below the
        // minimum size.
        foreach (var onto in new Rectangle[][] { [hd], [hd, second], [new Rectangle(-1280, -200, 1280, 1024), hd, new Rectangle(1920, 0, 800, 280)] })
        {
            foreach (var x in sizes)
            {
                foreach (var y in sizes)
                {
                    foreach (var width in extents)
                    {
                        foreach (var height in extents)
                        {
                            // Null is an allowed result here. This loop checks only that every
                            // non-null fit lands wholly on some area.
                            if (Fit(new Rectangle(x, y, width, height), onto) is not { } fitted)
                            {
                                continue;
                            }

                            if (!onto.Any(area => Holds(area, fitted)))
                            {
                                throw new Exception($"Saved Companion bounds {new Rectangle(x, y, width, height)} were fitted off-screen.");
                            }
                        }
                    }
                }
            }
        }

        // One bounds file, replaced whole with nothing left beside it; a missing
        // or damaged file reads as nothing. Saves go through a queue, oldest
        // first, and the last one wins.
        var directory = Path.Combine(Path.GetTempPath(), $"norlevia-launcher-window-test-{Guid.NewGuid():N}");
        try
        {
            var path = Path.Combine(directory, "profile", FileName);
            // The file and its folder do not exist yet. Reading has to give null, not throw.
            if (Read(path) is not null)
            {
                throw new Exception("Missing Companion bounds were read.");
            }

            // The first write makes the profile folder. The second has to replace that file.
            Write(path, new Rectangle(1, 2, 3, 4));
            Write(path, new Rectangle(12, 34, 640, 900));
            // Only one file may remain, which shows no temporary file was left beside the target.
            if (Read(path) != new Rectangle(12, 34, 640, 900)
                || Directory.GetFiles(Path.GetDirectoryName(path)!).Length != 1)
            {
                throw new Exception("The Companion bounds were not replaced whole.");
            }

            // A screen to the left of the primary puts the window at a negative
            // X, and that has to be kept, not clamped away.
            Write(path, new Rectangle(-1200, -40, 640, 900));
            if (Read(path) != new Rectangle(-1200, -40, 640, 900))
            {
                throw new Exception("Companion bounds left of or above the primary screen were not kept.");
            }

            foreach (var damaged in new[] { "not json", "[]",
                """{"x":1,"y":2,"width":3}""",
                """{"x":1,"y":2,"width":0,"height":4}""",
                """{"x":1,"y":2,"width":3,"height":-4}""",
                """{"x":1.5,"y":2,"width":3,"height":4}""",
                """{"x":"1","y":2,"width":3,"height":4}""",
                """{"x":1,"y":2,"width":3,"height":99999999999}""" })
            {
                // Each damaged text overwrites the real file, so Read sees that text alone.
                File.WriteAllText(path, damaged);
                if (Read(path) is not null)
                {
                    throw new Exception("Bad Companion bounds were trusted.");
                }
            }

            // Every save lands, one at a time and in order. The first write
            // deliberately takes longer than the rest, so a queue that handed
            // saves to overlapping tasks — or ran them out of order — would have
            // a later save finish first and be left saved.
            var failures = new List<Exception>();
            var order = new List<int>();
            // Running counts the writes in progress at once. Anything above 1 shows two saves
            // overlapped.
            var running = 0;
            var ordered = new Writer(path, failures.Add,
                (_, bounds) =>
                {
                    // Failures is a plain list, so a second writer adding to it at the same moment
                    // would itself be a fault. Under the serial queue, only one writer ever runs.
                    if (Interlocked.Increment(ref running) != 1)
                    {
                        failures.Add(new Exception("Two writes at once."));
                    }

                    if (bounds.X == 1)
                    {
                        Thread.Sleep(200);
                    }

                    lock (order)
                    {
                        order.Add(bounds.X);
                    }

                    Interlocked.Decrement(ref running);
                });
            // All five saves are queued in a burst from this one thread, so order depends entirely
            // on the chain inside Writer.
            if (!Task.WaitAll([.. Enumerable.Range(1, 5)
                .Select(i => ordered.Save(new Rectangle(i, i, 400, 300)))], TimeSpan.FromSeconds(30))
                || failures.Count != 0
                || !order.SequenceEqual([1, 2, 3, 4, 5]))
            {
                throw new Exception("Companion bounds were not written one at a time, in order.");
            }

            // A save runs off the thread that asked for it.
            var asked = Environment.CurrentManagedThreadId;
            // Zero means the callback never ran, because managed thread ids are never 0.
            var writtenOn = 0;
            var off = new Writer(path, failures.Add, (_, _) => writtenOn = Environment.CurrentManagedThreadId);
            if (!off.Save(new Rectangle(1, 1, 400, 300)).Wait(TimeSpan.FromSeconds(30))
                || writtenOn == 0 || writtenOn == asked)
            {
                throw new Exception("Companion bounds were written on the thread that saved them.");
            }

            // A flush waits for what is still pending, and gives up after its
            // timeout without dropping the save.
            var slept = new List<int>();
            var flushing = new Writer(path, failures.Add, (_, bounds) =>
            {
                Thread.Sleep(bounds.X);
                lock (slept)
                {
                    slept.Add(bounds.X);
                }
            });
            // The save sleeps 300 ms, so the flush has to actually wait before Count reaches 1.
            flushing.Save(new Rectangle(300, 1, 400, 300));
            if (!flushing.Flush(TimeSpan.FromSeconds(30)) || slept.Count != 1)
            {
                throw new Exception("Closing did not wait for a pending Companion bounds save.");
            }

            flushing.Save(new Rectangle(1500, 1, 400, 300));
            var quickClose = Stopwatch.StartNew();
            // A 1500 ms save cannot finish inside a 50 ms flush. The flush must return false
            // quickly, with 500 ms of slack for a slow machine.
            if (flushing.Flush(TimeSpan.FromMilliseconds(50)) || quickClose.ElapsedMilliseconds > 500
                || slept.Count != 1)
            {
                throw new Exception("Closing waited past its timeout for a Companion bounds save.");
            }

            // Still queued, and written once the flush is waited on again.
            if (!flushing.Flush(TimeSpan.FromSeconds(30))
                || !slept.SequenceEqual([300, 1500]))
            {
                throw new Exception("A Companion bounds save that outlived a flush's timeout was dropped.");
            }

            // This uses the real disk write, so the last save of the 40 must be the one left in
            // the file.
            var writer = new Writer(path, failures.Add);
            if (!Task.WaitAll([.. Enumerable.Range(1, 40)
                .Select(i => writer.Save(new Rectangle(i, i, 400 + i, 300 + i)))], TimeSpan.FromSeconds(30))
                || failures.Count != 0 || Read(path) != new Rectangle(40, 40, 440, 340))
            {
                throw new Exception("The last Companion bounds saved were not the ones kept.");
            }

            // A folder that cannot be made reports the failure instead of
            // throwing it at the caller.
            var blockedPath = Path.Combine(path, "under-a-file", FileName);
            // Path here is an existing file, so CreateDirectory under it fails. That failure must
            // reach the callback as exactly one failure.
            var blocked = new Writer(blockedPath, failures.Add);
            if (!blocked.Save(new Rectangle(1, 2, 400, 300)).Wait(TimeSpan.FromSeconds(30))
                || failures.Count != 1)
            {
                throw new Exception("A Companion bounds write failure was not reported.");
            }
        }
        finally
        {
            try
            {
                // The test folder is removed even when a check above has thrown.
                Directory.Delete(directory, recursive: true);
            }
            catch
            {
                // Best-effort clean-up.
            }
        }

        // The edges and corners, and only the edges and corners.
        var client = new Size(800, 600);
        // The client area is 800×600 with a 5-pixel edge. The CornerReach values and 575 or 775
        // sit exactly on the corner boundaries, where a point turns back into a plain side.
        foreach (var (x, y, hit) in new (int X, int Y, int Hit)[]
        {
            (2, 300, 10), (797, 300, 11), (400, 2, 12), (400, 597, 15),
            (400, 300, 0), (10, 10, 0),
            (2, 2, 13), (797, 2, 14), (2, 597, 16), (797, 597, 17),
            (4, 20, 13), (20, 2, 13), (797, 20, 14), (780, 2, 14),
            (2, 580, 16), (20, 597, 16), (797, 580, 17), (780, 597, 17),
            (2, 23, 13), (23, 2, 13), (2, 576, 16), (776, 597, 17),
            (2, CornerReach, 10), (CornerReach, 2, 12), (2, 575, 10), (775, 597, 15),
        })
        {
            if (ResizeHit(new Point(x, y), client, 5) != hit)
            {
                throw new Exception($"The Companion edge at ({x}, {y}) does not resize as {hit}.");
            }
        }
    }
}
