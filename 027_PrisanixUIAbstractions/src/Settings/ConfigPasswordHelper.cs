/*
 * Encrypts and decrypts configuration strings with Rijndael, reading one key and IV from the
 * environment on every call, so text round-trips only when both sides see the same values. Encrypt
 * returns the Base64 form of the encrypted UTF-8 bytes, and Decrypt reverses it.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Prisanix.UI.Abstractions.Settings
{
	public static class ConfigPasswordHelper
	{
		// The key and IV are not in the repository: a setting of this machine (base64 environment variables) gives them.
		private static string Setting(string name, string placeholder) => Environment.GetEnvironmentVariable(name) ?? placeholder;

		public static string Encrypt(string data)
		{
			Rijndael rijndael = Rijndael.Create();
			rijndael.Key = Convert.FromBase64String(Setting("PRISANIX_CONFIG_KEY", "<base64-encoded-256-bit-key>"));
			rijndael.IV = Convert.FromBase64String(Setting("PRISANIX_CONFIG_IV", "<base64-encoded-128-bit-iv>"));
			byte[] bytes = Encoding.UTF8.GetBytes(data);
			// The default CBC mode with PKCS7 padding rounds the output up to whole 16-byte
			// blocks; for example, a 5-byte input gives 16 bytes, or 24 Base64 characters.
			return Convert.ToBase64String(rijndael.CreateEncryptor().TransformFinalBlock(bytes, 0, bytes.Length));
		}

		public static string Decrypt(string data)
		{
			byte[] buffer = Convert.FromBase64String(data);
			RijndaelManaged rijndaelManaged = new RijndaelManaged();
			rijndaelManaged.Key = Convert.FromBase64String(Setting("PRISANIX_CONFIG_KEY", "<base64-encoded-256-bit-key>"));
			rijndaelManaged.IV = Convert.FromBase64String(Setting("PRISANIX_CONFIG_IV", "<base64-encoded-128-bit-iv>"));

			using (MemoryStream stream = new MemoryStream(buffer))
			using (CryptoStream cryptoStream = new CryptoStream(stream, rijndaelManaged.CreateDecryptor(), CryptoStreamMode.Read))
			using (StreamReader streamReader = new StreamReader(cryptoStream))
				return streamReader.ReadToEnd();
		}
	}
}
