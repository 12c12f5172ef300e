/*
 * The constructor opens the stream before verifying, so the write lock is already held when the
 * check runs, and the result is fixed in SignedByTrustedPublisher for the object's lifetime.
 * Verify marshals a file-info block into unmanaged memory, points the trust data at it and counts
 * only a zero return from WinVerifyTrust as success. The block is destroyed and freed in every
 * case, and Dispose releases the lock.
 */
using System.Runtime.InteropServices;

namespace DORVIDEX.Maui.Updates;

/// <summary>
/// Holds a downloaded setup open against writes while Windows checks its Authenticode signature,
/// so the file that was checked is the file that runs. Elsewhere nothing counts as signed.
/// </summary>
internal sealed class PeMeasurement : IDisposable
{
    private readonly FileStream file;

    public PeMeasurement(string path)
    {
        // FileShare.Read lets others read but makes opening the file for writing fail while this
        // stream lives; a missing file throws here.
        file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        SignedByTrustedPublisher = OperatingSystem.IsWindows() && Verify(path);
    }

    public bool SignedByTrustedPublisher { get; }

    public void Dispose() => file.Dispose();

    private static bool Verify(string path)
    {
        // Both native structs start with their own marshalled size, which WinVerifyTrust uses to
        // read them; a zero Handle makes it open the file by Path.
        var info = new FileInfo { Size = Marshal.SizeOf<FileInfo>(), Path = path };
        var pointer = Marshal.AllocHGlobal(info.Size);
        try
        {
            Marshal.StructureToPtr(info, pointer, false);
            // No UI, whole-chain revocation, one file (WTD_UI_NONE, WTD_REVOKE_WHOLECHAIN, WTD_CHOICE_FILE).
            var data = new TrustData { Size = Marshal.SizeOf<TrustData>(), UiChoice = 2, RevocationChecks = 1, UnionChoice = 1, File = pointer };
            var action = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE"); // WINTRUST_ACTION_GENERIC_VERIFY_V2
            // Any non-zero result counts as not signed.
            return WinVerifyTrust(IntPtr.Zero, ref action, ref data) == 0;
        }
        finally
        {
            // DestroyStructure frees the unmanaged copy of Path made by StructureToPtr before the
            // block itself is freed.
            Marshal.DestroyStructure<FileInfo>(pointer);
            Marshal.FreeHGlobal(pointer);
        }
    }

    /// <summary>
    /// Field order and the Unicode charset follow the native struct, so strings are marshalled as
    /// UTF-16 pointers.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct FileInfo { public int Size; public string Path; public IntPtr Handle; public IntPtr KnownSubject; }

    /// <summary>
    /// Field order must match the native trust-data layout, since the native side reads it by
    /// offset.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct TrustData
    {
        public int Size; public IntPtr PolicyCallbackData; public IntPtr SipClientData; public int UiChoice; public int RevocationChecks;
        public int UnionChoice; public IntPtr File; public int StateAction; public IntPtr StateData; public string? UrlReference;
        public int ProviderFlags; public int UiContext; public IntPtr SignatureSettings;
    }

    [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
    private static extern int WinVerifyTrust(IntPtr window, ref Guid action, ref TrustData data);
}
