/*
 * Reads license text that may be wrapped with Windows DPAPI. Text carrying a fixed prefix is taken
 * as Base64 of a DPAPI blob and unprotected with a fixed extra entropy. Any other text passes
 * through unchanged, and ToStorage returns its input as given. Protect and Unprotect marshal
 * managed arrays into unmanaged DATA_BLOBs, call crypt32, copy the result back and release each
 * buffer in a finally block.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace PelraRel.Core.Licensing
{
    internal static class LicenseProtect
    {
        /// <summary>
        /// Only text starting with this exact prefix, compared ordinally, counts as protected.
        /// Everything after the prefix must be Base64.
        /// </summary>
        private const string Marker = "PELRAREL-DPAPI-1:";
        private const int CRYPTPROTECT_UI_FORBIDDEN = 0x1;

        /// <summary>
        /// The same entropy bytes must be used to protect and to unprotect; a blob made with other
        /// entropy fails to unprotect.
        /// </summary>
        private static readonly byte[] Entropy =
            Encoding.UTF8.GetBytes("PelraRel.License.v1");

        /// <summary>
        /// Mirrors the native blob layout: a byte count followed by a pointer, passed by ref to the
        /// crypt32 calls.
        /// </summary>
        private struct DATA_BLOB
        {
            public int cbData;
            public IntPtr pbData;
        }

        [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern bool CryptProtectData(ref DATA_BLOB pDataIn,
            string szDataDescr, ref DATA_BLOB pOptionalEntropy,
            IntPtr pvReserved, IntPtr pPromptStruct, int dwFlags,
            ref DATA_BLOB pDataOut);

        [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern bool CryptUnprotectData(ref DATA_BLOB pDataIn,
            StringBuilder ppszDataDescr, ref DATA_BLOB pOptionalEntropy,
            IntPtr pvReserved, IntPtr pPromptStruct, int dwFlags,
            ref DATA_BLOB pDataOut);

        [DllImport("kernel32.dll")]
        private static extern IntPtr LocalFree(IntPtr hMem);

        public static string ToStorage(string plainJson)
        {
            return plainJson;
        }

        public static string FromStorage(string stored)
        {
            // Null, empty and unprefixed text come back unchanged. For prefixed text, bad Base64,
            // a failed unprotect or any other exception yields null instead of throwing.
            if (string.IsNullOrEmpty(stored)) return stored;
            if (!stored.StartsWith(Marker, StringComparison.Ordinal)) return stored;
            try
            {
                var raw = Unprotect(Convert.FromBase64String(
                    stored.Substring(Marker.Length)));
                return raw == null ? null : Encoding.UTF8.GetString(raw);
            }
            catch
            {
                return null;
            }
        }

        private static byte[] Protect(byte[] data)
        {
            DATA_BLOB input = new DATA_BLOB(),
                      entropy = new DATA_BLOB(),
                      output = new DATA_BLOB();
            try
            {
                Fill(ref input, data);
                Fill(ref entropy, Entropy);
                // With UI_FORBIDDEN the call fails rather than prompting the user, and a failed
                // call returns null.
                if (!CryptProtectData(ref input, "PelraRel", ref entropy,
                    IntPtr.Zero, IntPtr.Zero, CRYPTPROTECT_UI_FORBIDDEN, ref output))
                    return null;
                // Read copies the output into a managed array before the finally block frees the
                // native buffer, so the returned array stays valid.
                return Read(output);
            }
            finally
            {
                // Input and entropy come from AllocHGlobal and are released with FreeHGlobal. The
                // output buffer is allocated by crypt32 and is released with LocalFree. A zero
                // pointer, left when Fill threw before allocating, is skipped.
                Free(ref input);
                Free(ref entropy);
                FreeLocal(ref output);
            }
        }

        private static byte[] Unprotect(byte[] data)
        {
            DATA_BLOB input = new DATA_BLOB(),
                      entropy = new DATA_BLOB(),
                      output = new DATA_BLOB();
            try
            {
                Fill(ref input, data);
                Fill(ref entropy, Entropy);
                if (!CryptUnprotectData(ref input, null, ref entropy,
                    IntPtr.Zero, IntPtr.Zero, CRYPTPROTECT_UI_FORBIDDEN, ref output))
                    return null;
                return Read(output);
            }
            finally
            {
                Free(ref input);
                Free(ref entropy);
                FreeLocal(ref output);
            }
        }

        /// <summary>
        /// Allocates exactly data.Length bytes and copies the array in; the buffer is owned by the
        /// caller until Free.
        /// </summary>
        private static void Fill(ref DATA_BLOB blob, byte[] data)
        {
            blob.cbData = data.Length;
            blob.pbData = Marshal.AllocHGlobal(data.Length);
            Marshal.Copy(data, 0, blob.pbData, data.Length);
        }

        private static byte[] Read(DATA_BLOB blob)
        {
            var bytes = new byte[blob.cbData];
            Marshal.Copy(blob.pbData, bytes, 0, blob.cbData);
            return bytes;
        }

        private static void Free(ref DATA_BLOB blob)
        {
            if (blob.pbData != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(blob.pbData);
                blob.pbData = IntPtr.Zero;
            }
        }

        private static void FreeLocal(ref DATA_BLOB blob)
        {
            if (blob.pbData != IntPtr.Zero)
            {
                LocalFree(blob.pbData);
                blob.pbData = IntPtr.Zero;
            }
        }
    }
}
