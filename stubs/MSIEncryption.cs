// Stand-in for the maker's MSIEncryption library (not available here): it decodes nothing and
// throws, so the caller's own fallback uses the text as it is.
using System;

namespace MSIEncryption
{
    public static class clsStringCipher
    {
        public static string Decrypt(string strCipherText, string strKey)
        {
            throw new NotSupportedException("MSIEncryption stand-in: decryption is not available");
        }
    }
}
