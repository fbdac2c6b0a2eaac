using System;
using System.Security.Cryptography;
using System.Text;
using Zaldenor.Crypt;

namespace SelsaNix.Models
{
    public class Password
    {

        private readonly string _productKey;

        private byte[] EncKey
        {
            get
            {
                return CryptDecrypt.GetFixedLengthBytesFromString(_productKey + Environment.MachineName, 24);
            }
        }

        private byte[] EncIv
        {
            get
            {
                return CryptDecrypt.GetFixedLengthBytesFromString(Environment.UserName, 8);
            }
        }

        public Password(string pKey)
        {
            _productKey = pKey;
        }

        /// <summary>
        /// Protected with the user's own key (the system's data protection), so the saved file
        /// alone does not give the password away; EncKey binds it to the product key.
        /// </summary>
        public string EncryptPassword(string input)
        {     
            return Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(input), EncKey, DataProtectionScope.CurrentUser));
        }

        public string DecryptValidation(string input)
        {            
            try
            {
                return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(input), EncKey, DataProtectionScope.CurrentUser));
            }
            catch (CryptographicException)
            {
                // A validation saved before the data protection was used.
                return CryptDecrypt.crossLanguageDecrypt(input, EncKey, EncIv);
            }
        }
    }
}
