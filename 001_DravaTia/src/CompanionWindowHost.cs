using System.Text.Json;

/// <summary>Dedicated STA thread that owns CompanionWindow for the launcher process.</summary>
internal sealed class CompanionWindowHost : IDisposable {
	private const string CouldNotOpen =
		"Norlevia could not open its window. Restart the computer, then open Norlevia again. If this keeps happening, ask IT to check Microsoft Edge WebView2.";
	private readonly Thread thread;
	/// <summary>
	/// Continuations run off the window thread, so awaiting callers never resume inside the UI
	/// thread's handler.
	/// </summary>
	private readonly TaskCompletionSource ready =
		new(TaskCreationOptions.RunContinuationsAsynchronously);
	private CompanionWindow? window;
	private int started;

	public Task Ready => ready.Task;

	public CompanionWindowHost(LauncherProfile profile,
		Func<JsonElement, CancellationToken, Task<JsonElement>> forward,
		Func<CancellationToken, Task<JsonElement>> recoverBridge,
		EcwOriginBinding practice,
		CancellationTokenSource cancellation,
		bool startExpanded = false,
		string? browserArguments = null,
		LauncherUpdate? update = null) {
		thread = new Thread(() => {
			try {
				window = new CompanionWindow(profile, forward, recoverBridge,
					practice, cancellation) {
					BrowserArguments = browserArguments,
					SelfUpdate = update
				};
				if (startExpanded) window.SetExpanded(true);
				window.Shown += async (_, _) => {
					try {
						await window.Initialize();
						ready.TrySetResult();
					} catch (Exception error) {
						ready.TrySetException(error);
						LauncherNotice.Show(CouldNotOpen);
						window.Close();
					}
				};
			System.Windows.Forms.Application.Run(window);
		} catch (Exception error) {
			ready.TrySetException(error);
				LauncherNotice.Show(CouldNotOpen);
			} finally {
				// Leaves Ready settled even if Run returns before Shown finishes; no effect once a
				// result or error is set.
				ready.TrySetCanceled();
				// The window thread's exit cancels the shared source; a caller may already have
				// disposed it.
				try { cancellation.Cancel(); }
				catch (ObjectDisposedException) { }
			}
		});
		thread.IsBackground = true;
		thread.Name = "Norlevia Companion";
		// Windows Forms and WebView2 need an STA thread, and this must be set before Start.
		thread.SetApartmentState(ApartmentState.STA);
	}

	public Task StartAsync() {
		// Only the first call starts the thread; later calls return the same Ready task.
		if (Interlocked.Exchange(ref started, 1) == 0) thread.Start();
		return Ready;
	}

	public void SetSignedIn(bool value) {
		// Reads the field once so the checks and the invoke use the same window.
		var shown = window;
		if (shown is not null && !shown.IsDisposed && shown.IsHandleCreated) {
			try { shown.BeginInvoke(() => shown.SetSignedIn(value)); }
			catch (InvalidOperationException) { }
		}
	}

	public void BindEcwWindow(IntPtr handle) {
		var shown = window;
		if (shown is not null && !shown.IsDisposed && shown.IsHandleCreated) {
			try { shown.BeginInvoke(() => shown.BindEcwWindow(handle)); }
			catch (InvalidOperationException) { }
		}
	}

	// Asks the existing window to come forward. `answered` runs when it does
	// (or when no window handle exists yet); `gone` reports that the window
	// had already closed by the time the request reached its thread.
	public void Surface(Action answered, Action gone) {
		var current = window;
		// A window already closed gets neither callback.
		if (current is not null && current.HasClosed) return;

		// INVARIANT: with no handle created, no close could have completed
		// either — a form's close finishes only at its last handle's
		// destruction — so `answered` is exact there. `gone` covers the race.
		if (current is null || !current.IsHandleCreated) { answered(); return; }
		try {
			current.BeginInvoke(() => {
				if (current.Surface()) answered(); else gone();
			});
		} catch (InvalidOperationException) { }
	}

	public void Dispose() {
		var shown = window;
		if (shown is not null && !shown.IsDisposed && shown.IsHandleCreated) {
			try { shown.BeginInvoke(() => shown.Close()); }
			catch (InvalidOperationException) { }
		}
		// No join when the thread never started or when Dispose runs on the window thread itself,
		// which would only wait out the timeout.
		if (started != 0 && !ReferenceEquals(Thread.CurrentThread, thread)) {
			// Bound the join so window cleanup cannot hang the caller.
			thread.Join(TimeSpan.FromSeconds(5));
		}
	}
}
