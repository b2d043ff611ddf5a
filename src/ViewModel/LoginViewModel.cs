using System;
using System.Threading.Tasks;
using System.Xml.Serialization;
using GenLib.Utils;
using WeighbridgeModule.Config;
using WeighbridgeModule.Model;

namespace WeighbridgeModule.ViewModel
{
	class LoginViewModel
	{

		#region Fields
		/// <summary>
		/// Full path of LastUser.xml under Program.AppDataPath; set once in the constructor and
		/// used for both loading and saving.
		/// </summary>
		string _lastUserFilename;
		#endregion


		public LoginViewModel()
		{
			_lastUserFilename = System.IO.Path.Combine(Program.AppDataPath, "LastUser.xml");
			// GetLastUser logs and returns null when the file is missing or unreadable, so a blank
			// User is used instead and User is never null after construction.
			User = GetLastUser();
			if (User == null)
			{
				User = new User();
			}
		}


		#region Properties

		public User User { get; private set; }

		#endregion


		#region Methods

		User GetLastUser()
		{
			User user = null;

			try
			{
				using (System.IO.TextReader file = new System.IO.StreamReader(_lastUserFilename))
				{
					var serializer = new XmlSerializer(typeof(User));
					// The "as" cast yields null if the deserialized object is not a User.
					user = serializer.Deserialize(file) as User;
				}
			}
			catch (Exception ex)
			{
				Log.Add(String.Format("Error while loading user: {0}", ex.Message), nameof(LoginViewModel));
			}

			return user;
		}
		void SaveCurrentUser()
		{
			// Only IOException is caught here, so serializer errors propagate out through
			// LoginAsync.
			try
			{
				string password = User.Password;
				// The password is blanked so it is not written to the file; the finally block
				// restores it even if serialization throws.
				User.Password = null;
				try
				{
					using (System.IO.TextWriter file = new System.IO.StreamWriter(_lastUserFilename))
					{
						var serializer = new XmlSerializer(typeof(User));
						serializer.Serialize(file, User);
					}
				}
				finally
				{
					User.Password = password;
				}
			}
			catch (System.IO.IOException ex)
			{
				Log.Add(String.Format("Error while saving user: {0}", ex.Message), nameof(LoginViewModel));
			}
		}

		public bool ServerHasChanged(InstallationSettings server)
		{
			// Returns true if any of the four fields differs from the settings; for example, the
			// same URL and company but another ScaleSiteNumber gives true. string.Compare treats
			// two nulls as equal.
			return (
				string.Compare(User.ServerUrl, server.ServerUrl) != 0
				|| string.Compare(User.Company, server.Company) != 0
				|| User.ScaleSiteNumber != server.ScaleSiteNumber
				|| string.Compare(User.BranchTitles, server.BranchTitles) != 0);
		}

		#endregion


		#region Async methods
		
		public bool OfflineAuthenticateFirst { get; set; }
		public async Task<LoginAsyncResult> LoginAsync(string username, string password)
		{
			User user = new User();
			// The comparison uses the previously remembered User, before it is replaced below.
			user.ServerIsDifferentFromLast = ServerHasChanged(Program.InstallationSettings);
			user.UserName = username;
			user.Password = password;
			user.Company = Program.InstallationSettings.Company;
			user.BranchTitles = Program.InstallationSettings.BranchTitles;
			user.ServerUrl = Program.InstallationSettings.ServerUrl;
			user.ScaleSiteNumber = Program.InstallationSettings.ScaleSiteNumber;
			user.ScaleSiteName = Program.InstallationSettings.ScaleSiteName;
			user.OfflineAuthenticateFirst = OfflineAuthenticateFirst;

			var result = await SessionManager.Instance.LoginAsync(user);

			MainViewModel mainViewModel = null;
			// Only a successful login replaces and saves User; on failure the previous user is
			// kept and SessionViewModel is null.
			if (result.Session != null)
			{
				
				mainViewModel = new MainViewModel(result.Session);
				User = user;
				SaveCurrentUser();
			}

			return new LoginAsyncResult(result, mainViewModel);
		}

		#endregion
	}

	class LoginAsyncResult
	{
		public readonly LoginResult Result;
		public readonly MainViewModel SessionViewModel;

		internal LoginAsyncResult(LoginResult result, MainViewModel mainViewModel)
		{
			Result = result;
			SessionViewModel = mainViewModel;
		}
	}
}
