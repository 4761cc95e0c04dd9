/*
 * Encrypts and decrypts API key strings with the Windows data protection API, tied to the current
 * Windows account. Strings pass through UTF-8 and Base64, and ConvertBytes does the native round
 * trip in both directions.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;

namespace TranslatorTool;

/// <summary>Protects API keys with the current Windows account.</summary>
internal static class KeyProtection
{
    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptProtectData(ref Blob input, string description, nint entropy,
        nint reserved, nint prompt, int flags, out Blob output);

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptUnprotectData(ref Blob input, nint description, nint entropy,
        nint reserved, nint prompt, int flags, out Blob output);

    [DllImport("kernel32.dll")]
    private static extern nint LocalFree(nint memory);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct Blob
    {
        public int Length;
        public nint Data;
    }

    public static string Encrypt(string key)
    {
        // Empty input maps to an empty string without calling the native API, and Decrypt mirrors
        // this, so an unset key round-trips as empty.
        if (key.Length == 0) return "";
        var data = ConvertBytes(Encoding.UTF8.GetBytes(key), encrypt: true);
        return Convert.ToBase64String(data);
    }

    public static string Decrypt(string value)
    {
        if (value.Length == 0) return "";
        // The value must be Base64 produced by Encrypt, or FormatException is thrown. Data that
        // cannot be unprotected under the current account fails in ConvertBytes with
        // Win32Exception.
        return Encoding.UTF8.GetString(ConvertBytes(Convert.FromBase64String(value), encrypt: false));
    }

    private static byte[] ConvertBytes(byte[] bytes, bool encrypt)
    {
        // Input is copied into unmanaged memory for the native call and freed in finally with
        // FreeHGlobal. The output buffer is allocated by the API, so it is released with
        // LocalFree, and only when it was set.
        var input = new Blob { Length = bytes.Length, Data = Marshal.AllocHGlobal(bytes.Length) };
        Blob output = default;
        try
        {
            Marshal.Copy(bytes, 0, input.Data, bytes.Length);
            var ok = encrypt
                ? CryptProtectData(ref input, null, 0, 0, 0, 1, out output)
                : CryptUnprotectData(ref input, 0, 0, 0, 0, 1, out output);
            if (!ok) throw new Win32Exception(Marshal.GetLastWin32Error());
            var result = new byte[output.Length];
            Marshal.Copy(output.Data, result, 0, result.Length);
            return result;
        }
        finally
        {
            Marshal.FreeHGlobal(input.Data);
            if (output.Data != 0) LocalFree(output.Data);
        }
    }
}
