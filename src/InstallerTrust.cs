/*
 * Accepts a downloaded installer only when two checks pass: WinVerifyTrust reports success for its
 * signature, and the SHA-256 hash of its signing certificate equals that of the running
 * executable. Any failure throws IOException. The TrustFile is copied to unmanaged memory and
 * referenced from TrustData. In finally, a second call with StateAction changed follows the
 * verifying call, and then that memory is released.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace CalviRio;

/// <summary>验证下载的 MSI 既由 Windows 信任，也与当前运行的安装包有相同发布者证书。</summary>
internal static class InstallerTrust
{
    private static readonly Guid VerifyAuthenticode =
        new("00AAC56B-CD44-11D0-8CC2-00C04FC295EE");

    public static void Verify(string downloaded)
    {
        // The struct is copied to unmanaged memory because TrustData holds it only as a pointer.
        // Size carries its marshalled size.
        var file = new TrustFile { Size = (uint)Marshal.SizeOf<TrustFile>(), Path = downloaded };
        var filePointer = Marshal.AllocHGlobal(Marshal.SizeOf<TrustFile>());
        // fDeleteOld is false because the block was just allocated and holds no earlier structure.
        Marshal.StructureToPtr(file, filePointer, false);
        var data = new TrustData
        {
            Size = (uint)Marshal.SizeOf<TrustData>(),
            UIChoice = 2,                // WTD_UI_NONE
            RevocationChecks = 1,        // WTD_REVOKE_WHOLECHAIN
            UnionChoice = 1,             // WTD_CHOICE_FILE
            File = filePointer,
            StateAction = 1,             // WTD_STATEACTION_VERIFY
            ProviderFlags = 0x80,        // WTD_REVOCATION_CHECK_CHAIN_EXCLUDE_ROOT
        };
        try
        {
            var trusted = WinVerifyTrust(new IntPtr(-1), VerifyAuthenticode, ref data);
            // Any nonzero result rejects the file before the certificates are compared.
            if (trusted != 0) throw new IOException("安装包的 Windows 代码签名无法验证。");
            using var certificate = X509Certificate.CreateFromSignedFile(downloaded);
            using var running = X509Certificate.CreateFromSignedFile(Environment.ProcessPath!);
            // The certificate hashes are compared rather than the subject names, so a different
            // certificate with the same name is rejected.
            if (!CryptographicOperations.FixedTimeEquals(
                certificate.GetCertHash(HashAlgorithmName.SHA256),
                running.GetCertHash(HashAlgorithmName.SHA256)))
                throw new IOException("安装包的签名证书与已安装的 CalviRio 不匹配。");
        }
        finally
        {
            data.StateAction = 2;
            WinVerifyTrust(new IntPtr(-1), VerifyAuthenticode, ref data);
            // DestroyStructure frees the native copy of Path made by StructureToPtr before the
            // block itself is freed.
            Marshal.DestroyStructure<TrustFile>(filePointer);
            Marshal.FreeHGlobal(filePointer);
        }
    }

    [DllImport("wintrust.dll", ExactSpelling = true, EntryPoint = "WinVerifyTrust")]
    private static extern int WinVerifyTrust(
        IntPtr window, in Guid action, ref TrustData data);

    /// <summary>
    /// Fields must match the native layout in order. The IntPtr fields keep the struct size right
    /// in both 32-bit and 64-bit processes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct TrustData
    {
        public uint Size;
        public IntPtr PolicyCallbackData;
        public IntPtr SipClientData;
        public uint UIChoice;
        public uint RevocationChecks;
        public uint UnionChoice;
        public IntPtr File;
        public uint StateAction;
        public IntPtr StateData;
        public IntPtr URLReference;
        public uint ProviderFlags;
        public uint UIContext;
        public IntPtr SignatureSettings;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct TrustFile
    {
        public uint Size;
        [MarshalAs(UnmanagedType.LPWStr)] public string Path;
        public IntPtr File;
        public IntPtr Subject;
    }
}
