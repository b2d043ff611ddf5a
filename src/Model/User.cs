/*
 * Holds a user's login and site settings as a SQLite row keyed by Id. The password is stored only
 * in its encrypted Base64 form, and the plain-text Password and two runtime flags are left out of
 * SQLite, XML and Entity mapping. IsSameUser compares the fields that identify a login.
 */
using GenLib.Serialization;
using GenLib.Utils;
using System;
using System.ComponentModel.DataAnnotations.Schema;
using System.Xml.Serialization;

namespace WeighbridgeModule.Model
{
	[Serializable]
	public class User
    {
		private string m_userName;

		[SQLite.PrimaryKey]
		public int Id { get; set; }

		public string Company { get; set; }

		public string BranchTitles { get; set; }

		public string ServerUrl { get; set; }

		public int ScaleSiteNumber { get; set; }

        public string ScaleSiteName { get; set; }

		public string UserName
		{
			get { return m_userName; }
			set { m_userName = value; }
		}
		
		[NotMapped, XmlIgnore, SQLite.Ignore]
		public string Password
		{
			// Each read decrypts PasswordEncrypted again, and each write replaces it, so the two
			// properties never hold separate values.
			get { return EncryptionManagement.DecryptFromBase64(PasswordEncrypted); }
			set { PasswordEncrypted = EncryptionManagement.EncryptToBase64(value); }
		}

		public string PasswordEncrypted { get; set; }
		
		public bool OfflineAuthenticatedOnly { get; set; }

		[NotMapped, XmlIgnore, SQLite.Ignore]
		public bool OfflineAuthenticateFirst { get; set; }

		[NotMapped, XmlIgnore, SQLite.Ignore]
		public bool ServerIsDifferentFromLast { get; set; }

		#region methods
		public bool IsSameUser(User user)
		{
			if (user == null)
				return false;

			// Passwords are compared in their decrypted form; a null user never matches.
			return user.Company == Company &&
			       user.UserName == UserName &&
			       user.Password == Password &&
			       user.ScaleSiteNumber == ScaleSiteNumber &&
			       user.ServerUrl == ServerUrl;
		}
		#endregion
    }
}
