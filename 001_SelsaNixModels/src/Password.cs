using System;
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

        public string EncryptPassword(string input)
        {     
            return CryptDecrypt.crossLanguageEncrypt(input, EncKey, EncIv);
        }

        public string DecryptValidation(string input)
        {            
             return CryptDecrypt.crossLanguageDecrypt(input, EncKey, EncIv);
        }
    }
}
