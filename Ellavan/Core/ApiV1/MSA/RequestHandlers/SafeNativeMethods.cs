/*
 * Holds the CryptoAPI and crypt32 imports that acquire a provider context silently, set its
 * key-exchange PIN and attach the provider handle to a certificate context. Execute turns each
 * failed call into a Win32Exception. Each enum carries only the flag or id these calls need.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;

namespace Ellavan.Core.ApiV1.MSA.RequestHandlers
{
    /// <summary>
    /// The CryptoAPI calls that hand the smart card's PIN to its CSP, so that signing does not prompt.
    /// </summary>
    internal static class SafeNativeMethods
    {
        [Flags]
        public enum CryptContextFlags : uint
        {
            Silent = 0x40
        }

        public enum CryptParameter : uint
        {
            KeyExchangePin = 32
        }

        public enum CertificateProperty : uint
        {
            CryptoProviderHandle = 1
        }

        /// <summary>
        /// Fills hProv with the provider handle; with Silent, the call fails rather than showing
        /// any UI.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool CryptAcquireContext(ref IntPtr hProv, string pszContainer, string pszProvider, int dwProvType, CryptContextFlags dwFlags);

        /// <summary>
        /// The byte array is passed as it is, so the caller decides its encoding and terminator.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool CryptSetProvParam(IntPtr hProv, CryptParameter dwParam, byte[] pbData, uint dwFlags);

        /// <summary>
        /// With CryptoProviderHandle, pvData is the handle from CryptAcquireContext, so the
        /// certificate's key is used through that provider.
        /// </summary>
        [DllImport("crypt32.dll", SetLastError = true)]
        public static extern bool CertSetCertificateContextProperty(IntPtr pCertContext, CertificateProperty dwPropId, uint dwFlags, IntPtr pvData);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern int FormatMessage(uint dwFlags, IntPtr lpSource, int dwMessageId, int dwLanguageId, StringBuilder lpBuffer, int nSize, IntPtr arguments);

        /// <summary>
        /// Runs the call; when it fails, throws its Win32 error with the system's text for it.
        /// </summary>
        public static void Execute(Func<bool> call)
        {
            if (call())
            {
                return;
            }

            // Read before FormatMessage runs, so nothing overwrites it. The code only means
            // something when call is one of the imports above that set SetLastError.
            var error = Marshal.GetLastWin32Error();
            var text = new StringBuilder(512);
            // Takes the system's text for the code and leaves any inserts such as %1 unexpanded,
            // since no arguments are passed.
            const uint FromSystemIgnoreInserts = 0x00001000 | 0x00000200;
            // FormatMessage returns the count of characters written, or 0 on failure; in that case
            // Win32Exception builds its own message from the code. Trim drops the line break at
            // the end of the system text.
            throw FormatMessage(FromSystemIgnoreInserts, IntPtr.Zero, error, 0, text, text.Capacity, IntPtr.Zero) > 0
                ? new Win32Exception(error, text.ToString().Trim())
                : new Win32Exception(error);
        }
    }
}
