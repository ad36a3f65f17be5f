/*
 * Asks Windows' WinVerifyTrust whether a file has a valid Authenticode signature and, if so,
 * whether the leaf signer has one fixed subject and one fixed EKU OID. Ask marshals the WINTRUST
 * structures into unmanaged memory and runs the verify action. It then reads the signer
 * certificate out of the provider state through VerifiedSigner, and always closes that state and
 * frees the memory. Judge first verifies with revocation checks and repeats without them only when
 * revocation status could not be determined. SelfTest confirms that an unsigned stub is rejected
 * and that a signed .NET host is trusted but not taken for the expected signer.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

internal static class ReleaseSignature
{
    // The signer's distinguished name, and the exact Extended Key Usage OID
    // its certificate must carry. The subject alone never suffices, hence the
    // EKU check below.
    internal const string Signer = "CN=Norlevia Inc., O=Norlevia Inc., L=Exampleville, S=Example State, C=US";
    internal const string KeyUsage = "1.3.6.1.4.1.311.97.822069760.826965772.906877540.174942851";

    /// <summary>
    /// These mirror wintrust.h values: no UI, whole-chain or no revocation checking, file choice,
    /// and the verify and close state actions.
    /// </summary>
    private const uint NoUi = 2u;
    private const uint WholeChain = 1u;
    private const uint NoRevocationCheck = 0u;
    private const uint ChoiceFile = 1u;
    private const uint StateVerify = 1u;
    private const uint StateClose = 2u;
    // Revocation is checked along the chain, except for the root.
    private const uint ExcludeRoot = 0x00000080u;

    /// <summary>
    /// These statuses mean revocation could not be checked, not that a certificate was revoked;
    /// only they make Judge retry.
    /// </summary>
    private static readonly int[] CouldNotTell =
    [
        unchecked((int)0x800B010E), // CERT_E_REVOCATION_FAILURE
        unchecked((int)0x80092012), // CRYPT_E_NO_REVOCATION_CHECK
        unchecked((int)0x80092013), // CRYPT_E_REVOCATION_OFFLINE
    ];
    /// <summary>
    /// WINTRUST_ACTION_GENERIC_VERIFY_V2, the standard Authenticode verification action.
    /// </summary>
    private static readonly Guid VerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
    private static readonly nint NoWindow = -1;

    /// <summary>What Windows reports for the file: the signer's subject, and
    /// whether the signing certificate's EKU list holds the release OID.</summary>
    internal readonly record struct Verdict(bool Trusted, string? Subject, bool HasKeyUsage)
    {
        /// <summary>
        /// All three must hold: a trusted file with another subject, or the right subject without
        /// the OID, fails.
        /// </summary>
        internal bool IsNorlevia => Trusted && HasKeyUsage && string.Equals(Subject, Signer, StringComparison.Ordinal);
    }

    // WINTRUST_FILE_INFO and WINTRUST_DATA (wintrust.h).
    [StructLayout(LayoutKind.Sequential)]
    private struct FileInfoData
    {
        public uint Size;
        public nint Path;
        public nint File;
        public nint KnownSubject;
    }

    /// <summary>
    /// Sequential layout passed by reference, so field order and widths must match the native
    /// struct; Size comes from Marshal.SizeOf.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct TrustData
    {
        public uint Size;
        public nint PolicyCallback;
        public nint SipClient;
        public uint UiChoice;
        public uint RevocationChecks;
        public uint UnionChoice;
        public nint File;
        public uint StateAction;
        public nint State;
        public nint UrlReference;
        public uint ProviderFlags;
        public uint UiContext;
        public nint SignatureSettings;
    }

    /// <summary>
    /// Returns 0 when the file verifies, otherwise a failure HRESULT such as those in CouldNotTell.
    /// </summary>
    [DllImport("wintrust.dll", ExactSpelling = true)]
    private static extern int WinVerifyTrust(nint window, [MarshalAs(UnmanagedType.LPStruct)] Guid action, ref TrustData data);

    [DllImport("wintrust.dll", ExactSpelling = true)]
    private static extern nint WTHelperProvDataFromStateData(nint state);

    [DllImport("wintrust.dll", ExactSpelling = true)]
    private static extern nint WTHelperGetProvSignerFromChain(nint provider, uint signer, [MarshalAs(UnmanagedType.Bool)] bool counterSigner, uint counterSignerIndex);

    [DllImport("wintrust.dll", ExactSpelling = true)]
    private static extern nint WTHelperGetProvCertFromChain(nint signer, uint certificate);

    private static (int Status, Verdict Verdict) Ask(string path, uint revocation, uint flags)
    {
        // The path and file-info block live in unmanaged memory because the native struct points
        // at them; finally frees both.
        nint p = Marshal.StringToHGlobalUni(path);
        nint f = Marshal.AllocHGlobal(Marshal.SizeOf<FileInfoData>());
        Marshal.StructureToPtr(new FileInfoData { Size = (uint)Marshal.SizeOf<FileInfoData>(), Path = p }, f, false);
        var d = new TrustData
        {
            Size = (uint)Marshal.SizeOf<TrustData>(),
            UiChoice = NoUi,
            RevocationChecks = revocation,
            UnionChoice = ChoiceFile,
            File = f,
            StateAction = StateVerify,
            ProviderFlags = flags,
        };
        try
        {
            // With StateVerify the call leaves provider state in d.State, which VerifiedSigner
            // reads and the close call releases.
            int status = WinVerifyTrust(NoWindow, VerifyV2, ref d);
            // Any nonzero status returns the default Verdict, whose Trusted is false.
            if (status != 0)
                return (status, default);
            using var signer = VerifiedSigner(d.State);
            // A missing signer also yields default. Otherwise every EKU extension's OIDs are
            // flattened and one must equal KeyUsage exactly.
            var verdict = signer is null ? default : new Verdict(true, signer.Subject,
                signer.Extensions.OfType<X509EnhancedKeyUsageExtension>()
                    .SelectMany(usage => usage.EnhancedKeyUsages.Cast<System.Security.Cryptography.Oid>())
                    .Any(usage => string.Equals(usage.Value, KeyUsage, StringComparison.Ordinal)));
            return (status, verdict);
        }
        finally
        {
            // Close runs even after a failed verify, releasing d.State; memory is freed only
            // afterwards because d still points to it.
            d.StateAction = StateClose;
            WinVerifyTrust(NoWindow, VerifyV2, ref d);
            Marshal.FreeHGlobal(f);
            Marshal.FreeHGlobal(p);
        }
    }

    // The leaf certificate of the verified signer, copied out of the provider
    // state before that state is closed.
    private static X509Certificate2? VerifiedSigner(nint state)
    {
        // A zero from any step short-circuits the later ones, so the method returns null instead
        // of dereferencing.
        nint provider = WTHelperProvDataFromStateData(state);
        nint signer = provider == nint.Zero ? nint.Zero : WTHelperGetProvSignerFromChain(provider, 0, false, 0);
        nint provCert = signer == nint.Zero ? nint.Zero : WTHelperGetProvCertFromChain(signer, 0);
        // The certificate pointer sits one pointer-size past the struct's leading size field,
        // padding included, on 32- and 64-bit alike.
        nint cert = provCert == nint.Zero ? nint.Zero : Marshal.ReadIntPtr(provCert, nint.Size);
        return cert == nint.Zero ? null : new X509Certificate2(cert);
    }

    internal static Verdict Judge(string path)
    {
        // The first pass checks revocation for every chain certificate except the root.
        var (status, verdict) = Ask(path, WholeChain, ExcludeRoot);
        if (!CouldNotTell.Contains(status))
            return verdict;
        // Example: an offline status such as 0x80092013 leads to a pass with revocation off, and
        // that verdict is returned; other failures keep the untrusted default.
        return Ask(path, NoRevocationCheck, 0).Verdict; // verify, ignoring revocation
    }

    internal static bool IsNorlevia(string path) => Judge(path) is { IsNorlevia: true };

    /// <summary>--self-test's signature half: Windows' own word on a file
    /// that plainly isn't signed, and on one that Microsoft signed.</summary>
    internal static void SelfTest()
    {
        // WinVerifyTrust exists only on Windows, so this half does nothing elsewhere.
        if (!OperatingSystem.IsWindows())
            return;

        // A unique name keeps parallel runs and leftovers from colliding.
        string file = Path.Combine(Path.GetTempPath(), "norlevia-signature-test-" + Guid.NewGuid().ToString("N") + ".exe");
        // Four bytes starting with MZ and carrying no signature must not come back Trusted.
        File.WriteAllBytes(file, [0x4D, 0x5A, 0, 0]); // an MZ stub, unsigned
        try
        {
            if (Judge(file) is { Trusted: true })
                throw new Exception("An unsigned file passed as Norlevia's.");
        }
        finally
        {
            File.Delete(file);
        }

        // The dotnet host under Program Files serves as a known-signed file; if it is absent, this
        // check is skipped.
        string dotnet = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "dotnet", "dotnet.exe");
        if (!File.Exists(dotnet))
            return;
        var verdict = Judge(dotnet);
        // It must be trusted, its subject must contain the vendor string checked here, and it must
        // still fail the stricter signer check.
        if (!verdict.Trusted || verdict.Subject?.Contains("Microsoft") != true || verdict.IsNorlevia)
            throw new Exception("Microsoft's signature was not read from Windows' own verdict, or passed as Norlevia's.");
    }
}
