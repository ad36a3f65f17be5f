/*
 * Runs two self-checks against a live CompanionWindow, and each check stops at the first mismatch
 * by throwing an exception, printing PASS lines only after a group of checks has held.
 * VerifyResizeKept sends move/size loop messages and hover ticks and reads the bounds file, so it
 * can tell a real edge drag from a click and from collapse/expand. VerifyMinimizeRestore stands a
 * hidden test form in for eCW and goes through ownership, origin answers, sign-in and sign-out,
 * foreground switches, minimizing and a destroyed window handle. Both checks share the companion's
 * visible and expanded state, so each one leaves it the way the next step expects.
 */
using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

/// <summary>
/// Windows Companion regression checks only.
/// </summary>
internal static class WindowSelfTest
{
    /// <summary>
    /// Win32 WM_ENTERSIZEMOVE and WM_EXITSIZEMOVE, sent directly so the companion sees a move/size
    /// loop begin and end without a real mouse drag.
    /// </summary>
    private const int EnterSizeMove = 0x0231;
    private const int ExitSizeMove = 0x0232;
    /// <summary>
    /// GW_OWNER index for GetWindow, used to read the companion's native owner.
    /// </summary>
    private const uint GwOwner = 4;

    /// <summary>
    /// SendMessage is synchronous, so the companion's handler has run before the checks that follow
    /// a send.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern IntPtr SendMessage(
        IntPtr window,
        int message,
        IntPtr wParam,
        IntPtr lParam);

    /// <summary>
    /// Goes through three cases in order: an empty enter/exit must write no bounds file, a drag
    /// that changes bounds must keep the window expanded and save exactly the new rectangle, and
    /// collapse/expand must save nothing.
    /// </summary>
    internal static void VerifyResizeKept(CompanionWindow companion)
    {
        bool wasExpanded = companion.IsExpanded;
        companion.SetExpanded(true);
        Rectangle original = companion.Bounds;
        string boundsFile = companion.BoundsFile;
        // The centre of the starting rectangle. The outside point lies 200 px right of the right
        // edge, so hover ticks there count as the pointer being away.
        Point inside = new Point(
            original.Left + original.Width / 2,
            original.Top + original.Height / 2);
        Point outside = new Point(
            original.Right + 200,
            original.Top + 50);
        try
        {
            // File.Delete throws when the folder is missing, so the folder is created first;
            // deleting the file gives each case a clean start.
            Directory.CreateDirectory(Path.GetDirectoryName(boundsFile)!);
            File.Delete(boundsFile);
            SendMessage(companion.Handle, EnterSizeMove,
                IntPtr.Zero, IntPtr.Zero);
            SendMessage(companion.Handle, ExitSizeMove,
                IntPtr.Zero, IntPtr.Zero);
            // A false flush counts as a failure, and a file that exists means a save happened.
            if (!companion.FlushBounds(TimeSpan.FromSeconds(10))
                || File.Exists(boundsFile))
            {
                throw new Exception(
                    "A click on an edge that changed nothing saved the Companion's size.");
            }
            // The second HoverTick argument rises 0, 400, 5000, 5400, 6500 across the calls; the
            // checks require no collapse while the drag is open or at 5400 after it ends, but a
            // collapse by 6500.
            companion.HoverTick(inside, 0);
            SendMessage(companion.Handle, EnterSizeMove,
                IntPtr.Zero, IntPtr.Zero);
            // Moves by (20, 10) and shrinks by 60×40, so the saved rectangle must differ from the
            // original.
            companion.Bounds = new Rectangle(
                original.X + 20,
                original.Y + 10,
                original.Width - 60,
                original.Height - 40);
            // Read back from Bounds so the comparison uses the rectangle the window actually took.
            Rectangle held = companion.Bounds;
            companion.HoverTick(outside, 400);
            companion.HoverTick(outside, 5000);
            if (!companion.IsExpanded)
            {
                throw new Exception("Companion collapsed while an edge was being dragged.");
            }
            SendMessage(companion.Handle, ExitSizeMove,
                IntPtr.Zero, IntPtr.Zero);
            // WindowPlacement.Read must return exactly the rectangle held during the drag.
            if (!companion.FlushBounds(TimeSpan.FromSeconds(10))
                || WindowPlacement.Read(boundsFile) != held)
            {
                throw new Exception("The size a drag set was not saved.");
            }
            companion.HoverTick(outside, 5400);
            if (!companion.IsExpanded)
            {
                throw new Exception("Companion collapsed as soon as the drag ended.");
            }
            companion.HoverTick(outside, 6500);
            if (companion.IsExpanded)
            {
                throw new Exception(
                    "Companion stopped collapsing after a drag ended outside it.");
            }
            // Deleted again so any write from the expand/collapse sequence shows up as an existing
            // file.
            File.Delete(boundsFile);
            companion.SetExpanded(true);
            companion.SetExpanded(false);
            companion.SetExpanded(true);
            if (!companion.FlushBounds(TimeSpan.FromSeconds(10))
                || File.Exists(boundsFile))
            {
                throw new Exception(
                    "Collapsing or expanding saved the Companion's size.");
            }
        }
        finally
        {
            // Expands before restoring bounds because original was recorded while expanded.
            // Cleanup errors are swallowed so they cannot hide the exception from the checks.
            companion.SetExpanded(true);
            companion.Bounds = original;
            companion.SetExpanded(wasExpanded);
            try { File.Delete(boundsFile); } catch { }
        }
        Console.WriteLine(
            "PASS: a drag on the Companion's edge keeps its size, a click does not, and the window does not collapse mid-drag.");
    }

    /// <summary>
    /// setForeground toggles whether eCW counts as the foreground application; the test form stands
    /// in for the eCW window throughout.
    /// </summary>
    internal static void VerifyMinimizeRestore(CompanionWindow companion, Action<bool> setForeground)
    {
        using var ecw = new TestEcwWindow();
        ecw.Show();
        companion.BindEcwWindow(ecw.Handle);
        // BindEcwWindow must make the eCW handle the companion's native owner.
        if (EcwWindowTracker.GetWindow(companion.Handle,
                GwOwner) != ecw.Handle)
        {
            throw new Exception("Companion is not owned by the eCW native window.");
        }
        Console.WriteLine(
            "PASS: Companion native ownership is attached to the eCW window.");

        // Signed out with the address still unconfirmed, the window must stay visible so Norlevia
        // sign-in can proceed.
        companion.SetSignedIn(false);
        companion.SyncEcwVisibility();
        if (!companion.Visible)
        {
            throw new Exception(
                "Companion hid before the Companion confirmed the eCW address.");
        }

        // Confirmed while signed out leaves only the floater: visible but collapsed.
        companion.ApplyEcwOrigin(EcwOriginAnswer.Confirmed);
        if (!companion.Visible || companion.IsExpanded)
        {
            throw new Exception(
                "Companion showed more than its floater without an eCW session after the eCW address was confirmed.");
        }

        // Collapses first, so the check sees RestartRequired expand the window and show its
        // instruction in the status row.
        companion.SetExpanded(false);
        companion.ApplyEcwOrigin(EcwOriginAnswer.RestartRequired);
        if (!companion.Visible || !companion.IsExpanded || !companion.StatusRow.Visible
            || !companion.StatusRow.Text.Contains("Close eCW and Norlevia, then open Norlevia again"))
        {
            throw new Exception(
                "Companion did not show the restart request.");
        }

        // StatusRow deconstructs into text, visibility, required height, width and font. The text
        // is measured word-wrapped at the same width and font, so a required height smaller than
        // that means the text would be clipped.
        companion.ApplyEcwOrigin(EcwOriginAnswer.RestartUnsaved);
        (string
            clipText,
            bool
            clipVisible,
            int clipRequiredHeight,
            int clipWidth,
            Font clipFont) =
            companion.StatusRow;
        int
            clipFullHeight = TextRenderer.MeasureText(clipText, clipFont,
            new Size(clipWidth, int.MaxValue), TextFormatFlags.WordBreak).Height;
        if (!clipVisible || !clipText.Contains("practice.json") ||
            clipRequiredHeight < clipFullHeight)
        {
            throw new Exception(
                "The unsaved-address instructions are missing or clipped.");
        }

        // A later Confirmed must clear the status text and collapse again.
        companion.ApplyEcwOrigin(EcwOriginAnswer.Confirmed);
        if (companion.IsExpanded || companion.StatusRow.Text.Length > 0)
        {
            throw new Exception(
                "A confirmed eCW address left the restart request up.");
        }

        Console.WriteLine(
            "PASS: Companion stays up for Norlevia sign-in until the eCW address is confirmed, asks for a restart in full when it changes, then follows eCW sign-in.");

        // Signs out twice so that a repeated sign-out still leaves only the floater.
        for (int signOut = 0; signOut < 2; signOut++)
        {
            companion.SetSignedIn(false);
            companion.SyncEcwVisibility();
            if (!companion.Visible || companion.IsExpanded)
            {
                throw new Exception(
                    "Companion showed more than its floater without an authenticated eCW session.");
            }
        }

        // While signed out, neither a floater click nor a second click may expand; both must raise
        // the signed-out notice.
        companion.OpenFromFloater();
        if (companion.IsExpanded || !companion.SignedOutNoticeShown)
        {
            throw new Exception(
                "The floater opened the Companion without an eCW session.");
        }

        companion.Surface();
        if (companion.IsExpanded || !companion.SignedOutNoticeShown)
        {
            throw new Exception(
                "A second click opened the Companion without an eCW session.");
        }

        // Losing the foreground hides the floater and drops the notice.
        setForeground(false);
        companion.SyncEcwVisibility();
        if (companion.Visible || companion.SignedOutNoticeShown)
        {
            throw new Exception("The floater or its notice stayed over another application.");
        }
        setForeground(true);
        companion.SyncEcwVisibility();
        companion.OpenFromFloater();
        companion.SetSignedIn(true);
        if (!companion.Visible || companion.SignedOutNoticeShown)
        {
            throw new Exception(
                "Companion did not appear, or the notice stayed up, after eCW sign-in.");
        }

        // Expanded before sign-out must collapse, then come back expanded on sign-in, so the
        // expanded choice outlives the sign-out.
        companion.SetExpanded(true);
        companion.SetSignedIn(false);
        if (companion.IsExpanded)
        {
            throw new Exception("An open Companion stayed open when eCW signed out.");
        }
        companion.SetSignedIn(true);
        if (!companion.IsExpanded)
        {
            throw new Exception("An open Companion did not come back open after eCW sign-in.");
        }

        // A Refused answer arriving while signed out must not expand, and the remembered expansion
        // still returns after Confirmed and a sign-in.
        companion.SetExpanded(true);
        companion.SetSignedIn(false);
        companion.ApplyEcwOrigin(EcwOriginAnswer.Refused);
        if (companion.IsExpanded)
        {
            throw new Exception("A revocation opened the Companion over a signed-out eCW.");
        }
        companion.ApplyEcwOrigin(EcwOriginAnswer.Confirmed);
        companion.SetSignedIn(true);
        if (!companion.IsExpanded)
        {
            throw new Exception(
                "An open Companion did not come back open after a revocation and a sign-in.");
        }

        companion.SetExpanded(false);
        // Surface reports whether it showed the window; over a signed-in eCW it must expand a
        // collapsed companion.
        if (!companion.Surface() || !companion.Visible || !companion.IsExpanded)
        {
            throw new Exception(
                "A second click did not open the Companion over a signed-in eCW.");
        }
        Console.WriteLine(
            "PASS: Companion is only its floater during failed/signed-out sessions, says why, and returns after sign-in; a second click brings it forward.");

        // For both states: the corner pixel (0, 0) must lie outside the region and the centre
        // inside it, then app switching and minimize/restore must leave Bounds unchanged.
        foreach (bool expanded in new[] { true, false })
        {
            companion.SetExpanded(expanded);
            if (companion.Region == null ||
                companion.Region.IsVisible(0, 0) ||
                !companion.Region.IsVisible(
                    companion.Width / 2,
                    companion.Height / 2))
            {
                throw new Exception(
                    "Collapsed and expanded windows must have rounded corners.");
            }
            Rectangle bounds = companion.Bounds;
            setForeground(false);
            companion.SyncEcwVisibility();
            if (companion.Visible)
            {
                throw new Exception("Companion stayed visible after switching to another application.");
            }
            setForeground(true);
            companion.SyncEcwVisibility();
            if (!companion.Visible || companion.Bounds != bounds)
            {
                throw new Exception(
                    "Companion did not return to its previous state when eCW became active.");
            }

            ecw.WindowState = FormWindowState.Minimized;
            companion.SyncEcwVisibility();
            if (companion.Visible)
            {
                throw new Exception(
                    "Companion remained visible while its eCW window was minimized.");
            }

            ecw.WindowState = FormWindowState.Normal;
            companion.SyncEcwVisibility();
            if (!companion.Visible || companion.Bounds != bounds)
            {
                throw new Exception(
                    "Companion did not restore its previous state and position.");
            }
        }

        // The handle is taken from a form disposed at the end of the using, so it names a
        // destroyed window; Surface must then return false.
        IntPtr staleEcw;
        using (var removed = new TestEcwWindow()) staleEcw = removed.Handle;
        companion.BindEcwWindow(staleEcw);
        if (companion.Surface()) throw new Exception("A second click counted as shown after eCW closed.");
        // TopMost must stay false; staying above eCW is checked above through native ownership
        // instead.
        if (companion.TopMost) throw new Exception("The Companion uses Form.TopMost.");
        // Binding IntPtr.Zero leaves no test window bound after the checks.
        companion.BindEcwWindow(IntPtr.Zero);
        Console.WriteLine(
            "PASS: expanded Companion and floater hide on app switching/minimize and return without changing bounds.");
    }

    private sealed class TestEcwWindow : Form
    {
        protected override bool ShowWithoutActivation => true;
        public TestEcwWindow()
        {
            Opacity = 0;
            ShowInTaskbar = false;
        }
    }
}
