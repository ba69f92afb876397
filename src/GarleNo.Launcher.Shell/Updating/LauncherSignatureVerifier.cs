/*
 * Checks a downloaded launcher executable in two steps and throws InvalidDataException if either
 * fails: WinVerifyTrust must accept its Authenticode signature, then the signing certificate's
 * thumbprint must equal the pinned one. The trust call goes through P/Invoke with hand-laid
 * WINTRUST structures, and the file info is copied into unmanaged memory for the length of the
 * call.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace GarleNo.Launcher.Shell.Updating;

/// <summary>
/// Refuses an executable unless its Authenticode signature is valid and made with the publisher
/// certificate of the pinned thumbprint.
/// </summary>
internal static class LauncherSignatureVerifier
{
    public static void Verify(string path, string thumbprint)
    {
        // Off Windows the check cannot run, so the file is always refused; the thumbprint is
        // looked at only after the trust check passes.
        if (!OperatingSystem.IsWindows() || WinVerifyTrust(path) != 0)
            throw new InvalidDataException("The launcher update is not validly signed: " + Path.GetFileName(path));
#pragma warning disable SYSLIB0057 // The signer of a signed file has no replacement API.
        using var signer = new X509Certificate2(X509Certificate.CreateFromSignedFile(path));
#pragma warning restore SYSLIB0057
        // Spaces are stripped and case is ignored, so "AB 12 cd" matches a thumbprint of AB12CD.
        if (!string.Equals(signer.Thumbprint, thumbprint.Replace(" ", string.Empty), StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("The launcher update is signed by another publisher.");
    }

    /// <summary>Windows' own trust check of the file's signature; 0 when it is valid.</summary>
    private static int WinVerifyTrust(string path)
    {
        var file = new FileInfo { Size = Marshal.SizeOf<FileInfo>(), Path = path };
        var filePointer = Marshal.AllocHGlobal(file.Size);
        try
        {
            // WINTRUST_DATA refers to the file info by address, so the struct is copied into the
            // block first.
            Marshal.StructureToPtr(file, filePointer, false);
            // StateAction 0 keeps no verification state, so no second call is needed to release
            // it; fields left unset stay zero.
            var data = new TrustData
            {
                Size = Marshal.SizeOf<TrustData>(),
                UiChoice = 2,          // no UI
                RevocationChecks = 1,  // whole chain
                UnionChoice = 1,       // a file
                File = filePointer,
                StateAction = 0,
            };
            var action = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE"); // WINTRUST_ACTION_GENERIC_VERIFY_V2
            return WinVerifyTrust(IntPtr.Zero, ref action, ref data);
        }
        finally
        {
            Marshal.FreeHGlobal(filePointer);
        }
    }

    [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
    private static extern int WinVerifyTrust(IntPtr window, ref Guid action, ref TrustData data);

    /// <summary>
    /// Field order and types follow the Win32 structure, and the size set from Marshal.SizeOf tells
    /// Windows which layout it is given.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct FileInfo
    {
        public int Size;
        public string Path;
        public IntPtr Handle;
        public IntPtr KnownSubject;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct TrustData
    {
        public int Size;
        public IntPtr PolicyCallbackData;
        public IntPtr SipClientData;
        public int UiChoice;
        public int RevocationChecks;
        public int UnionChoice;
        public IntPtr File;
        public int StateAction;
        public IntPtr StateData;
        public IntPtr UrlReference;
        public int ProviderFlags;
        public int UiContext;
        public IntPtr SignatureSettings;
    }
}
