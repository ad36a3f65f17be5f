/// <summary>The outcome of <see cref="EcwOriginBinding.Accept"/>.</summary>
internal enum EcwOriginAnswer
{
    /// <summary>
    /// The address is not confirmed: it is not a bare https origin, or the eCW on screen cannot
    /// be this practice's. Does not end an address already accepted for this
    /// sign-in.
    /// </summary>
    Refused,
    /// <summary>The address is the saved address and this sign-in may write to it.</summary>
    Confirmed,
    /// <summary>The stored address differs from the one this process runs with: it is saved for
    /// this sign-in and takes effect after a restart. Close
    /// the Companion and eCW and open Norlevia again.</summary>
    RestartRequired,
    /// <summary>The address is on screen but practice.json could not be written: this process
    /// cannot act on it.</summary>
    RestartUnsaved,
    /// <summary>Asked for under an older ticket: a sign-in or sign-out came in between.</summary>
    Stale,
}
