/*
 * Remembers one login in the stored-user file. SaveOrClear writes the name and the encrypted
 * password, or deletes the file. TryAutoLogin reads it back, decrypts the password and logs in,
 * and it deletes a file that throws while being read or decrypted.
 */
using System.IO;
using System.Linq;
using System.Xml;
using Prisanix;
using Prisanix.Core;

namespace Prisanix.UI.Abstractions.Settings
{
	public static class StoredUserCredentials
	{
		public static bool TryAutoLogin(bool skipAutologin)
		{
			if (skipAutologin)
				return false;

			// User records are refreshed before the file check, even when no stored file exists.
			KApp.Context.Users.RefreshUsers();
			string storedUserFileName = LocalUserParameter.GetStoredUserFileName();
			if (!File.Exists(storedUserFileName))
				return false;

			try
			{
				StoredUser? storedUser = ParametrizedObject.Load<StoredUser>(storedUserFileName).FirstOrDefault();
				if (string.IsNullOrEmpty(storedUser?.StoredUserName))
					return false;

				// An empty stored password is passed as empty without decrypting.
				string password = string.IsNullOrEmpty(storedUser.StoredPassword)
					? string.Empty
					: ConfigPasswordHelper.Decrypt(storedUser.StoredPassword!);
				// A false result from Login keeps the file; only an exception deletes it.
				return KApp.Context.Users.Login(storedUser.StoredUserName!, password);
			}
			catch
			{
				TryDelete(storedUserFileName);
				return false;
			}
		}

		public static void SaveOrClear(string? userName, string? password, bool save)
		{
			string storedUserFileName = LocalUserParameter.GetStoredUserFileName();
			try
			{
				// An unchecked save option or an empty user name removes any stored login.
				if (save && !string.IsNullOrEmpty(userName))
				{
					StoredUser storedUser = new StoredUser(new System.Collections.Generic.Dictionary<string, object?>())
					{
						StoredUserName = userName,
						StoredPassword = ConfigPasswordHelper.Encrypt(password ?? string.Empty)
					};
					XmlDocument document = new XmlDocument();
					document.LoadXml("<StoredUsers />");
					// The file has a StoredUsers root, and TryAutoLogin keeps only the first
					// StoredUser it loads from it.
					ParametrizedObject.WriteTree(storedUser, document.DocumentElement);
					using (FileStream fileStream = File.Create(storedUserFileName))
						document.Save(fileStream);
				}
				else
				{
					TryDelete(storedUserFileName);
				}
			}
			catch
			{
			}
		}

		private static void TryDelete(string fileName)
		{
			// Failures are swallowed, so a locked file just stays in place.
			if (!File.Exists(fileName))
				return;
			try
			{
				File.Delete(fileName);
			}
			catch
			{
			}
		}
	}
}
