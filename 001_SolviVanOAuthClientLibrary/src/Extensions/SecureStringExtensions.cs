namespace SolviVan.OAuthClientLibrary.Extensions
{
    using System.Runtime.InteropServices;
    using System.Security;

    /// <summary>
    /// Conversions between plain strings and SecureString; both directions map null input to null.
    /// </summary>
    public static class SecureStringExtensions
    {
        /// <summary>
        /// Convert a regular string to a SecureString
        /// </summary>
        /// <param name="source">String to convert</param>
        /// <returns>Secure string</returns>
        public static SecureString ToSecureString(this string source)
        {
            // Empty and whitespace input give null, not an empty SecureString, so callers must
            // check for null.
            if (string.IsNullOrWhiteSpace(source))
                return null;

            var result = new SecureString();
            foreach (char c in source)
                result.AppendChar(c);
            // Read-only so holders of the returned value cannot change the secret.
            result.MakeReadOnly();
            return result;
        }

        /// <summary>
        /// Convert a SecureString to a regular string
        /// </summary>
        /// <param name="secureString"><see cref="SecureString"/> to convert</param>
        /// <returns>Regular string</returns>
        public static string FromSecureString(this SecureString secureString)
        {
            if (secureString == null)
                return null;

            System.IntPtr valuePtr = System.IntPtr.Zero;
            try
            {
                // Copies the secret into unmanaged memory as UTF-16 so it can be read into a
                // managed string.
                valuePtr = Marshal.SecureStringToGlobalAllocUnicode(secureString);
                return Marshal.PtrToStringUni(valuePtr);
            }
            finally
            {
                // Zeroes and frees the unmanaged copy even if the string conversion throws; the
                // returned managed string is not zeroed.
                Marshal.ZeroFreeGlobalAllocUnicode(valuePtr);
            }
        }
    }
}
