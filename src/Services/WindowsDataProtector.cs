/*
 * Wraps the Windows DPAPI calls CryptProtectData and CryptUnprotectData. The string helpers go
 * through UTF-8 and Base64 and use the fixed Entropy under current-user scope. The byte helpers
 * use no entropy and the local-machine flag. Both paths end in Protect or Unprotect, which copy
 * managed bytes into unmanaged blobs, call the API, copy the output back, and free every buffer in
 * finally blocks. Data must be unprotected through the path that protected it, because the two
 * paths use different entropy.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;

namespace JallaRen.Windows.Services;

internal static class WindowsDataProtector
{
    /// <summary>
    /// Unprotect must receive these exact bytes, so changing the string makes data protected
    /// earlier unreadable.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("JallaRen.Windows.LocalUser.v1");
    /// <summary>
    /// The DPAPI local-machine flag lets any account on this machine unprotect the data, rather
    /// than only the current user.
    /// </summary>
    private const int CryptProtectLocalMachine = 0x4;

    public static string ProtectToBase64(string plainText)
    {
        // A null input is treated as empty, so a round trip of null returns "" rather than null.
        var input = Encoding.UTF8.GetBytes(plainText ?? string.Empty);
        var protectedBytes = Protect(input);
        return Convert.ToBase64String(protectedBytes);
    }

    public static string UnprotectFromBase64(string protectedBase64)
    {
        // Invalid Base64 throws here, before any native call.
        var protectedBytes = Convert.FromBase64String(protectedBase64);
        var plainBytes = Unprotect(protectedBytes);
        return Encoding.UTF8.GetString(plainBytes);
    }

    /// <summary>
    /// Protects bytes using the local machine DPAPI scope.
    /// </summary>
    public static byte[] ProtectForLocalMachine(byte[] plainBytes, string description)
    {
        // The description is stored inside the protected blob. UnprotectForLocalMachine discards
        // it.
        return Protect(plainBytes, Array.Empty<byte>(), description, CryptProtectLocalMachine);
    }

    /// <summary>
    /// Unprotects bytes previously protected by ProtectForLocalMachine.
    /// </summary>
    public static byte[] UnprotectForLocalMachine(byte[] protectedBytes)
    {
        // Passes empty entropy, which CreateBlob turns into a null pointer, matching what
        // ProtectForLocalMachine supplied.
        return Unprotect(protectedBytes, Array.Empty<byte>());
    }

    private static byte[] Protect(byte[] plainBytes)
    {
        // Flags 0 selects current-user scope.
        return Protect(plainBytes, Entropy, "JallaRen protected data", 0);
    }

    private static byte[] Protect(byte[] plainBytes, byte[] entropy, string description, int flags)
    {
        var inBlob = CreateBlob(plainBytes);
        // DPAPI rejects a null data pointer even with zero length, so empty input gets a one-byte
        // buffer that cbData 0 leaves unread. FreeBlob releases it.
        if (inBlob.pbData == IntPtr.Zero) inBlob.pbData = Marshal.AllocHGlobal(1);
        var entropyBlob = CreateBlob(entropy);

        try
        {
            if (!CryptProtectData(
                    ref inBlob,
                    description,
                    ref entropyBlob,
                    IntPtr.Zero,
                    IntPtr.Zero,
                    flags,
                    out var outBlob))
            {
                // SetLastError on the import keeps the native error code readable here for the
                // exception.
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }

            try
            {
                return ReadBlob(outBlob);
            }
            finally
            {
                // The API allocates the output buffer, so it is released with LocalFree rather
                // than FreeHGlobal.
                if (outBlob.pbData != IntPtr.Zero)
                {
                    LocalFree(outBlob.pbData);
                }
            }
        }
        finally
        {
            // Frees the caller-allocated input (including the one-byte placeholder) and entropy
            // buffers on both success and failure.
            FreeBlob(inBlob);
            FreeBlob(entropyBlob);
        }
    }

    private static byte[] Unprotect(byte[] protectedBytes)
    {
        return Unprotect(protectedBytes, Entropy);
    }

    private static byte[] Unprotect(byte[] protectedBytes, byte[] entropy)
    {
        var inBlob = CreateBlob(protectedBytes);
        var entropyBlob = CreateBlob(entropy);

        try
        {
            if (!CryptUnprotectData(
                    ref inBlob,
                    out var descriptionPointer,
                    ref entropyBlob,
                    IntPtr.Zero,
                    IntPtr.Zero,
                    0,
                    out var outBlob))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }

            try
            {
                return ReadBlob(outBlob);
            }
            finally
            {
                if (outBlob.pbData != IntPtr.Zero)
                {
                    LocalFree(outBlob.pbData);
                }

                if (descriptionPointer != IntPtr.Zero)
                {
                    // The API also allocates the returned description string, so it needs the same
                    // LocalFree release.
                    LocalFree(descriptionPointer);
                }
            }
        }
        finally
        {
            FreeBlob(inBlob);
            FreeBlob(entropyBlob);
        }
    }

    private static DataBlob CreateBlob(byte[] bytes)
    {
        // Empty input becomes a null pointer with zero length, so nothing is allocated and
        // FreeBlob skips it. Empty entropy therefore means no entropy; Protect gives empty data a
        // buffer of its own.
        if (bytes.Length == 0)
        {
            return new DataBlob { cbData = 0, pbData = IntPtr.Zero };
        }

        // Freed only by FreeBlob in the callers' finally blocks, so every CreateBlob result must
        // reach one.
        var ptr = Marshal.AllocHGlobal(bytes.Length);
        Marshal.Copy(bytes, 0, ptr, bytes.Length);
        return new DataBlob { cbData = bytes.Length, pbData = ptr };
    }

    private static byte[] ReadBlob(DataBlob blob)
    {
        // Empty or null output yields an empty array rather than an error.
        if (blob.cbData <= 0 || blob.pbData == IntPtr.Zero)
        {
            return Array.Empty<byte>();
        }

        var bytes = new byte[blob.cbData];
        Marshal.Copy(blob.pbData, bytes, 0, blob.cbData);
        return bytes;
    }

    private static void FreeBlob(DataBlob blob)
    {
        if (blob.pbData != IntPtr.Zero)
        {
            Marshal.FreeHGlobal(blob.pbData);
        }
    }

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptProtectData(
        ref DataBlob pDataIn,
        string szDataDescr,
        ref DataBlob pOptionalEntropy,
        IntPtr pvReserved,
        IntPtr pPromptStruct,
        int dwFlags,
        out DataBlob pDataOut);

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptUnprotectData(
        ref DataBlob pDataIn,
        out IntPtr ppszDataDescr,
        ref DataBlob pOptionalEntropy,
        IntPtr pvReserved,
        IntPtr pPromptStruct,
        int dwFlags,
        out DataBlob pDataOut);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr LocalFree(IntPtr hMem);

    /// <summary>
    /// Mirrors DATA_BLOB: a 32-bit byte count followed by a pointer to the data.
    /// </summary>
    private struct DataBlob
    {
        public int cbData;
        public IntPtr pbData;
    }

}
