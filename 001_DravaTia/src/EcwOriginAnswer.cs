/// <summary>The outcome of <see cref="EcwOriginGuard.AskForResult"/>.</summary>
internal enum EcwOriginAnswer
{
    /// <summary>
    /// The address is not confirmed: no session, or the program in windows is not
    /// practice.eclinicalworks.com. Does not end an address already accepted for this
    /// sign-in.
    /// </summary>
    Refused,
    /// <summary>The address is the saved address and this sign-in may write to it.</summary>
    Confirmed,
    /// <summary>The stored address differs: either accepted for this sign-in and not yet in this process (a
    /// Surface-gated restart request), or changed under a live process (a refusal). Close
    /// the Companion and eCW and open Norlevia again.</summary>
    RestartRequired,
    /// <summary>The address is on screen but eCWorker could not save it: this process
    /// cannot act on it.</summary>
    RestartUnsaved,
    /// <summary>Another check had already begun on an earlier address.</summary>
    Stale,
}
