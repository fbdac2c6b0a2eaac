using System;
using System.Text;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.Security.Cryptography;
using System.IO;
using System.Collections;
namespace Zaldenor.Crypt
{
	/// <summary>
	/// Encryption, decryption and hashing helpers.
	/// </summary>
	[ClassInterface(ClassInterfaceType.AutoDual), ProgId("Zaldenor.Crypt.CryptDecrypt")]
	public class CryptDecrypt
	{
		[ComRegisterFunction]
		public static void RegisterClass(string key)
		{
			StringBuilder sb = new StringBuilder(key);
			sb.Replace(@"HKEY_CLASSES_ROOT\","");

			RegistryKey rk = Registry.ClassesRoot.OpenSubKey(sb.ToString(), true);
			RegistryKey ctrl = rk.CreateSubKey("Control");
			ctrl.Close();
			RegistryKey inprocServer32 = rk.OpenSubKey("InprocServer32", true);
			inprocServer32.SetValue("CodeBase",System.Reflection.Assembly.GetExecutingAssembly().CodeBase);
			inprocServer32.Close();
			rk.Close();
		}
		[ComUnregisterFunction()]
		public static void UnregisterClass(string key)
		{
			StringBuilder sb = new StringBuilder(key);
			sb.Replace(@"HKEY_CLASSES_ROOT\","");
			RegistryKey rk = Registry.ClassesRoot.OpenSubKey(sb.ToString(), true);
			rk.DeleteSubKey("Control", false);
			RegistryKey inprocServer32 = rk.OpenSubKey("InprocServer32", true);
			inprocServer32.DeleteValue("CodeBase", false);
			inprocServer32.Close();
			rk.Close();
		}

		/// <summary>
		/// AES Encryption with symettric passwords generated from hashes.
		/// </summary>
		public static string EncryptAES(string text, string salt)
		{
			SHA1CryptoServiceProvider sha1 = new SHA1CryptoServiceProvider();
			string password = Encoding.ASCII.GetString(sha1.ComputeHash(Encoding.ASCII.GetBytes(salt)));

			RijndaelManaged AES = new RijndaelManaged();
			byte[] plainText = Encoding.Unicode.GetBytes(text);
			byte[] Salt = Encoding.ASCII.GetBytes(password.Length.ToString());
			PasswordDeriveBytes SecretKey = new PasswordDeriveBytes(password, Salt);

			// Create a encryptor from the existing SecretKey bytes.
			ICryptoTransform Encryptor = AES.CreateEncryptor(SecretKey.GetBytes(32), SecretKey.GetBytes(16));
			MemoryStream memoryStream = new MemoryStream();
			CryptoStream cryptoStream = new CryptoStream(memoryStream, Encryptor, CryptoStreamMode.Write);
			cryptoStream.Write(plainText, 0, plainText.Length);
			cryptoStream.FlushFinalBlock();
			byte[] CipherBytes = memoryStream.ToArray();
			memoryStream.Close();
			cryptoStream.Close();

			return Convert.ToBase64String(CipherBytes);
		}
		/// <summary>
		/// Decrypt AES
		/// </summary>
		public static string DecryptAES(string text, string salt)
		{
			SHA1CryptoServiceProvider sha1 = new SHA1CryptoServiceProvider();
			string password = Encoding.ASCII.GetString(sha1.ComputeHash(Encoding.ASCII.GetBytes(salt)));

			RijndaelManaged AES = new RijndaelManaged();
			byte[] cipherText = Convert.FromBase64String(text);
			byte[] Salt = Encoding.ASCII.GetBytes(password.Length.ToString());
			PasswordDeriveBytes SecretKey = new PasswordDeriveBytes(password, Salt);

			// Create a decryptor from the existing SecretKey bytes.
			ICryptoTransform Decryptor = AES.CreateDecryptor(SecretKey.GetBytes(32), SecretKey.GetBytes(16));
			MemoryStream memoryStream = new MemoryStream(cipherText);
			CryptoStream cryptoStream = new CryptoStream(memoryStream, Decryptor, CryptoStreamMode.Read);
			byte[] plainText = new byte[cipherText.Length];
			int DecryptedCount = cryptoStream.Read(plainText, 0, plainText.Length);
			memoryStream.Close();
			cryptoStream.Close();

			return Encoding.Unicode.GetString(plainText, 0, DecryptedCount);

		}
		/// <summary>
		/// Create an MD5 Hash, and return the hash as a string.
		/// </summary>
		public static string MD5HashString(string data)
		{
			return System.Convert.ToBase64String( MD5HashValue(data) );
		}
		/// <summary>
		/// Take an input array, hash it, and return the hashed array.
		/// </summary>
		public static Byte[] MD5HashValue(byte[] data)
		{
			MD5 md5 = new MD5CryptoServiceProvider();
			 return md5.ComputeHash(data);
		}
		/// <summary>
		/// Take an input string and return the hashed bytes.
		/// </summary>
		public static Byte[] MD5HashValue(string data)
		{
			return MD5HashValue(Encoding.UTF8.GetBytes(data));
		}
		/// <summary>
		/// Return the MD5 Hash in String format.
		/// </summary>
		public static string MD5HashString(Stream stream)
		{
			return System.Convert.ToBase64String( MD5HashStream(stream) );
		}
		/// <summary>
		/// return the MD5 hash as a byte array for a specified stream
		/// </summary>
		public static byte[] MD5HashStream(Stream stream)
		{
			byte[] buffer = new byte[4096];

			int count = 0;

			System.Collections.ArrayList arrList = new System.Collections.ArrayList();

			while ((count = stream.Read(buffer, 0, buffer.Length)) > 0)
			{
				byte[] buf = new byte[count];
				System.Array.Copy(buffer, 0, buf, 0, count);
				arrList.AddRange(buf);
			}

			return MD5HashValue((byte[])arrList.ToArray(typeof(byte)));
		}
		/// <summary>
		/// Compare two MD5 Hash Bytes returning a boolean result...
		/// </summary>
		public static bool CompareMD5Hashes(byte[] hash1, byte[] hash2)
		{
			if (hash1.Length != hash2.Length)
			{
				return false;
			}

			for (int i=0; i<hash1.Length; i++)
			{
				if (hash1[i] != hash2[i])
				{
					return false;
				}
			}

			return true;
		}


		/// <summary>
		/// Encrypt a string with Rijndael, deriving key and IV from the password and salt.
		/// </summary>
		public static string RijndaelEncryptString(string InputText, string Password, string saltStr)
		{
			RijndaelManaged RijndaelCipher = new RijndaelManaged();
			byte[] PlainText = System.Text.Encoding.Unicode.GetBytes(InputText);
			byte[] Salt = System.Text.Encoding.ASCII.GetBytes(saltStr);
			PasswordDeriveBytes SecretKey = new PasswordDeriveBytes(Password, Salt);

			// Create a encryptor from the existing SecretKey bytes.
			// We use 32 bytes for the secret key
			// (the default Rijndael key length is 256 bit = 32 bytes) and
			// then 16 bytes for the IV (initialization vector),
			// (the default Rijndael IV length is 128 bit = 16 bytes)
			byte[] KeyAndIV = SecretKey.GetBytes(48);
			byte[] Key = new byte[32];
			System.Array.Copy(KeyAndIV,0,Key,0,32);
			byte[] IV = new byte[16];
			System.Array.Copy(KeyAndIV,32,IV,0,16);
			ICryptoTransform encryptor = RijndaelCipher.CreateEncryptor(Key,IV);

			MemoryStream memoryStream = new MemoryStream();
			CryptoStream cryptoStream = new CryptoStream(memoryStream, encryptor, CryptoStreamMode.Write);
			cryptoStream.Write(PlainText, 0, PlainText.Length);
			cryptoStream.FlushFinalBlock();
			byte[] CipherBytes = memoryStream.ToArray();
			memoryStream.Close();
			cryptoStream.Close();

			return System.Convert.ToBase64String(CipherBytes);
			
		}
		/// <summary>
		/// Decrypt a string encrypted by RijndaelEncryptString.
		/// </summary>
		public static string RijndaelDecryptString(string InputText, string Password, string saltStr)
		{
			RijndaelManaged RijndaelCipher = new RijndaelManaged();
			byte[] EncryptedData = System.Convert.FromBase64String(InputText);
			byte[] Salt = System.Text.Encoding.ASCII.GetBytes(saltStr);
			PasswordDeriveBytes SecretKey = new PasswordDeriveBytes(Password, Salt);

			// Create a decryptor from the existing SecretKey bytes.
			byte[] KeyAndIV = SecretKey.GetBytes(48);
			byte[] Key = new byte[32];
			System.Array.Copy(KeyAndIV,0,Key,0,32);
			byte[] IV = new byte[16];
			System.Array.Copy(KeyAndIV,32,IV,0,16);
			ICryptoTransform decryptor = RijndaelCipher.CreateDecryptor(Key,IV);

			MemoryStream memoryStream = new MemoryStream(EncryptedData);
			CryptoStream cryptoStream = new CryptoStream(memoryStream, decryptor, CryptoStreamMode.Read);
			byte[] PlainText = new byte[EncryptedData.Length];
			int DecryptedCount = cryptoStream.Read(PlainText, 0, PlainText.Length);
			memoryStream.Close();
			cryptoStream.Close();
			return System.Text.Encoding.Unicode.GetString(PlainText, 0, DecryptedCount);
		}
		public static string crossLanguageEncrypt(string text, Byte[] key, Byte[] iv)
		{
			MemoryStream ms = new MemoryStream();
			CryptoStream cryptoStream = new CryptoStream(ms,
				new TripleDESCryptoServiceProvider().CreateEncryptor(key, iv), CryptoStreamMode.Write);
			Byte[] textBytes = System.Text.Encoding.UTF8.GetBytes(text);
			cryptoStream.Write(textBytes, 0, textBytes.Length);
			cryptoStream.FlushFinalBlock();
			return Convert.ToBase64String(ms.ToArray());
		}// crossLanguageEncrypt 

		public static string crossLanguageDecrypt(string text, Byte[] key, Byte[] iv)
		{
			MemoryStream ms = new MemoryStream();
			CryptoStream cryptoStream = new CryptoStream(ms,
				new TripleDESCryptoServiceProvider().CreateDecryptor(key, iv), CryptoStreamMode.Write);
			Byte[] textBytes = Convert.FromBase64String(text);
			cryptoStream.Write(textBytes, 0, textBytes.Length);
			cryptoStream.FlushFinalBlock();
			return System.Text.Encoding.UTF8.GetString(ms.ToArray());
		}// crossLanguageDecrypt 

		/// <summary>
		/// The ASCII bytes of text, repeated or cut to exactly len bytes: a key or IV for
		/// crossLanguageEncrypt and crossLanguageDecrypt.
		/// </summary>
		public static byte[] GetFixedLengthBytesFromString(String text, int len){
			byte[] encoded = ASCIIEncoding.ASCII.GetBytes(text);
			while(encoded.Length<len){
				int curIndex=0;
				byte[] newEnc = new byte[len];
				//copy old to beginning
				System.Array.Copy(encoded,0,newEnc,0,encoded.Length);
				curIndex+=encoded.Length;
				//how much more can we put in at the very end?
				int endDif = newEnc.Length-encoded.Length;
				if (endDif>encoded.Length){
					endDif=encoded.Length;
				}
				System.Array.Copy(encoded,0,newEnc,encoded.Length,endDif);
				curIndex+=endDif;
				encoded=new byte[curIndex];
				System.Array.Copy(newEnc, 0, encoded, 0, encoded.Length);
			}
			if (encoded.Length>len){
				byte[] myenc = new byte[len];
				System.Array.Copy(encoded,0,myenc,0,len);
				encoded=myenc;
			}
			return encoded;
		}



	}// class CryptDecrypt
}// namespace Zaldenor.Crypt
