/*
 * Connects the weighbridge client to the remote entity Web API. It logs in, with a fallback to the
 * last user saved locally. It downloads reference data: branches, service and container codes,
 * waste types and prices, vendors, customers, trucks, bookings, route summaries and inventory. It
 * also downloads and uploads tickets and their photos. Most reads follow the same path: a logical
 * key in _entityPaths gives a server path, GetEntitySchema resolves it, _api.CreateQuery builds a
 * query, ExecuteReader runs it, and a Fill or inline loop maps each row into a model object. Login
 * must succeed first, because it creates _api and sets _user and _currentSession, which the other
 * calls read. Branch and invoice data pass through SessionRepository and
 * Program.InstallationSettings, which later customer and ticket queries use.
 */
using GenLib.Utils;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using WastedgeApi;
using WeighbridgeModule.Model;
using WeighbridgeModule.Repository;

namespace WeighbridgeModule.Service
{
	class WastedgeTicketService : ITicketService
	{
		/// <summary>
		/// Source tag passed with each Logger call in this class, so its log lines can be filtered
		/// together.
		/// </summary>
		static readonly string LogSource = "WastedgeTicketService";

		/// <summary>
		/// Created only in Login. Before that, calls into it raise NullReferenceException, which
		/// GetEntitySchema and ExecuteReader report as the "Unable to contact server" message.
		/// </summary>
		private Api _api;
		/// <summary>
		/// Logical key to server entity path. Login checks that every value exists in the server
		/// schema, and each query reads its path from here. The keys must be used exactly as
		/// spelled, including "ContainterTypeTable" and "WasteIventory".
		/// </summary>
		private Dictionary<string, string> _entityPaths;
		/// <summary>
		/// Guards only the schema lookup in GetEntitySchema. Query execution and raw action calls
		/// are not serialized by it.
		/// </summary>
		private object _schemaLocker = new Object();
		/// <summary>
		/// Assigned at the start of Login, before either the offline or the online path runs. Later
		/// calls read its ScaleSiteNumber, BranchTitles and UserName.
		/// </summary>
		private User _user;
		/// <summary>
		/// Null until Login returns a session. FillTicketData reads its InvoiceSetting.TaxRate when
		/// a ticket carries no landfill tax rate.
		/// </summary>
		private Session _currentSession;
		/// <summary>
		/// Lazily loaded from SessionRepository by FillCustomerData on first need. After that it is
		/// kept for the lifetime of this instance.
		/// </summary>
		private List<Branch> m_allBranches;
		/// <summary>
		/// Fixed en-US culture used to read decimals and numbers coming from the server, so a '.'
		/// is read as the decimal point whatever the machine's regional settings are.
		/// </summary>
		private CultureInfo _defaultCultureInfo = new CultureInfo( "en-us" );

		/// <summary>
		/// Only fills the path map. No server contact happens until Login creates _api.
		/// </summary>
		public WastedgeTicketService()
		{
			_entityPaths = new Dictionary<string, string>();
			_entityPaths[ "SystemBranch" ] = "system/branch";
			_entityPaths[ "SystemStandard" ] = "system/standard";
			_entityPaths[ "ServiceCode" ] = "system/service_code";
			_entityPaths[ "ContainterTypeTable" ] = "container/container";
			_entityPaths[ "WasteTypeTable" ] = "waste_type/waste_type";
			_entityPaths[ "WasteTypeSite" ] = "landfill/waste_type_site";
			_entityPaths[ "Vendor" ] = "system/vendor";
			_entityPaths[ "VendorDisposalRate" ] = "system/vendor_disposal_rate";
			_entityPaths[ "TicketMaster" ] = "landfill/booking";
			_entityPaths[ "Truck" ] = "vehicle/vehicle";
			_entityPaths[ "Customer" ] = "customer/customer";
			_entityPaths[ "Booking" ] = "booking/booking";
			_entityPaths[ "RouteSummary" ] = "vehicle/route_summary";
			_entityPaths[ "CustMaterialMaster" ] = "customer/customer_material_master";
			_entityPaths[ "WasteIventory" ] = "system/waste_inventory";
		}

		#region Private Methods

		/// <summary>
		/// Resolves an entity path to its schema under _schemaLocker. Only a NullReferenceException
		/// is translated into the connection message; any other exception from the API reaches the
		/// caller unchanged.
		/// </summary>
		private EntitySchema GetEntitySchema( string path )
		{
			EntitySchema schema = null;

			lock( _schemaLocker )
			{
				try
				{
					schema = _api.GetEntitySchema( path );
				}
				catch( NullReferenceException )
				{
					throw new ApplicationException( "Unable to contact server, please check your Internet connection." );
				}
			}

			return schema;
		}

		private void LogQueryDetails( ApiQuery query )
		{
			// Returns before building the string when debug logging is off, so the per-query
			// formatting cost applies only when debugging.
			if( !Logger.DebugEnabled )
				return;

			StringBuilder sb = new StringBuilder();
			sb.AppendFormat( "Query.Entity=\"{0}\" \n", query.Entity.Name );
			sb.AppendFormat( "     .Start=\"{0}\" \n", query.Start );
			sb.AppendFormat( "     .Offset=\"{0}\" \n", query.Offset );
			sb.AppendFormat( "     .Count=\"{0}\" \n", query.Count );
			sb.AppendFormat( "     .Output=\"{0}\" \n", query.Output );
			sb.AppendFormat( "     .Query=\"{0}\" \n", query.Query );
			// Expand is joined with commas; with no expansions this prints an empty value.
			sb.AppendFormat( "     .Expand=\"{0}\" \n", string.Join( ",", query.Expand ) );
			Logger.Debug( LogSource, sb.ToString() );
		}

		/// <summary>
		/// Common execution point for entity queries. It logs the entity name, and the full query
		/// only at debug level. NullReferenceException and WebException become
		/// ApplicationException; WebException keeps its message and is attached as the inner
		/// exception. Login and the photo upload catch ApplicationException for this reason.
		/// </summary>
		private ResultSet ExecuteReader( ApiQuery query )
		{
			try
			{
				Logger.Info( LogSource, string.Format( "Query Entity: {0}", query.Entity.Name ) );
				LogQueryDetails( query );
				return query.ExecuteReader();
			}
			catch( NullReferenceException )
			{
				throw new ApplicationException( "Unable to contact server, please check your Internet connection." );
			}
			catch( System.Net.WebException ex )
			{
				throw new ApplicationException( ex.Message, ex );
			}
		}

		#endregion

		#region ITicketService Members

		/// <summary>
		/// Chooses between an offline-only session and a server login. Offline-first needs the
		/// user's flag, a match with the stored last user, at least one stored branch and a stored
		/// invoice setting. Otherwise the server schema, branches and invoice setting are fetched.
		/// If that fails with a recoverable error, offline authentication is tried as a fallback.
		/// Unauthorized replies and ApplicationExceptions end the login without that fallback.
		/// </summary>
		public LoginResult Login( User user, Action<string> reportProgress )
		{
			// The company prefix depends on today's date. It is "WE", the two-digit day, "RAI",
			// the two-digit month, then the last digit of day*100+month. For day 7 of month 3:
			// 7*100+3 = 703, 703 % 10 = 3, giving the pieces 07, 03 and 3. The value changes at
			// local midnight.
			int d = DateTime.Today.Day;
			int m = DateTime.Today.Month;
			int ro = (d * 100 + m) % 10;
			string code = string.Format( "WE{0:00}RAI{1:00}{2}", d, m, ro );
			// The computed prefix and the company name are joined with a backslash to form the
			// company part of the credentials.
			var credentials = new ApiCredentials( user.ServerUrl, code + "\\" + user.Company, user.UserName, user.Password );
			_api = new Api( credentials );

			Logger.Info( LogSource, string.Format( "Logging in to Server: {0}", user.ServerUrl ) );
			Logger.Info( LogSource, string.Format( "             Company: {0}", user.Company ) );
			Logger.Info( LogSource, string.Format( "                User: {0}", user.UserName ) );
			Logger.Info( LogSource, "            Password: ******" );

			InvoiceSetting invoiceSetting = null;

			// Wastedge Web API doesn't check user's password for invalid login
			// if its session is persisted by ASP.NET (despite the w.WebRequest.Headers.Contains( "Authorization" ) == false check).
			// So here we have to do offline authentication first (which checkes agaist local DB).
			_user = user;
			// RebuildMyBranches is outside the try block below. An ApplicationException for
			// unknown branch titles therefore propagates straight out of Login on this path.
			if( user.OfflineAuthenticateFirst
					&& AuthenticateOffline( user )
					&& SessionRepository.GetBranches().Count > 0 )
			{
				this.RebuildMyBranches();

				// Marks the session as offline-only before the session is built, so consumers know
				// no server data was refreshed.
				user.OfflineAuthenticatedOnly = true;

				// Need to create a session instance,
				// because it's needed in many places,
				// e.g. TicketSynchronizer.dll needs it when generating close min files.
				invoiceSetting = SessionRepository.GetInvoiceSetting();
				// With no locally saved invoice setting, the offline-first attempt is abandoned
				// and the server login below runs instead.
				if( invoiceSetting != null )
				{
					_currentSession = new Session( this, new SessionToken( string.Empty, user ) );
					_currentSession.InvoiceSetting = SessionRepository.GetInvoiceSetting();
					return new LoginResult( _currentSession );
				}
			}

			// Reset here because AuthenticateOffline may have set the flag to true during the
			// offline-first check above.
			user.OfflineAuthenticatedOnly = false;
			string error;
			try
			{
				// Check that all required entities exist on the server
				Schema schema = _api.GetSchema();

				// Missing entities are appended to this string. Concatenating onto the initial
				// null yields just the appended text.
				error = null;
				// Each configured path is trimmed of slashes before lookup. For example,
				// "system/branch" is checked as-is against schema.Entities.
				foreach( string value in _entityPaths.Values )
				{
					string entityPath = value.Trim( '/' );
					if( !schema.Entities.Contains( entityPath ) )
					{
						error += string.Format( "Entity missing: \"{0}\". \n", entityPath );
					}
				}
				if( !string.IsNullOrEmpty( error ) )
				{
					// Raised as a WebException so the handler below turns it into a plain error.
					// That error still allows the offline fallback unless its text contains
					// "Unauthorized".
					throw new System.Net.WebException( error );
				}
	
				// Get branches first, so we can set user's branches after that.
				reportProgress( "Getting branches data..." );
				// Must precede the invoice settings because it also rebuilds MyBranches from
				// _user.BranchTitles. An unmatched title throws ApplicationException, which the
				// last catch returns as a failed login.
				GetBranches();

				// Get invoice setting
				reportProgress( "Getting invoice settings..." );
				// A missing or invalid invoice setting ends the login immediately. The offline
				// fallback is not tried in this case.
				invoiceSetting = GetInvoiceSetting();
				if( invoiceSetting == null )
				{
					error = "Failed to get Invoice Setting.";
					return new LoginResult( error );
				}

				if( !invoiceSetting.IsValid )
				{
					error = string.Format( "Invalid Invoice Setting: {0}", invoiceSetting );
					return new LoginResult( error );
				}

				// Persisted so that later offline-first logins and offline sessions can build
				// their InvoiceSetting from the repository.
				SessionRepository.SaveInvoiceSetting( invoiceSetting );
			}
			catch( NullReferenceException )
			{
				// A NullReferenceException here is treated as a connectivity failure, so the
				// offline fallback below is attempted.
				error = "Unable to contact server, please check your Internet connection.";
			}
			catch( System.Net.WebException ex )
			{
				// Rejected credentials return at once, so a matching locally stored user cannot
				// turn a server rejection into an offline login.
				if( ex.Message.Contains( "Unauthorized" ) )
				{
					error = "Unauthorized. Please check your user name and password.";
					return new LoginResult( error );
				}

				error = ex.Message;
			}
			catch( ApiException ex )
			{
				error = ex.Message;
			}
			catch( ApplicationException ex )
			{
				// Covers errors wrapped by GetEntitySchema or ExecuteReader and the branch-title
				// error from RebuildMyBranches. Each of these fails the login with no offline
				// fallback.
				return new LoginResult( ex.Message );
			}

			// Reached with an error only from the three recoverable catches above. On success,
			// error is still null from the schema check.
			if( !string.IsNullOrEmpty( error ) )
			{
				// The fallback accepts the login only when AuthenticateOffline matches the stored
				// last user. It then also sets OfflineAuthenticatedOnly.
				if( !AuthenticateOffline( user ) )
				{
					return new LoginResult( string.Format( "Failed to login to server: {0}. \n\n(Offline authentication failed as well)", error ) );
				}
				
				// Offline authentication succ
				user.OfflineAuthenticatedOnly = true;
			}

			// Saved on both the online path and the offline-fallback path. This user becomes the
			// reference for the next AuthenticateOffline comparison.
			SessionRepository.SaveLoggedInUser( user );

			// Construct session object if success.
			SessionToken token = new SessionToken( string.Empty, user );

			// The session replaces any previous one. Its InvoiceSetting always comes from the
			// repository: either the value saved just above or one saved earlier.
			_currentSession = new Session( this, token );
			_currentSession.InvoiceSetting = SessionRepository.GetInvoiceSetting();
			return new LoginResult( _currentSession );
		}

		/// <summary>
		/// Compares against the user last saved by Login, using User.IsSameUser. On a match it also
		/// sets OfflineAuthenticatedOnly on the passed user as a side effect.
		/// </summary>
		private bool AuthenticateOffline( User user )
		{
			User lastLoginUser = SessionRepository.GetLoggedInUser();
			if( user.IsSameUser( lastLoginUser ) )
			{
				user.OfflineAuthenticatedOnly = true;
				return true;
			}

			return false;
		}

		/// <summary>
		/// Downloads every branch row, adds a synthetic "ROOT" entry first, stores the whole list
		/// locally, then rebuilds the tree and MyBranches from that stored copy.
		/// </summary>
		private void GetBranches()
		{
			Logger.Info( LogSource, "Getting Branches..." );
			List<Branch> branches = new List<Branch>();

			Branch root = new Branch()
			{
				Title = "ROOT"
			};
			branches.Add( root );

			EntitySchema entitySchema = GetEntitySchema( _entityPaths[ "SystemBranch" ] );
			ApiQuery query = _api.CreateQuery( entitySchema );
			ResultSet reader = ExecuteReader( query );
			while( reader.Next() )
			{
				Branch b = new Branch();
				// "$id" is the server record id. RebuildMyBranches matches parent_org against it
				// to link children to parents.
				b.Id = System.Convert.ToString( reader[ "$id" ] );
				b.ParentId = System.Convert.ToString( reader[ "parent_org" ] );
				b.Title = System.Convert.ToString( reader[ "org_title" ] );
				b.Description = System.Convert.ToString( reader[ "Description" ] );
				b.Type = System.Convert.ToString( reader[ "Type" ] );
				branches.Add( b );
			}

			// Stored locally so that offline logins, RebuildMyBranches and FillCustomerData can
			// read the branches without another server call.
			SessionRepository.SaveBranches( branches );
			RebuildMyBranches();
		}

		/// <summary>
		/// Rebuilds the parent/child tree from the stored branches, logs it, then resolves the
		/// user's comma-separated branch titles into Program.InstallationSettings.MyBranches. If
		/// any title has no match, it throws before MyBranches is changed.
		/// </summary>
		private void RebuildMyBranches()
		{
			var allBranches = SessionRepository.GetBranches();

			// Build branch tree
			var root = allBranches.Find( e => e.Id == "0" );
			if( root == null )
				root = new Branch() { Title = "ROOT" };

			foreach( var item in allBranches )
			{
				if( item.Id == "0" )
					continue;

				// A branch whose ParentId is "12" goes under the branch with Id "12". If no branch
				// has that Id, it goes under the root.
				var parent = allBranches.Find( e => e.Id == item.ParentId ) ?? root;
				parent.Children.Add( item );
			}

			// Just print out branch tree to check
			Logger.Info( LogSource, string.Format( "{0} branches loaded:", allBranches.Count ) );
			PrintBranchTree( root, 1 );

			// Find my branches and print out IDs.
			var branchTitles = _user.BranchTitles.Trim().Split( new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries );
			var myBranches = new List<Branch>();
			var notFoundTitles = new List<string>();
			for( int i = 0; i < branchTitles.Length; i++ )
			{
				string title = branchTitles[ i ].Trim();
				// Title match ignores case. When several branches share a title, the first one in
				// the stored list is taken.
				Branch branch = allBranches.Find( item => string.Equals( item.Title, title, StringComparison.OrdinalIgnoreCase ) );
				if( branch == null )
					notFoundTitles.Add( title );
				else
					myBranches.Add( branch );
			}

			// Every unmatched title is collected first, so the exception lists all of them at
			// once.
			if( notFoundTitles.Count > 0 )
			{
				throw new ApplicationException( string.Format( "Couldn't find the ID that matches Branch Title(s): {0}.", string.Join( ",", notFoundTitles ) ) );
			}

			// Shared through the global settings. GetMyBranchesIds, and through it GetCustomers,
			// read this list.
			Program.InstallationSettings.MyBranches = myBranches;
			Logger.Info( LogSource, string.Format( "My branches IDs: {0}", GetMyBranchesIds() ) );
		}

		/// <summary>
		/// Logs the tree depth-first, with two dots per level: the root at indent 1 gets "..", its
		/// children "....", and so on.
		/// </summary>
		private void PrintBranchTree( Branch branch, int indent )
		{
			if( branch == null )
				return;

			string indentation = new string( '.', indent * 2 );
			Logger.Info( LogSource, string.Format( "{0}{1}:{2} ({3})", indentation, branch.Id, branch.Title, branch.Description ) );

			foreach( var child in branch.Children )
			{
				PrintBranchTree( child, indent + 1 );
			}
		}

		public void Logoff()
		{
		}

		/// <summary>
		/// Empty input yields null, and callers then cast and index the result directly. Dates are
		/// kept as strings rather than converted, and floating values are read as decimal to keep
		/// exact amounts.
		/// </summary>
		private JToken ParseJson( string input )
		{
			if( input.Length == 0 )
				return null;

			using( var sr = new StringReader( input ) )
			using( var reader = new Newtonsoft.Json.JsonTextReader( sr )
			{
				DateParseHandling = Newtonsoft.Json.DateParseHandling.None,
				FloatParseHandling = Newtonsoft.Json.FloatParseHandling.Decimal,
			} )
			{
				return JToken.ReadFrom( reader );
			}
		}

		/// <summary>
		/// Returns null on success, with usn set to the new number. Otherwise it returns an error
		/// message. Failures are logged, not thrown, for web, API and application errors. Callers
		/// must test the returned message rather than usn, because usn is not always -1 on failure.
		/// </summary>
		public string GetNewUniqueSeqNum( out int usn )
		{
			string errorMessage = null;
			usn = -1;
			try
			{
				Logger.Info( LogSource, "Getting new Unique Sequence Number..." );
				string jsonStr = _api.ExecuteRaw( "actions/GetNextUniqueSeqNum", string.Empty, "GET" );
				JObject json = (JObject)ParseJson( jsonStr );

				string usnStr = Convert.ToString( json[ "UniqueSeqNum" ] );
				// For "42", usn is 42 and there is no error. For "abc", TryParse sets usn to 0 and
				// reports failure. For "-5", usn is -5 and the range check reports the error.
				if( !int.TryParse( usnStr, out usn ) || usn < 0 )
				{
					errorMessage = string.Format( "Invalid UniqueSeqNum \"{0}\"", usnStr );
				}
			}
			catch( System.Net.WebException ex )
			{
				errorMessage = ex.Message;
			}
			catch( ApiException ex )
			{
				errorMessage = GetDetailErrorMessage( ex );
			}
			catch( ApplicationException ex )
			{
				errorMessage = ex.Message;
			}

			if( errorMessage != null )
			{
				Logger.Error( LogSource, string.Format( "Failed to get Unique Sequence Number: {0}", errorMessage ) );
			}
			else
			{
				Logger.Info( LogSource, string.Format( "Got new Unique Sequence Number: {0}", usn ) );
			}

			return errorMessage;
		}

		public Session CurrentSession
		{
			// Null until Login has built a session.
			get { return _currentSession; }
		}

		/// <summary>
		/// Downloads service codes. The Display list limits the columns returned to the three read
		/// below.
		/// </summary>
		public List<ServiceCode> GetServiceCodes()
		{
			EntitySchema entitySchema = GetEntitySchema( _entityPaths[ "ServiceCode" ] );
			ApiQuery query = _api.CreateQuery( entitySchema );
			query.Display = "serv_code,Service_Type,description";
			ResultSet reader = ExecuteReader( query );

			var result = new List<ServiceCode>();
			while( reader.Next() )
			{
				ServiceCode sc = new ServiceCode();
				sc.Id = Convert.ToString( reader[ "$id" ] );
				sc.Description = Convert.ToString( reader[ "description" ] );
				string serviceType = Convert.ToString( reader[ "Service_Type" ] );
				ServiceType type = ServiceType.Bulk;
				// This TryParse overload matches enum member names case-sensitively and also
				// accepts numeric text.
				Enum.TryParse<ServiceType>( serviceType, out type );
				sc.Type = type;

				result.Add( sc );
			}

			return result;
		}

		/// <summary>
		/// Downloads container types, then marks each one's IsValid against the server's
		/// "ValidContainerTypes" list. When that list is empty or could not be fetched, IsValid is
		/// left as each object was constructed.
		/// </summary>
		public List<ContainerType> GetContainerTypes()
		{
			EntitySchema entitySchema = GetEntitySchema( _entityPaths[ "ContainterTypeTable" ] );
			ApiQuery query = _api.CreateQuery( entitySchema );
			query.Display = "container_type,description,serv_code,tare_weight,contwt_uom";
			ResultSet reader = ExecuteReader( query );

			var containers = new List<ContainerType>();
			while( reader.Next() )
			{
				ContainerType container = new ContainerType();
				container.Id = Convert.ToString( reader[ "$id" ] );
				container.Code = Convert.ToString( reader[ "container_type" ] );
				container.Description = Convert.ToString( reader[ "description" ] );
				container.ServiceCodes = Convert.ToString( reader[ "serv_code" ] );
				container.TareWeight = Convert.ToDecimal( reader[ "tare_weight" ] );
				container.TareWeightUom = Convert.ToString( reader[ "contwt_uom" ] );
				containers.Add( container );
			}

			List<string> validCodes = GetValidContainerTypes();
			if( validCodes.Count > 0 )
			{
				foreach( var c in containers )
				{
					// Exact, case-sensitive match. Codes in the list are not trimmed, so a list
					// such as "A, B" contains " B", which does not match a container code "B".
					c.IsValid = validCodes.Contains( c.Code );
				}
			}

			return containers;
		}

		/// <summary>
		/// Reads the system/standard table through a custom action and splits the description of
		/// the row coded "ValidContainerTypes" on commas. Web, API and application errors are
		/// logged and an empty list is returned, so a failure never stops GetContainerTypes.
		/// </summary>
		private List<string> GetValidContainerTypes()
		{
			List<string> list = new List<string>();
			string errorMessage = null;
			try
			{
				Logger.Info( LogSource, "Getting Valid Container Types..." );
				// Uri.EscapeUriString leaves '/' unescaped, so the parameter sent is
				// "Tables=system/standard".
				string jsonStr = _api.ExecuteRaw( "actions/GetSystemTables", string.Format( "Tables={0}", Uri.EscapeUriString( "system/standard" ) ), "GET" );
				JObject result = (JObject)ParseJson( jsonStr );
				foreach( JToken item in result[ "system/standard" ].Children() )
				{
					if( Convert.ToString( item[ "code" ] ) == "ValidContainerTypes" )
					{
						string desc = Convert.ToString( item[ "description" ] );
						if( string.IsNullOrEmpty( desc ) )
							break;

						list = desc.Split( new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries ).ToList();
						break;
					}
				}
			}
			catch( System.Net.WebException ex )
			{
				errorMessage = ex.Message;
			}
			catch( ApiException ex )
			{
				errorMessage = GetDetailErrorMessage( ex );
			}
			catch( ApplicationException ex )
			{
				errorMessage = ex.Message;
			}

			if( errorMessage != null )
			{
				Logger.Error( LogSource, string.Format( "Failed to get Valid Container Types: {0}", errorMessage ) );
			}

			return list;
		}

		/// <summary>
		/// Scans system/standard for the TaxCode and TaxRate rows; if either row repeats, the later
		/// one wins. The rate is parsed with en-US rules, so "0.15" gives 0.15. A missing code or
		/// an unparsable rate returns null, which Login treats as a failed login. Exceptions are
		/// not caught here.
		/// </summary>
		public InvoiceSetting GetInvoiceSetting()
		{
			Logger.Info( LogSource, "Getting Invoice Setting..." );
			string jsonStr = _api.ExecuteRaw( "actions/GetSystemTables", string.Format( "Tables={0}", Uri.EscapeUriString( "system/standard" ) ), "GET" );
			JObject result = (JObject)ParseJson( jsonStr );

			string taxCode = null, taxRate = null;
			foreach( JToken item in result[ "system/standard" ].Children() )
			{
				string code = Convert.ToString( item[ "code" ] );
				if( code == "TaxCode" )
					taxCode = Convert.ToString( item[ "description" ] );
				else if( code == "TaxRate" )
					taxRate = Convert.ToString( item[ "description" ] );
			}

			decimal rate;
			if( string.IsNullOrEmpty( taxCode ) || !decimal.TryParse( taxRate, NumberStyles.Number, _defaultCultureInfo, out rate ) )
			{
				Logger.Error( LogSource, string.Format( "Invoice Setting not found: TaxCode=\"{0}\", TaxRate=\"{1}\"", taxCode, taxRate ) );
				return null;
			}

			// Id is always 1, and the whole setting is replaced on every download.
			return new InvoiceSetting { Id = 1, TaxCode = taxCode, TaxRate = rate };
		}

		/// <summary>
		/// Builds a lookup of waste descriptions keyed by waste code. When a code repeats, the last
		/// row read wins.
		/// </summary>
		Dictionary<string, WasteType> GetWasteDescriptions()
		{
			EntitySchema entitySchema = GetEntitySchema( _entityPaths[ "WasteTypeTable" ] );
			ApiQuery query = _api.CreateQuery( entitySchema );
			query.Display = "waste_type,waste_description,special_instructions,InstructionsServFunc,Active";
			ResultSet reader = ExecuteReader( query );

			var wasteTypes = new Dictionary<string, WasteType>();
			while( reader.Next() )
			{
				WasteType item = new WasteType();
				item.Code = Convert.ToString( reader[ "waste_type" ] );
				item.Active = Convert.ToBoolean( reader[ "Active" ] );
				item.Description = Convert.ToString( reader[ "waste_description" ] );
				item.SpecialInstructions = Convert.ToString( reader[ "special_instructions" ] );
				// Convert.ToString gives "" for a null value, so ToLower is safe here. Any text
				// other than "incoming" or "outgoing" maps to Unknown.
				var s = Convert.ToString( reader[ "InstructionsServFunc" ] ).ToLower();
				if( s == "incoming" )
					item.InstructionServiceFunction = TicketServiceFunction.In;
				else if( s == "outgoing" )
					item.InstructionServiceFunction = TicketServiceFunction.Out;
				else
					item.InstructionServiceFunction = TicketServiceFunction.Unknown;

				wasteTypes[ item.Code ] = item;
			}

			return wasteTypes;
		}

		/// <summary>
		/// Loads waste-type rows for this tip site and scale site, including generic rows stored
		/// with '' or '0'. It merges each row with its description, drops rows not yet effective,
		/// and keeps one row per code and service function. The most specific site wins, and then
		/// the most recent effective date.
		/// </summary>
		public List<WasteType> GetWasteTypes()
		{
			Dictionary<string, WasteType> wastedict = GetWasteDescriptions();

			EntitySchema entitySchema = GetEntitySchema( _entityPaths[ "WasteTypeSite" ] );
			ApiQuery query = _api.CreateQuery( entitySchema );
			// The tip-site filter uses the installation settings, while the scale-site filter uses
			// the logged-in user's ScaleSiteNumber.
			query.Query = string.Format( "(site_number='{0}' OR site_number='' OR site_number='0') ", Program.InstallationSettings.TipSiteNumber )
				+ string.Format( " AND (scale_site_number='{0}' OR scale_site_number='' OR scale_site_number='0')", _user.ScaleSiteNumber );
			query.Display = "waste_type,scale_site_number,site_number,serv_function,effective_date,minimum_weight,billing_rate,billing_unit,AllowManualPrice";
			ResultSet reader = ExecuteReader( query );

			var wastes = new List<WasteType>();
			while( reader.Next() )
			{
				WasteType item = new WasteType();
				item.Id = Convert.ToString( reader[ "$id" ] );
				item.Code = Convert.ToString( reader[ "waste_type" ] );
				item.ScaleSiteNumber = Convert.ToInt32( reader[ "scale_site_number" ] );
				item.TipSiteNumber = Convert.ToDecimal( reader[ "site_number" ] );
				item.ServiceFunction = GetServiceFunction( Convert.ToString( reader[ "serv_function" ] ) );
				item.EffectiveDate = Shared.GetSQLCompatibleDateTimeLocal( reader[ "effective_date" ] );

				// if waste code matches, get description
				if( wastedict.ContainsKey( item.Code ) )
				{
					WasteType desc = wastedict[ item.Code ];
					item.Description = desc.Description;
					// Instructions apply only to the matching direction. An "incoming" instruction
					// maps to In and is copied onto "in" rows but not onto "out" rows. Unknown
					// instructions apply to any row.
					if( desc.InstructionServiceFunction == item.ServiceFunction || desc.InstructionServiceFunction == TicketServiceFunction.Unknown )
						item.SpecialInstructions = desc.SpecialInstructions;
					item.InstructionServiceFunction = desc.InstructionServiceFunction;
					item.Active = desc.Active;
				}
				else
				{
					item.Description = string.Empty;
					item.SpecialInstructions = string.Empty;
					// Codes with no description row are treated as active.
					item.Active = true; // by default
				}

				item.MinWeight = Convert.ToDecimal( reader[ "minimum_weight" ] );
				item.BillingRate = Convert.ToDecimal( reader[ "billing_rate" ], _defaultCultureInfo );
				item.BillingUnit = Convert.ToString( reader[ "billing_unit" ] );
				item.AllowManualOverride = Convert.ToBoolean( reader[ "AllowManualPrice" ] );

				// Future-dated rows are dropped before de-duplication, so they never displace a
				// current row.
				if( !IsEffective( item.EffectiveDate ) )
				{
					Logger.Warn( LogSource, string.Format( "Ignoring Waste Type \"{0}\" because it's not yet effective.", item.Id ) );
					continue;
				}

				// waste codes can be duplicate, we only select the most recent one.
				WasteType sameWaste = wastes.Find( e => string.Equals( e.Code, item.Code ) && e.ServiceFunction == item.ServiceFunction );
				if( sameWaste != null )
				{
					// Only parsed when a duplicate exists. A non-numeric TipSiteNumber setting
					// makes decimal.Parse throw here.
					decimal tipSiteNumber = decimal.Parse( Program.InstallationSettings.TipSiteNumber );
					int scaleSiteNumber = Program.InstallationSettings.ScaleSiteNumber;

					// If the kept row has tip site 5, the installation's own site, and a new row
					// has 0, the new row is ignored. If the kept row has 0 and the new row has 5,
					// the new row replaces it.
					if( sameWaste.TipSiteNumber != item.TipSiteNumber )
					{
						if( sameWaste.TipSiteNumber == tipSiteNumber )
						{
							Logger.Warn( LogSource, string.Format( "Ignoring Waste Type \"{0}\" because its TipSiteNum is \"{1}\" instead of \"{2}\".", item.Id, item.TipSiteNumber, sameWaste.TipSiteNumber ) );
							continue;
						}

						Logger.Warn( LogSource, string.Format( "Replacing Waste Type \"{0}\" with \"{1}\" because the latter has more speicific TipSiteNum \"{2}\".", sameWaste.Id, item.Id, item.TipSiteNumber ) );
					}
					else if( sameWaste.ScaleSiteNumber != item.ScaleSiteNumber )
					{
						if( sameWaste.ScaleSiteNumber == scaleSiteNumber )
						{
							Logger.Warn( LogSource, string.Format( "Ignoring Waste Type \"{0}\" because its ScaleSiteNumber is \"{1}\" instead of \"{2}\".", item.Id, item.ScaleSiteNumber, sameWaste.ScaleSiteNumber ) );
							continue;
						}

						Logger.Warn( LogSource, string.Format( "Replacing Waste Type \"{0}\" with \"{1}\" because the latter has more speicific ScaleSiteNumber \"{2}\".", sameWaste.Id, item.Id, item.ScaleSiteNumber ) );
					}
					else if( sameWaste.EffectiveDate != item.EffectiveDate )
					{
						// The new row replaces the kept one when the kept date is null or the new
						// date is equal or later. A null new date against a dated kept row is
						// ignored.
						if( sameWaste.EffectiveDate == null
								|| (item.EffectiveDate != null && item.EffectiveDate >= sameWaste.EffectiveDate ) )
						{
							Logger.Warn( LogSource, string.Format( "Replacing Waste Type \"{0}\" with \"{1}\" because the latter has more recent effective date.", sameWaste.Id, item.Id ) );
						}
						else
						{
							Logger.Warn ( LogSource, string.Format( "Ignoring Waste Type \"{0}\" because its effective date \"{1}\" is older than \"{2}\".", item.Id, item.EffectiveDate, sameWaste.EffectiveDate ) );
							continue;
						}
					}

					// Reached after a replacement decision, and also when site numbers and dates
					// are all equal, so the last duplicate read wins.
					wastes.Remove( sameWaste );
				}

				wastes.Add( item );
			}

			Logger.Info( LogSource, string.Format( "Downloaded {0} Waste Types from server.", wastes.Count ) );
			foreach( var item in wastes )
			{
				// Logs each kept waste type's rate to three decimals for troubleshooting price
				// issues.
				Logger.Info( LogSource, string.Format( "\t id=\"{0}\", rate={1:N3}, uom={2}", item.Id, item.BillingRate, item.BillingUnit ) );
			}

			return wastes;
		}

		/// <summary>
		/// Null dates count as effective. The comparison is against midnight today, so a value with
		/// a time later than midnight today does not count as effective until tomorrow.
		/// </summary>
		private static bool IsEffective( DateTime? date )
		{
			return !date.HasValue || date.Value <= DateTime.Today;
		}

		/// <summary>
		/// Turns each de-duplicated waste type into a site-level price. Customer number 0 marks the
		/// price as not customer-specific. This triggers the two server queries that GetWasteTypes
		/// makes.
		/// </summary>
		public List<BillingInfo> GetSiteMaterialPrices()
		{
			var result = new List<BillingInfo>();
			List<WasteType> wasteTypes = GetWasteTypes();
			foreach( var wt in wasteTypes )
			{
				BillingInfo item = new BillingInfo( BillingInfoSource.ScaleSite );
				item.CustomerNumber = 0;
				item.WasteType = wt.Code;
				item.ServiceFunction = wt.ServiceFunction;
				item.EffectiveDate = wt.EffectiveDate;
				item.ScaleSiteNumber = wt.ScaleSiteNumber;
				item.MinWeight = wt.MinWeight;
				item.BillingRate1 = wt.BillingRate;
				item.BillingUnit = wt.BillingUnit;
				item.AllowManualOverride = wt.AllowManualOverride;
				result.Add( item );
			}
			return result;
		}

		/// <summary>
		/// Case-insensitive mapping from the server's serv_function text. Both "int" and "internal"
		/// mean Internal, and anything unrecognised is Unknown. CreateWebApiRecord writes the
		/// lowercased enum name back, which this method maps in the same way.
		/// </summary>
		private TicketServiceFunction GetServiceFunction( string s )
		{
			switch( s.ToLower() )
			{
				case "in": return TicketServiceFunction.In;
				case "out": return TicketServiceFunction.Out;
				case "move": return TicketServiceFunction.Move;
				case "int": case "internal": return TicketServiceFunction.Internal;
				default: return TicketServiceFunction.Unknown;
			}
		}

		/// <summary>
		/// Shared by both customer price queries so that every column FillCustomerBillingInfo reads
		/// is returned.
		/// </summary>
		private static string CustMaterialMasterDisplayFilter
		{
			get { return "cust_number,site_number,waste_type,hauler_number,serv_function,minimum_weight,billing_rate,billing_unit,min_qty,max_qty,max_qty2,max_qty3,Billing_Rate2,Billing_Rate3,AllowManualPrice"; }
		}

		/// <summary>
		/// Copies one customer price row. A missing column logs a warning and stops filling at that
		/// point; callers still add the partially filled item. Conversion errors such as
		/// FormatException are not caught and propagate.
		/// </summary>
		private void FillCustomerBillingInfo( BillingInfo bi, ResultSet reader )
		{
			try
			{
				bi.CustomerNumber = Convert.ToDecimal( reader[ "cust_number" ] );
				bi.ScaleSiteNumber = Convert.ToInt16( reader[ "site_number" ] );
				bi.WasteType = Convert.ToString( reader[ "waste_type" ] );
				bi.HaulerNumber = Convert.ToDecimal( reader[ "hauler_number" ], _defaultCultureInfo );
				bi.ServiceFunction = GetServiceFunction( Convert.ToString( reader[ "serv_function" ] ) );
				bi.MinWeight = Convert.ToDecimal( reader[ "minimum_weight" ] );
				bi.BillingUnit = Convert.ToString( reader[ "billing_unit" ] );
				bi.BillingRate1 = Convert.ToDecimal( reader[ "billing_rate" ], _defaultCultureInfo );
				bi.MinQty = Convert.ToDecimal( reader[ "min_qty" ], _defaultCultureInfo );
				bi.MaxQty1 = Convert.ToDecimal( reader[ "max_qty" ], _defaultCultureInfo );
				bi.MaxQty2 = Convert.ToDecimal( reader[ "max_qty2" ], _defaultCultureInfo );
				bi.MaxQty3 = Convert.ToDecimal( reader[ "max_qty3" ], _defaultCultureInfo );
				bi.BillingRate2 = Convert.ToDecimal( reader[ "Billing_Rate2" ], _defaultCultureInfo );
				bi.BillingRate3 = Convert.ToDecimal( reader[ "Billing_Rate3" ], _defaultCultureInfo );
				bi.AllowManualOverride = Convert.ToBoolean( reader[ "AllowManualPrice" ] );
			}
			catch( KeyNotFoundException ex )
			{
				Logger.Warn( LogSource, string.Format( "Error occured when parsing billing info: {0}", ex.Message ) );
			}
		}

		/// <summary>
		/// Downloads all customer prices for the user's scale site plus those stored for site '0'.
		/// </summary>
		public List<BillingInfo> GetAllCustomerMaterialPrices()
		{
			EntitySchema entitySchema = GetEntitySchema( _entityPaths[ "CustMaterialMaster" ] );
			ApiQuery query = _api.CreateQuery( entitySchema );
			query.Query = string.Format( "(site_number='{0}' OR site_number='0')", _user.ScaleSiteNumber );
			query.Display = CustMaterialMasterDisplayFilter;
			ResultSet reader = ExecuteReader( query );

			var billings = new List<BillingInfo>();
			while( reader.Next() )
			{
				BillingInfo item = new BillingInfo( BillingInfoSource.Customer );
				FillCustomerBillingInfo( item, reader );
				billings.Add( item );
			}

			return billings;
		}

		public List<BillingInfo> GetCustomerMaterialPrice( Ticket ticket )
		{
			// Customer number 0 means no customer is attached, so an empty list is returned
			// without a server call.
			if( ticket == null ) throw new ArgumentNullException( "ticket" );

			decimal customerNumber = ticket.CustomerNumber;
			if( customerNumber == 0 )
				return new List<BillingInfo>();

			EntitySchema entitySchema = GetEntitySchema( _entityPaths[ "CustMaterialMaster" ] );
			ApiQuery query = _api.CreateQuery( entitySchema );
			query.Query = string.Format( "cust_number='{0}' AND (site_number='{1}' OR site_number='0')", customerNumber, _user.ScaleSiteNumber );
			query.Display = CustMaterialMasterDisplayFilter;
			ResultSet reader = ExecuteReader( query );

			var billings = new List<BillingInfo>();
			while( reader.Next() )
			{
				BillingInfo item = new BillingInfo( BillingInfoSource.Customer );
				FillCustomerBillingInfo( item, reader );
				billings.Add( item );
			}
			return billings;
		}

		/// <summary>
		/// Downloads vendors ordered by name. The classification text is upper-cased before
		/// matching, so "Hauler" and "HAULER" are treated alike. Unmatched values become Unknown.
		/// </summary>
		public List<Vendor> GetVendors()
		{
			EntitySchema entitySchema = GetEntitySchema( _entityPaths[ "Vendor" ] );
			ApiQuery query = _api.CreateQuery( entitySchema );
			query.Order.Add( new QueryOrder( "name" ) );
			query.Display = "vendor_no,name,classification";
			ResultSet reader = ExecuteReader( query );

			var vendors = new List<Vendor>();
			while( reader.Next() )
			{
				Vendor item = new Vendor();
				item.Id = Convert.ToString( reader[ "$id" ] );
				item.VendorNumber = Convert.ToDecimal( reader[ "vendor_no" ], _defaultCultureInfo );
				item.Name = Convert.ToString( reader[ "name" ] );
				string classification = Convert.ToString( reader[ "classification" ] ).ToUpper();
				if( classification == "TIPSITE" )
					item.Classification = VendorClassification.TipSite;
				else if( classification == "SUBLOC" )
					item.Classification = VendorClassification.SubLocation;
				else if( classification == "HAULER" )
					item.Classification = VendorClassification.Hauler;
				else if( classification == "DEPOT" )
					item.Classification = VendorClassification.Depot;
				else if( classification == "FUEL" )
					item.Classification = VendorClassification.FuelStation;
				else
					item.Classification = VendorClassification.Unknown;
				vendors.Add( item );
			}

			return vendors;
		}

		public List<VendorDisposalRate> GetVendorDisposalRates()
		{
			EntitySchema entitySchema = GetEntitySchema( _entityPaths[ "VendorDisposalRate" ] );
			ApiQuery query = _api.CreateQuery( entitySchema );
			// The always-true condition selects every row. Display is not set, so each column read
			// below is returned.
			query.Query = "1=1";
			ResultSet reader = ExecuteReader( query );

			var rates = new List<VendorDisposalRate>();
			while( reader.Next() )
			{
				VendorDisposalRate item = new VendorDisposalRate();
				item.Id = Convert.ToString( reader[ "$id" ] );
				item.VendorNumber = Convert.ToDecimal( reader[ "vendor_no" ], _defaultCultureInfo );
				item.WasteType = Convert.ToString( reader[ "waste_type" ] );
				item.Rate = Convert.ToDecimal( reader[ "tip_rate" ] );
				item.RateCharge = Convert.ToDecimal( reader[ "tip_rate_charge" ] );
				item.Description = Convert.ToString( reader[ "tip_rate_desc" ] );
				item.Rate2 = Convert.ToDecimal( reader[ "tip_rate2" ] );
				item.RateCharge2 = Convert.ToDecimal( reader[ "tip_rate_charge2" ] );
				item.Description2 = Convert.ToString( reader[ "tip_rate_desc2" ] );
				item.Rate3 = Convert.ToDecimal( reader[ "tip_rate3" ] );
				item.RateCharge3 = Convert.ToDecimal( reader[ "tip_rate_charge3" ] );
				item.Description3 = Convert.ToString( reader[ "tip_rate_desc3" ] );

				rates.Add( item );
			}

			return rates;
		}

		/// <summary>
		/// Maps one customer row. The branch title is looked up in the cached branch list. An empty
		/// cash_method means MFT and a blank cut_off_swt means Active. Other unrecognised payment
		/// or status values leave the Customer's existing values unchanged.
		/// </summary>
		private void FillCustomerData( Customer customer, ResultSet data )
		{
			customer.CustomerNumber = Convert.ToDecimal( data[ "cust_number" ], _defaultCultureInfo );
			customer.Name = Convert.ToString( data[ "name" ] );
			customer.AddressLine1 = Convert.ToString( data[ "address_1" ] );
			customer.AddressLine2 = Convert.ToString( data[ "address_2" ] );
			customer.Suburb = Convert.ToString( data[ "county" ] );
			customer.City = Convert.ToString( data[ "city" ] );
			customer.State = Convert.ToString( data[ "state" ] );
			customer.PostalCode = Convert.ToString( data[ "zip" ] );

			customer.BranchId = Convert.ToString( data[ "branch" ] );
			string customerBranchTitle = string.Empty;
			if( !string.IsNullOrEmpty( customer.BranchId ) )
			{
				// Loaded once from the repository on first use and then reused for every later
				// customer row.
				if( this.m_allBranches == null )
					this.m_allBranches = SessionRepository.GetBranches();

				Branch branch = m_allBranches.Find( e => e.Id == customer.BranchId );
				if( branch != null )
					customerBranchTitle = branch.Title;
			}
			customer.BranchTitle = customerBranchTitle;

			customer.PurchaseOrderNum = Convert.ToString( data[ "po_no" ] );

			string paymentMethod = Convert.ToString( data[ "cash_method" ] );
			if( string.IsNullOrEmpty( paymentMethod ) )
				customer.PaymentMethod = CustomerPaymentMethod.MFT;
			else if( paymentMethod.Equals( "Cash", StringComparison.InvariantCultureIgnoreCase ) )
				customer.PaymentMethod = CustomerPaymentMethod.Cash;
			else if( paymentMethod.Equals( "Cheque", StringComparison.InvariantCultureIgnoreCase ) )
				customer.PaymentMethod = CustomerPaymentMethod.Cheque;
			else if( paymentMethod.Equals( "DD", StringComparison.InvariantCultureIgnoreCase ) )
				customer.PaymentMethod = CustomerPaymentMethod.DirectDebit;
			else if( paymentMethod.Equals( "EFT", StringComparison.InvariantCultureIgnoreCase ) )
				customer.PaymentMethod = CustomerPaymentMethod.EFT;

			string cutOffStatus = Convert.ToString( data[ "cut_off_swt" ] );
			if( string.IsNullOrWhiteSpace( cutOffStatus ) )
				customer.Status = CustomerStatus.Active;
			else if( string.Equals( cutOffStatus, "C", StringComparison.OrdinalIgnoreCase ) )
				customer.Status = CustomerStatus.CreditHold;
			else if( string.Equals( cutOffStatus, "L", StringComparison.OrdinalIgnoreCase ) )
				customer.Status = CustomerStatus.Legal;
			else if( string.Equals( cutOffStatus, "N", StringComparison.OrdinalIgnoreCase ) )
				customer.Status = CustomerStatus.NonCustomer;
			else if( string.Equals( cutOffStatus, "T", StringComparison.OrdinalIgnoreCase ) )
				customer.Status = CustomerStatus.Terminated;

			customer.CreatedTime = Shared.GetSQLCompatibleDateTimeLocal( data[ "create_timestamp" ] );
			customer.LastUpdatedTime = Shared.GetSQLCompatibleDateTimeLocal( data[ "update_timestamp" ] );
		}

		/// <summary>
		/// Must list each column FillCustomerData reads. A column missing from here would be
		/// missing when the row is read.
		/// </summary>
		private static string CustomerQueryDisplayFilter
		{
			get { return "cust_number,branch,name,address_1,address_2,county,city,state,zip,cash_method,cut_off_swt,create_timestamp,update_timestamp,po_no"; }
		}

		/// <summary>
		/// Joins the ids of the current MyBranches with commas. An empty list gives "", which
		/// GetCustomers treats as no branch filter.
		/// </summary>
		private string GetMyBranchesIds()
		{
			var ids = new List<string>();
			foreach( var item in Program.InstallationSettings.MyBranches )
				ids.Add( item.Id );

			return string.Join( ",", ids );
		}

		/// <summary>
		/// Returns one page of customers. offset must be at least 0 and count from 1 to 1000.
		/// hasMore reports whether the server has further rows. Customer 0 is always excluded, and
		/// the page is limited to the user's branches plus customers with no branch.
		/// </summary>
		public List<Customer> GetCustomers( DateTime updatedAfter, int offset, int count, out bool hasMore )
		{
			if( offset < 0 )
			{
				throw new ArgumentOutOfRangeException( "offset" );
			}

			if( count <= 0 || count > 1000 )
			{
				throw new ArgumentOutOfRangeException( "count" );
			}

			string myBranchesIds = GetMyBranchesIds();

			Logger.Info( LogSource, string.Format( "GetCustomers: updatedAfter={0}, branchId=\"{1}\", offset={2}, count={3}", updatedAfter, myBranchesIds, offset, count ) );

			var customers = new List<Customer>();
			EntitySchema entitySchema = GetEntitySchema( _entityPaths[ "Customer" ] );
			ApiQuery query = _api.CreateQuery( entitySchema );

			string queryStr = "cust_number!=0";

			// DateTime.MinValue disables the timestamp filter and gives a full download. Otherwise
			// the "s" format sends times as yyyy-MM-ddTHH:mm:ss.
			if( updatedAfter > DateTime.MinValue )
			{
				queryStr += string.Format( " AND (create_timestamp > '{0}' OR update_timestamp > '{0}')", updatedAfter.ToString( "s" ) );
			}

			// branch id
			if( !string.IsNullOrEmpty( myBranchesIds ) )
			{
				// With branches "12" and "15", this appends " AND (branch=null OR branch='12' OR
				// branch='15')".
				queryStr += " AND (branch=null";
				foreach( Branch b in Program.InstallationSettings.MyBranches )
				{
					queryStr += string.Format( " OR branch='{0}'", b.Id );
				}
				queryStr += ")";
			}

			query.Query = queryStr;
			// Sorting by update, then create, timestamp gives each call the same ordering, so
			// consecutive offsets step through one sequence.
			query.Order.Add( new QueryOrder( "update_timestamp" ) );
			query.Order.Add( new QueryOrder( "create_timestamp" ) );
			query.Output = OutputFormat.JSON;
			query.Offset = offset;
			query.Count = count;
			query.Display = CustomerQueryDisplayFilter;
			ResultSet reader = ExecuteReader( query );

			while( reader.Next() )
			{
				Customer item = new Customer();
				FillCustomerData( item, reader );
				customers.Add( item );
			}

			hasMore = reader.HasMore;

			string begin = customers.Count > 0 ? customers[ 0 ].CustomerNumber.ToString() : "N/A";
			string end = customers.Count > 0 ? customers[ customers.Count - 1 ].CustomerNumber.ToString() : "N/A";
			Logger.Info( LogSource, string.Format( "GetCustomers: found {0} customers ({1} ... {2}), hasMore={3}", customers.Count, begin, end, hasMore ) );
			return customers;
		}

		/// <summary>
		/// Runs a customer query without paging, returning every row the server sends for the
		/// condition.
		/// </summary>
		private List<Customer> QueryCustomers( string queryStr )
		{
			Logger.Info( LogSource, string.Format( "FindCustomers, Query:{0}", queryStr ) );
			EntitySchema entitySchema = GetEntitySchema( _entityPaths[ "Customer" ] );
			ApiQuery query = _api.CreateQuery( entitySchema );
			query.Query = queryStr;
			query.Output = OutputFormat.JSON;
			query.Display = CustomerQueryDisplayFilter;
			ResultSet reader = ExecuteReader( query );

			var customers = new List<Customer>();
			while( reader.Next() )
			{
				Customer item = new Customer();
				FillCustomerData( item, reader );
				customers.Add( item );
			}

			Logger.Info( LogSource, string.Format( "FindCustomers returns {0} customers.", customers.Count ) );
			return customers;
		}

		/// <summary>
		/// Combines the given criteria with AND. A zero number and blank strings are skipped. For
		/// example, 1001 with address "High St" becomes "cust_number='1001' AND address_1 LIKE
		/// '%High St%'". No criteria returns an empty list without a server call.
		/// </summary>
		public List<Customer> FindCustomers( decimal custNum, string name, string addr )
		{
			var conditions = new List<string>();
			if( custNum != 0 )
				conditions.Add( string.Format( _defaultCultureInfo, "cust_number='{0}'", custNum ) );
			if( !string.IsNullOrWhiteSpace( name ) )
				conditions.Add( string.Format( "name LIKE '%{0}%'", GetEscapedString( name.Trim() ) ) );
			if( !string.IsNullOrWhiteSpace( addr ) )
				conditions.Add( string.Format( "address_1 LIKE '%{0}%'", GetEscapedString( addr.Trim() ) ) );

			if( conditions.Count == 0 )
				return new List<Customer>();

			return QueryCustomers( string.Join( " AND ", conditions ) );
		}

		public List<Customer> FindCustomers( List<decimal> custNumbers )
		{
			if( custNumbers == null || custNumbers.Count == 0 )
				return new List<Customer>();

			// Numbers are written unquoted with en-US formatting, so [5, 12.5] becomes
			// "cust_number IN (5,12.5)". A null or empty list returns an empty result.
			return QueryCustomers( string.Format( "cust_number IN ({0})", string.Join( ",", custNumbers.Select( e => e.ToString( _defaultCultureInfo ) ) ) ) );
		}

		public Customer GetCustomer( decimal custNum )
		{
			// Returns the first match, or null when the number is unknown.
			return QueryCustomers( string.Format( _defaultCultureInfo, "cust_number='{0}'", custNum ) ).FirstOrDefault();
		}

		/// <summary>
		/// Maps one ticket row and returns false when ticket_status is not C, O, I, A or R.
		/// GetTickets then drops the row, so tickets with other codes, such as "D", are never
		/// returned. Fields assigned before the status check are discarded with the ticket.
		/// </summary>
		private bool FillTicketData( Ticket ticket, ResultSet reader )
		{				
			// Direct cast, so "$id" must come back as a string or null.
			ticket.IdFromServer = (string)reader[ "$id" ];
			ticket.TruckNumber = Convert.ToString( reader[ "hauler_truck_no" ] );
			ticket.ContainerType = Convert.ToString( reader[ "hauler_container_type" ] );
			ticket.HaulerNumber = Convert.ToDecimal( reader[ "hauler_number" ] );
			ticket.WasteType = Convert.ToString( reader[ "waste_type" ] );
			ticket.SubLocationId = Convert.ToString( reader[ "tip_sub_loc_no" ] );
			ticket.Comment = Convert.ToString( reader[ "comment" ] );
			ticket.ScaleSiteNumber = Convert.ToInt32( reader[ "scale_site_number" ] );
			ticket.TicketNumber = Convert.ToString( reader[ "ticket_number" ] );
			ticket.MasterTicketNumber = Convert.ToString( reader[ "MasterTicketNumber" ] );
			ticket.GenerationTime = Shared.GetSQLCompatibleDateTimeLocal( reader[ "ticket_date" ] );

			// create_time holds seconds since midnight of ticket_date. For example, 48600 adds
			// 13:30:00. Zero or negative values leave the date's own time. CreateWebApiRecord
			// writes the same split.
			int createTime = Convert.ToInt32( reader[ "create_time" ] );
			if( createTime > 0 )
			{
				ticket.GenerationTime = ticket.GenerationTime + new TimeSpan( 0, 0, createTime );
			}

			ticket.UpdateTimeStamp = Shared.GetSQLCompatibleDateTimeLocal( reader[ "update_timestamp" ] );
			ticket.ServiceFunction = GetServiceFunction( Convert.ToString( reader[ "serv_function" ] ) );
			ticket.WasteFlowNumber = Convert.ToString( reader[ "waste_flow_number" ] );
			ticket.InvoiceNumber = Convert.ToString( reader[ "invoice_no" ] );
			ticket.InvoiceDate = Shared.GetSQLCompatibleDateTimeLocal( reader[ "invoice_date" ] );
			ticket.PrintPreviewed = Convert.ToBoolean( reader[ "preview" ] );
			ticket.PONumber = Convert.ToString( reader[ "po_no" ] );

			// ticket status
			string status = Convert.ToString( reader[ "ticket_status" ] ).ToUpper();
			switch( status )
			{
				case "C": ticket.Status = TicketStatus.Completed; break;
				case "O": ticket.Status = TicketStatus.Open; break;
				case "I": ticket.Status = TicketStatus.Invoiced; break;
				case "A": ticket.Status = TicketStatus.AcceptedBySpotter; break;
				case "R": ticket.Status = TicketStatus.RejectedBySpotter; break;
				default: return false;
			}

			// weights	
			string uom = Convert.ToString( reader[ "billing_unit" ] );
			// The server stores a gross/tare pair plus a time and a source code for each weight.
			// For In tickets gross is the weight in and tare the weight out. For Out tickets the
			// pair is swapped. Move, Internal and Unknown tickets get no weights here.
			float weightIn = Convert.ToSingle( reader[ "gross_weight_1" ] );
			float weightOut = Convert.ToSingle( reader[ "tare_weight_1" ] );
			DateTime? weightInTime  = Shared.GetSQLCompatibleDateTimeLocal( reader[ "gross_wgt_time" ] );
			DateTime? weightOutTime = Shared.GetSQLCompatibleDateTimeLocal( reader[ "tare_wgt_time" ] );
			TicketWeightSource weightInSource = GetWeightSource( reader[ "gross_weight_2" ] );
			TicketWeightSource weightOutSource = GetWeightSource( reader[ "tare_weight_2" ] );
			if( ticket.ServiceFunction == TicketServiceFunction.In )
			{
				ticket.WeightIn = GetWeight( weightIn, uom );
				ticket.WeightInTime = weightInTime;
				ticket.WeightOut = GetWeight( weightOut, uom );
				ticket.WeightOutTime = weightOutTime;
				ticket.WeightInSource = weightInSource;
				ticket.WeightOutSource = weightOutSource;
			}
			else if( ticket.ServiceFunction == TicketServiceFunction.Out )
			{
				ticket.WeightOut = GetWeight( weightIn, uom );
				ticket.WeightOutTime = weightInTime;
				ticket.WeightIn = GetWeight( weightOut, uom );
				ticket.WeightInTime = weightOutTime;
				ticket.WeightOutSource = weightInSource;
				ticket.WeightInSource = weightOutSource;
			}

			// billing info
			ticket.CustomerNumber = Convert.ToDecimal( reader[ "cust_number" ], _defaultCultureInfo );
			string reference = Convert.ToString( reader[ "Reference" ] ).Trim();
			// A Reference containing the separator marks a route-summary ticket, whose id is taken
			// from TempReference. Any other reference is a booking number. If TempReference is
			// empty, ReferenceType still becomes Booking.
			if( !string.IsNullOrEmpty( reference ) && reference.Contains( RouteSumValueSeparator ) )
			{
				ticket.RouteSumId = Convert.ToString( reader[ "TempReference" ] ).Trim();
				ticket.BookingNum = string.Empty;
			}
			else
			{
				ticket.RouteSumId = string.Empty;
				ticket.BookingNum = reference;
			}
			ticket.ReferenceType = string.IsNullOrEmpty( ticket.RouteSumId ) ? TicketReferenceType.Booking : TicketReferenceType.RouteSummary;
			ticket.BillingRateOverriden = Convert.ToBoolean( reader[ "ManualPrice" ] );
			ticket.BillingRate = Convert.ToDecimal( reader[ "billing_rate" ], _defaultCultureInfo );
			ticket.BillingUnit = Convert.ToString( reader[ "billing_unit" ] );
			ticket.BillingMinWeight = Convert.ToDecimal( reader[ "minimum_weight" ], _defaultCultureInfo );
			ticket.TotalChargeExcTax = Convert.ToDecimal( reader[ "total_chgs" ], _defaultCultureInfo );
			ticket.PaidBy = Convert.ToString( reader[ "paid_by" ] );
			ticket.PaymentAmount = Convert.ToDecimal( reader[ "payment" ], _defaultCultureInfo );
			ticket.CashPayment = Convert.ToDecimal( reader[ "CashPayment" ], _defaultCultureInfo );
			ticket.CardPayment = Convert.ToDecimal( reader[ "CardPayment" ], _defaultCultureInfo );
			ticket.VoucherPayment = Convert.ToDecimal( reader[ "VoucherPayment" ], _defaultCultureInfo );
			decimal landfillTaxRate = Convert.ToDecimal( reader[ "landfill_tax_rate" ], _defaultCultureInfo );
			// Zero means the ticket has no rate of its own, so the session's invoice tax rate is
			// used. This needs Login to have set _currentSession.
			if( landfillTaxRate == 0 )
				ticket.TaxRate = _currentSession.InvoiceSetting.TaxRate;
			else
				ticket.TaxRate = landfillTaxRate;

			// BillingUnitType is read after BillingUnit has been assigned above. Volume tickets
			// keep their volume in gross_weight_2, the same column weight tickets use for the
			// gross weight source. CreateWebApiRecord mirrors this.
			if( ticket.BillingUnitType == TicketBillingType.Quantity )
			{
				ticket.Quantity = Convert.ToInt32( reader[ "misc_qty" ] );
			}
			else if( ticket.BillingUnitType == TicketBillingType.Volume )
			{
				ticket.VolumeAmount = Convert.ToDecimal( reader[ "gross_weight_2" ] );
			}

			// Pictures are listed in the images feild as a json array
			string imageJsonStr = Convert.ToString( reader[ "images" ] );
			ParseTicketImages( ticket, imageJsonStr );

			// receipts
			ticket.Receipts           = Convert.ToString( reader[ "check_number" ] );

			return true;
		}

		/// <summary>
		/// Only when the server sends a non-empty image array are the locally stored photos for the
		/// ticket attached first. One Photo per server entry follows, each saved to PhotoRepository
		/// with the current UTC download time. Invalid JSON makes JArray.Parse throw, which stops
		/// the ticket download.
		/// </summary>
		private void ParseTicketImages( Ticket ticket, string imgJson )
		{
			if( string.IsNullOrEmpty( imgJson ) )
				return;

			var imgs = JArray.Parse( imgJson );
			if( imgs.Count == 0 )
				return;

			var localImages = PhotoRepository.GetByTicketNumber( ticket.TicketNumber );
			if( localImages != null && localImages.Count > 0 )
			{
				ticket.Photos.AddRange( localImages );
			}

			foreach( var child in imgs )
			{
				Photo photo = new Photo();
				photo.TicketNumber = ticket.TicketNumber;
				photo.DownloadLink = Convert.ToString( child[ "DownloadLink" ] );
				photo.FileName = Convert.ToString( child[ "DocName" ] );
				photo.Description = Convert.ToString( child[ "Comment" ] );
				photo.Sync.DownloadTimeUTC = DateTime.UtcNow;

				ticket.Photos.Add( photo );
				Logger.Info( LogSource, string.Format( "Ticket #'{0}': Photo with file name '{1}' added.", ticket.TicketNumber, photo.FileName ) );
				PhotoRepository.Save( photo );
			}
		}

		/// <summary>
		/// Maps the integer source code written by CreateWebApiRecord. Null, or any code other than
		/// ManualInput or TruckTareWeight, becomes ScaleIndicator.
		/// </summary>
		private TicketWeightSource GetWeightSource( object value )
		{
			if( value == null )
				return TicketWeightSource.ScaleIndicator;

			int src = Convert.ToInt32( value );
			if( src == (int)TicketWeightSource.ManualInput )
				return TicketWeightSource.ManualInput;
			if( src == (int)TicketWeightSource.TruckTareWeight )
				return TicketWeightSource.TruckTareWeight;

			return TicketWeightSource.ScaleIndicator;
		}

		/// <summary>
		/// Must contain every column FillTicketData reads. "images" is also expanded by both ticket
		/// queries so it arrives as the JSON list ParseTicketImages expects.
		/// </summary>
		private static string TicketQueryDisplayFilter
		{  
			get { return "hauler_truck_no,hauler_container_type,hauler_number,waste_type,tip_sub_loc_no,comment,scale_site_number,ticket_number,create_time,ticket_date,update_timestamp,serv_function,waste_flow_number,invoice_no,invoice_date,preview,ticket_status,billing_unit,gross_weight_1,tare_weight_1,gross_wgt_time,tare_wgt_time,gross_weight_2,tare_weight_2,cust_number,Reference,TempReference,billing_rate,billing_unit,minimum_weight,total_chgs,paid_by,landfill_tax_rate,payment,CashPayment,CardPayment,VoucherPayment,misc_qty,gross_weight_2,po_no,MasterTicketNumber,SubTicketsList,ManualPrice,images,check_number"; }
		}

		/// <summary>
		/// Fetches specific tickets at the installation's scale site. The numbers are inserted
		/// unquoted, so {"100","101"} becomes "ticket_number IN (100, 101)". An empty array returns
		/// without a server call.
		/// </summary>
		public List<Ticket> GetTickets( string[] ticketNumbers )
		{
			List<Ticket> result = new List<Ticket>();
			if( ticketNumbers.Length == 0 )
				return result;

			string numbers = string.Join( ", ", ticketNumbers );
			Logger.Info( LogSource, string.Format( "FindTickets, ticketNumbers:{0}", numbers ) );
			EntitySchema entitySchema = GetEntitySchema( _entityPaths[ "TicketMaster" ] );
			ApiQuery query = _api.CreateQuery( entitySchema );
			string queryStr = string.Format( "scale_site_number='{0}'", Program.InstallationSettings.ScaleSiteNumber );
			queryStr += string.Format( " AND ticket_number IN ({0})", numbers );
			Logger.Info( LogSource, string.Format( "FindTickets, Query:{0}", queryStr ) );
			query.Query = queryStr;
			query.Display = TicketQueryDisplayFilter;
			query.Output = OutputFormat.XML;
			query.Expand.Add( "images" );
			ResultSet reader = ExecuteReader( query );

			while( reader.Next() )
			{
				Ticket t = new Ticket();
				if( FillTicketData( t, reader ) )
				{
					t.AppendLog( LogType.Info, "Downloaded from server." );
					result.Add( t );
				}
			}

			Logger.Info( LogSource, string.Format( "FindTickets returns {0} tickets.", result.Count ) );
			return result;
		}

		/// <summary>
		/// Gets the tickets of this scale site that were updated on the server after the given time.
		/// </summary>
		public List<Ticket> GetTickets( DateTime updatedAfter )
		{
			// Only the query execution is timed. The watch is reset before the rows are mapped.
			Stopwatch watch = new Stopwatch();
			watch.Start();
			Logger.Info( LogSource, string.Format( "FindTickets, updatedAfter:{0}", updatedAfter ) );
			EntitySchema entitySchema = GetEntitySchema( _entityPaths[ "TicketMaster" ] );
			ApiQuery query = _api.CreateQuery( entitySchema );
			string queryStr = string.Format( "scale_site_number='{0}'", Program.InstallationSettings.ScaleSiteNumber );
			// With DisplayTicketsUpdatedInDays = 7, only tickets dated from seven days before
			// today onward are fetched, however old updatedAfter is.
			DateTime earliestTicket = DateTime.Today.AddDays( -Program.Settings.DisplayTicketsUpdatedInDays );
			queryStr += string.Format( " AND (ticket_date>='{0:yyyy-MM-dd}')", earliestTicket );
			// The time is sent to the millisecond, for example "...T14:05:09.042". Tickets updated
			// within the same second as updatedAfter are therefore not fetched again.
			queryStr += string.Format( " AND (update_timestamp>'{0:s}.{1:000}')", updatedAfter, updatedAfter.Millisecond );

			Logger.Info( LogSource, string.Format( "FindTickets, Query:{0}", queryStr ) );
			query.Query = queryStr;
			query.Display = TicketQueryDisplayFilter;
			query.Output = OutputFormat.XML;
			query.Expand.Add( "images" );

			List<Ticket> result = new List<Ticket>();
			ResultSet reader = ExecuteReader( query );
			Logger.Info( LogSource, string.Format( "Downloaded tickets took {0} ms", watch.ElapsedMilliseconds ) );
			watch.Reset();
			while( reader.Next() )
			{
				Ticket t = new Ticket();
				if( FillTicketData( t, reader ) )
				{
					t.AppendLog( LogType.Info, "Downloaded from server." );
					result.Add( t );
				}
			}

			Logger.Info( LogSource, string.Format( "FindTickets returns {0} tickets.", result.Count ) );
			return result;
		}

		/// <summary>
		/// Formats the amount as text and lets WeightData.TryParse combine it with the unit. Its
		/// success flag is not consulted.
		/// </summary>
		private GenLib.Periphery.Scale.WeightData GetWeight( object amount, string uom )
		{
			GenLib.Periphery.Scale.WeightData weight;
			GenLib.Periphery.Scale.WeightData.TryParse( Convert.ToString( amount ), uom, out weight );
			return weight;
		}

		/// <summary>
		/// The reverse of the mapping in FillTicketData. New and Open both send "O", Deleted sends
		/// "D", and any other status sends an empty string.
		/// </summary>
		private string GetTicketStatus( TicketStatus status )
		{
			string code = string.Empty;
			switch( status )
			{
				case TicketStatus.New:
				case TicketStatus.Open:
					code = "O";
					break;
				case TicketStatus.Completed:
					code = "C";
					break;
				case TicketStatus.Invoiced:
					code = "I";
					break;
				case TicketStatus.Deleted:
					code = "D";
					break;
				case TicketStatus.AcceptedBySpotter:
					code = "A";
					break;
				case TicketStatus.RejectedBySpotter:
					code = "R";
					break;
			}
			return code;
		}

		/// <summary>
		/// FillTicketData uses this to recognise a route-summary reference.
		/// </summary>
		const string RouteSumValueSeparator =  "|";

		/// <summary>
		/// Builds one server record from a ticket. A known IdFromServer makes it an update record,
		/// with "$id" and update_user_id; otherwise it is a create record with create_user_id. Only
		/// the fields for the ticket's billing type are included.
		/// </summary>
		private Record CreateWebApiRecord( Ticket ticket )
		{
			Record r = new Record();

			if( !string.IsNullOrEmpty( ticket.IdFromServer ) )
			{
				r.Add( "$id", ticket.IdFromServer );
				r.Add( "update_user_id", _user.UserName );
			}
			else
			{
				r.Add( "create_user_id", _user.UserName );
			}

			if( !string.IsNullOrEmpty( ticket.TicketNumber ) ) r.Add( "ticket_number", ticket.TicketNumber );

			// A sub-ticket names its master. A master instead lists its sub-ticket numbers
			// comma-separated. A ticket never sends both.
			if( !string.IsNullOrEmpty( ticket.MasterTicketNumber ) )
			{
				r.Add( "MasterTicketNumber", ticket.MasterTicketNumber );
			}
			else if( ticket.SubTickets.Count > 0 )
			{
				var subTicketNumbers = new List<string>();
				foreach( Ticket sub in ticket.SubTickets )
				{
					subTicketNumbers.Add( sub.TicketNumber );
				}
				r.Add( "SubTicketsList", string.Join( ",", subTicketNumbers ) );
			}
			r.Add( "ticket_status", GetTicketStatus( ticket.Status ) );

			if( ticket.GenerationTime.HasValue )
			{
				// The Kind is cleared before the date and the seconds since midnight are taken.
				// For example, 13:30:00 sends that date with create_time 48600.
				DateTime time = DateTime.SpecifyKind( ticket.GenerationTime.Value, DateTimeKind.Unspecified );
				r.Add( "ticket_date", time.Date );
				r.Add( "create_time", (int)time.TimeOfDay.TotalSeconds );
			}
			r.Add( "scale_site_number", ticket.ScaleSiteNumber );
			r.Add( "site_number", ticket.SiteNumber );
			// Route-summary tickets send RouteSumId as the Reference with customer 0.
			// FillTicketData later tells the two kinds apart by the separator in Reference.
			if( ticket.ReferenceType == TicketReferenceType.Booking )
			{
				r.Add( "Reference", ticket.BookingNum );
				r.Add( "cust_number", ticket.CustomerNumber );
			}
			else
			{
				r.Add( "Reference", ticket.RouteSumId );
				r.Add( "cust_number", 0 );
			}
			r.Add( "waste_type", ticket.WasteType );
			r.Add( "tip_sub_loc_no", ticket.SubLocationId );
			r.Add( "hauler_truck_no", ticket.TruckNumber );
			r.Add( "hauler_container_type", ticket.ContainerType );
			// Up to three decimals with no trailing zeros: 12.5 is sent as "12.5" and 7 as "7".
			r.Add( "hauler_number", ticket.HaulerNumber.ToString( "0.###" ) );
			if( ticket.ServiceFunction != TicketServiceFunction.Unknown )
			{
				// Sends the lowercased enum name, such as "in" or "internal", which
				// GetServiceFunction maps back. Unknown is omitted.
				r.Add( "serv_function", ticket.ServiceFunction.ToString().ToLower() );
			}
			r.Add( "comment", ticket.Comment );
			r.Add( "waste_flow_number", ticket.WasteFlowNumber );

			// weights
			if( ticket.BillingUnitType == TicketBillingType.Weight )
			{
				DateTime? grossTime = ticket.WeightGrossTime;
				DateTime? tareTime = ticket.WeightTareTime;
				r.Add( "gross_weight_1", ticket.WeightGross.Amount );
				r.Add( "tare_weight_1", ticket.WeightTare.Amount );
				if( grossTime.HasValue )
					r.Add( "gross_wgt_time", grossTime.Value.ToLocalTime() );
				if( tareTime.HasValue )
					r.Add( "tare_wgt_time", tareTime.Value.ToLocalTime() );
				// The source enum is sent as its integer text, which GetWeightSource reads back.
				r.Add( "gross_weight_2", ((int)ticket.WeightGrossSource).ToString() );
				r.Add( "tare_weight_2", ((int)ticket.WeightTareSource).ToString() );
				r.Add( "tonnage_1", ticket.WeightNet.Amount );
				r.Add( "minimum_weight", ticket.BillingMinWeight );
			}
			else if( ticket.BillingUnitType == TicketBillingType.Quantity )
			{
				r.Add( "misc_qty", ticket.Quantity );
			}
			else if( ticket.BillingUnitType == TicketBillingType.Volume )
			{
				r.Add( "gross_weight_2", ticket.VolumeAmount );
			}

			r.Add( "ManualPrice", ticket.BillingRateOverriden );
			r.Add( "billing_rate", ticket.BillingRate );
			r.Add( "billing_unit", ticket.BillingUnit );
			r.Add( "total_chgs", ticket.TotalChargeExcTax );
			r.Add( "landfill_tax_rate", ticket.TaxRate );
			r.Add( "payment", ticket.PaymentAmount );
			r.Add( "CashPayment", ticket.CashPayment );
			r.Add( "CardPayment", ticket.CardPayment );
			r.Add( "VoucherPayment", ticket.VoucherPayment );
			r.Add( "po_no", ticket.PONumber );
			r.Add( "check_number", ticket.Receipts );
			return r;
		}

		/// <summary>
		/// newlyCreated = true: return a RecordSet which contains records to add; otherwise, return the records to update
		/// </summary>
		private RecordSet GetWebApiRecordSet( Ticket ticket, bool newlyCreated )
		{
			RecordSet set = new RecordSet();

			if( ticket.Sync.IsNewlyCreated == newlyCreated )
			{
				set.Add( CreateWebApiRecord( ticket ) );
			}
			foreach( Ticket t in ticket.SubTickets )
			{
				if( t.Sync.IsNewlyCreated == newlyCreated )
					set.Add( CreateWebApiRecord( t ) );
			}
			return set;
		}

		/// <summary>
		/// Sends the newly created master and sub-tickets in one create request, then copies the
		/// returned ids onto them. An empty set returns without a request. API errors are rethrown
		/// as ApplicationException with field details; other exceptions propagate.
		/// </summary>
		public void CreateTicket( Ticket ticket )
		{
			Logger.Info( LogSource, string.Format( "Uploading new ticket: {0}", ticket ) );
			RecordSet set = GetWebApiRecordSet( ticket, true );
			if( set.Count == 0 ) { return; }
			StringCollection result = null;
			try
			{
				EntitySchema entitySchema = GetEntitySchema( _entityPaths[ "TicketMaster" ] );
				result = _api.CreateCreate( entitySchema, set ).Execute();
			}
			catch( ApiException ex )
			{
				CrashReporter.TrackEvent( string.Format( "CreateTicket failed: {0}", ex.Message ) );
				throw new ApplicationException( GetDetailErrorMessage( ex ), ex );
			}
			
			SaveIdFromServerToTicket( result, ticket );

			CrashReporter.TrackEvent( "CreateTicket succ" );
		}

		// UploadTicketServerReply returns string like "9600" or "9600|LF000023607", the former one is the generated "id", the latter one is the generated "ticket number".
		private void SaveIdFromServerToTicket( StringCollection result, Ticket ticket )
		{
			foreach( string reply in result )
			{
				Logger.Info( LogSource, string.Format( "Upload result: {0}", reply ) );
				if( string.IsNullOrEmpty( reply ) )
					continue;

				string[] values = reply.Split( '|' );
				string ticketNum = string.Empty;
				if( values.Length >= 2 )
				{
					ticketNum = values[ 1 ]; // id|ticket_number
				}
				else if( values.Length == 1 )
				{
					ticketNum = values[ 0 ]; // ticket_number
				}

				if( string.IsNullOrEmpty( ticketNum ) )
					continue;

				if( ticketNum == ticket.TicketNumber )
				{
					ticket.IdFromServer = reply;
					Logger.Info( LogSource, string.Format( "Saving id from server to ticket: {0}", reply ) );
				}
				else
				{
					Ticket subTicket = ticket.SubTickets.Find( delegate( Ticket e ) { return e.TicketNumber == ticketNum; } );
					if( subTicket != null )
					{
						subTicket.IdFromServer = reply;
						Logger.Info( LogSource, string.Format( "Saving id from server to sub-ticket: {0}", reply ) );
					}
				}
			}
		}

		/// <summary>
		/// Sends existing master and sub-ticket records as one update. If any sub-ticket is newly
		/// created, it then calls CreateTicket, which sends those separately. When nothing needs
		/// updating, it returns before that step, so new sub-tickets are not created here.
		/// </summary>
		public void UpdateTicket( Ticket ticket )
		{
			Logger.Info( LogSource, string.Format( "Uploading ticket: {0}", ticket ) );
			RecordSet set = GetWebApiRecordSet( ticket, false );
			if( set.Count == 0 )
			{
				return;
			}

			EntitySchema entitySchema = GetEntitySchema( _entityPaths[ "TicketMaster" ] );
			ApiUpdate request = _api.CreateUpdate( entitySchema, set );
			try
			{
				request.Execute();
			}
			catch( ApiException ex )
			{
				string error = GetDetailErrorMessage( ex );
				CrashReporter.TrackEvent( string.Format( "UpdateTicket failed: {0}", error ) );
				throw new ApplicationException( error, ex );
			}

			CrashReporter.TrackEvent( "UpdateTicket succ" );

			// WebApi update bug: if there are sub-tickets, it will combine the fixed update data with the first newly added sub-ticket's name and date fields! 
			// so here it is - using the CREATE as well.
			var newlyCreatedSubTickets = ticket.SubTickets.FindAll( e => e.Sync.IsNewlyCreated );
			if( newlyCreatedSubTickets != null && newlyCreatedSubTickets.Count > 0 )
			{
				Logger.Info( LogSource, string.Format( "Using CREATE as well because of it has newly created sub-ticket(s).", newlyCreatedSubTickets.Count ) );
				CreateTicket( ticket );
			}
		}

		/// <summary>
		/// Appends each field error as "field:error; ", or "error; " with no field, after the
		/// exception message. For example, "Save failed" with errors (waste_type, required) and
		/// ("", bad) gives "Save failed: waste_type:required; bad; ". With no details, only the
		/// message is returned.
		/// </summary>
		private string GetDetailErrorMessage( ApiException ex )
		{
			string errDetails = string.Empty;
			if( ex.Errors != null && ex.Errors.Count > 0 )
			{
				foreach( var err in ex.Errors )
				{
					foreach( var e in err.Errors )
					{
						string detail = string.Format( "{0}{1}", !string.IsNullOrWhiteSpace( e.Field ) ? e.Field + ":" : string.Empty, e.Error );
						if( !string.IsNullOrWhiteSpace( detail ) )
							errDetails += detail + "; ";
					}
				}
			}

			if( !string.IsNullOrWhiteSpace( errDetails ) )
				errDetails = string.Join( ": ", ex.Message, errDetails );
			else
				errDetails = ex.Message;

			return errDetails;
		}

		public void DeleteTicket( Ticket ticket )
		{
		}

		/// <summary>
		/// Stamps the local modified time before uploading, even if the upload then fails. It then
		/// sends the photo to one of two destinations depending on
		/// Program.Settings.UploadImageToAzure.
		/// </summary>
		public void CreateTicketPhoto( Ticket ticket, Photo photo )
		{
			Logger.Info( LogSource, string.Format( "Uploading ticket ({0}) photo {1}", ticket.TicketNumber, photo.FileName ) );
			photo.Sync.LocalModifiedTimeUTC = DateTime.UtcNow;

			if( Program.Settings.UploadImageToAzure )
			{
				DoUploadPhotoToAzure( ticket, photo );
			}
			else
			{
				DoUploadPhotoToWastedge( ticket, photo );
			}
		}

		private void DoUploadPhotoToAzure( Ticket ticket, Photo photo )
		{
			Logger.Info( LogSource, string.Format( "Uploading file \"{0}\" to Azure server...", photo.FileName ) );

			// The link id is "{scale site}-{ticket number}", for example 3 and "1234" give
			// "3-1234". The same format is used by the other upload path.
			var uploader = new AzureFileStorageLib.FileUploader( _api, AzureFileStorageLib.LinkToDestination.WeighBridge, string.Format( "{0}-{1}", ticket.ScaleSiteNumber, ticket.TicketNumber ), Path.Combine( CurrentSession.AttachmentFileFolder, photo.FileName ) );
			uploader.CreateDateTime = photo.GenerationTimeUTC;
			uploader.MimeType = "image/jpeg";
			uploader.Description = photo.Description;
			// Blocks until the upload finishes. A fault in the task surfaces as an
			// AggregateException from Wait.
			uploader.UploadAsync().Wait();
			string errorMessage = uploader.Result.Error;
			if( !string.IsNullOrEmpty( errorMessage ) )
			{
				if( uploader.Result.IsCriticalError )
					errorMessage = string.Format( "{0}: {1}", SyncInfo.CriticalErrorPrefix, errorMessage );
				CrashReporter.TrackEvent( "UploadPhotoToAzure failed" );
				throw new ApplicationException( string.Format( "Failed to upload photo \"{0}\": {1}", photo.FileName, errorMessage ) );
			}

			photo.IdFromServer = uploader.Result.LinkIdFromServer;
			Logger.Info( LogSource, string.Format( "Upload succ: {0}, IdFromServer:'{1}'.", photo.FileName, photo.IdFromServer ) );
			CrashReporter.TrackEvent( "UploadPhotoToAzure succ" );
		}

		/// <summary>
		/// Reads the whole file into memory and posts it base64-encoded to a custom upload action.
		/// Read errors are logged and rethrown. An empty file returns without error and leaves
		/// IdFromServer unchanged. Server, web and API errors become an ApplicationException.
		/// </summary>
		private void DoUploadPhotoToWastedge( Ticket ticket, Photo photo )
		{
			Logger.Info( LogSource, string.Format( "Uploading file \"{0}\" to Wastedge server...", photo.FileName ) );
			string filePath = Path.Combine( CurrentSession.AttachmentFileFolder, photo.FileName );
			byte[] content = null;
			try
			{
				using( var fsSource = new FileStream( filePath, FileMode.Open ) )
				using( var memoryStream = new MemoryStream() )
				{
					fsSource.CopyTo( memoryStream );
					content = memoryStream.ToArray();
				}
				Logger.Info( LogSource, string.Format( "File size: {0:#,###.##} Bytes", content.Length ) );
			}
			catch( IOException ex )
			{
				Logger.Error( LogSource, string.Format( "Error when reading file: {0}", ex.Message ) );
				CrashReporter.TrackEvent( "UploadPhotoToWastedge read file failed" );
				throw;
			}

			if( content == null || content.Length == 0 )
			{
				Logger.Error( LogSource, "File size is 0. Nothing to upload." );
				return;	
			}

			var json = new JObject();
			json[ "linkID" ] = string.Format( "{0}-{1}", ticket.ScaleSiteNumber, ticket.TicketNumber );
			json[ "linkTo" ] = "WeighBridge";
			// Day-first format. The '/' in a custom .NET format string is replaced by the current
			// culture's date separator.
			json[ "createDatetime" ] = photo.GenerationTimeUTC.ToString( "dd/MM/yyyy HH:mm:ss" );
			json[ "mimeType" ] = "image";
			json[ "fileName" ] = photo.FileName;
			json[ "description" ] = photo.Description;
			json[ "content" ] = Convert.ToBase64String( content );

			string errorMessage = null;
			try
			{
				string jsonStr = _api.ExecuteRaw( "actions/upload_file", string.Empty, "POST", json.ToString() );
				JObject result = (JObject)ParseJson( jsonStr );
				string error = Convert.ToString( result[ "error" ] );
				if( !string.IsNullOrEmpty( error ) )
				{
					// An error reported in the server's reply is always marked critical. Transport
					// and API errors below are not.
					errorMessage = string.Format( "{0}: {1}", SyncInfo.CriticalErrorPrefix, error );
				}
				else
				{
					photo.IdFromServer = Convert.ToString( result[ "linkID" ] );
				}
			}
			catch( System.Net.WebException ex )
			{
				errorMessage = ex.Message;
			}
			catch( ApiException ex )
			{
				errorMessage = GetDetailErrorMessage( ex );
			}
			catch( ApplicationException ex )
			{
				errorMessage = ex.Message;
			}

			if( errorMessage != null )
			{
				Logger.Error( LogSource, string.Format( "Failed to upload file {0}: {1}", photo.FileName, errorMessage ) );
				CrashReporter.TrackEvent( "UploadPhotoToWastedge failed" );
				throw new ApplicationException( errorMessage );
			}

			Logger.Info( LogSource, string.Format( "Upload succ: {0}, IdFromServer:'{1}'.", photo.FileName, photo.IdFromServer ) );
			CrashReporter.TrackEvent( "UploadPhotoToWastedge succ" );
		}

		/// <summary>
		/// Maps one vehicle row. Disabled is true only when the text equals "true" ignoring case.
		/// </summary>
		private void FillTruckData( Truck item, ResultSet reader )
		{
			item.TruckNumber = Convert.ToString( reader[ "truck_no" ] );
			item.PlateNumber = Convert.ToString( reader[ "plate_no" ] );
			item.MdtSerialNum = Convert.ToString( reader[ "MDTserial" ] );
			item.Class = Convert.ToString( reader[ "class" ] );
			item.CertifiedWasteTypes = Convert.ToString( reader[ "cert_waste_type" ] );
			item.ContainerTypes = Convert.ToString( reader[ "container_type" ] );
			item.TareWeightInKg = Convert.ToDecimal( reader[ "tare_wgt_1" ] );
			item.TareWeightDate = Shared.GetSQLCompatibleDateTimeLocal( reader[ "tare_date_1" ] );
			item.TareWeightExpiryDate = Shared.GetSQLCompatibleDateTimeLocal( reader[ "tare_expiry" ] );
			item.CustomerNumber = Convert.ToDecimal( reader[ "cust_number" ] );
			item.MaximumWeight = Convert.ToDecimal( reader[ "MaximumWeight" ] );
			item.Disabled = Convert.ToString( reader[ "Disabled" ] ).ToLower() == "true";
		}

		/// <summary>
		/// Pages through every truck with no filter or explicit ordering. It applies the same
		/// offset and count rules as GetCustomers, and hasMore comes from the reader.
		/// </summary>
		public List<Truck> GetTrucks( int offset, int count, out bool hasMore )
		{
			if( offset < 0 )
			{
				throw new ArgumentOutOfRangeException( "offset" );
			}

			if( count <= 0 || count > 1000 )
			{
				throw new ArgumentOutOfRangeException( "count" );
			}

			Logger.Info( LogSource, string.Format( "GetTrucks: offset={0}, count={1}", offset, count ) );

			var list = new List<Truck>();
			EntitySchema entitySchema = GetEntitySchema( _entityPaths[ "Truck" ] );
			ApiQuery query = _api.CreateQuery( entitySchema );
			query.Output = OutputFormat.JSON;
			query.Offset = offset;
			query.Count = count;
			ResultSet reader = ExecuteReader( query );

			while( reader.Next() )
			{
				Truck item = new Truck();
				FillTruckData( item, reader );
				list.Add( item );
			}

			hasMore = reader.HasMore;

			string begin = list.Count > 0 ? list[ 0 ].TruckNumber.ToString() : "N/A";
			string end = list.Count > 0 ? list[ list.Count - 1 ].TruckNumber.ToString() : "N/A";
			Logger.Info( LogSource, string.Format( "GetTrucks: found {0} Trucks ({1} ... {2}), hasMore={3}", list.Count, begin, end, hasMore ) );
			return list;
		}

		/// <summary>
		/// Searches truck and plate numbers by substring. An empty search adds no condition, so
		/// every truck is returned.
		/// </summary>
		public List<Truck> GetTrucks( string truckOrPlateNum )
		{
			Logger.Info( LogSource, string.Format( "GetTruckList: \"{0}\"", truckOrPlateNum ) );
			var list = new List<Truck>();
			EntitySchema entitySchema = GetEntitySchema( _entityPaths[ "Truck" ] );
			ApiQuery query = _api.CreateQuery( entitySchema );
			if( !string.IsNullOrEmpty( truckOrPlateNum ) )
			{
				query.Query = string.Format( "truck_no LIKE '%{0}%' OR plate_no LIKE '%{0}%' ", GetEscapedString( truckOrPlateNum ) );
			}
			ResultSet reader = ExecuteReader( query );

			while( reader.Next() )
			{
				Truck item = new Truck();
				FillTruckData( item, reader );
				list.Add( item );
			}

			Logger.Info( LogSource, string.Format( "GetTruckList: \"{0}\" returns {1} items.", truckOrPlateNum, list.Count ) );
			return list;
		}

		/// <summary>
		/// Builds an OR chain of exact matches. For example, ["T1", "O'B"] becomes "truck_no='T1'
		/// OR truck_no='O''B'". A null or empty list returns without a server call.
		/// </summary>
		public List<Truck> GetTrucks( IList<string> truckNums )
		{
			var list = new List<Truck>();
			if( truckNums == null || truckNums.Count == 0 )
				return list;

			EntitySchema entitySchema = GetEntitySchema( _entityPaths[ "Truck" ] );
			ApiQuery query = _api.CreateQuery( entitySchema );
			string queryStr = string.Empty;
			for( int i = 0; i < truckNums.Count; i++ )
			{
				if( !string.IsNullOrEmpty( queryStr ) )
				{
					queryStr += " OR ";
				}
				queryStr += string.Format( "truck_no='{0}'", GetEscapedString( truckNums[ i ] ) );
			}
			query.Query = queryStr;
			ResultSet reader = ExecuteReader( query );

			while( reader.Next() )
			{
				Truck item = new Truck();
				FillTruckData( item, reader );
				list.Add( item );
			}

			Logger.Info( LogSource, string.Format( "Found {0} Trucks.", list.Count ) );
			return list;
		}

		/// <summary>
		/// Posts the tare weight as form data. Plate and truck numbers are URL-escaped, and dates
		/// are written day-first. An "error" in the reply is logged and thrown as
		/// ApplicationException, and an ApiException is rethrown as one with details.
		/// </summary>
		public void UpdateTruckTareWeight( Truck truck )
		{
			Logger.Info( LogSource, string.Format( "Uploading Truck: {0}", truck ) );

			string formData = string.Format( "PlateNumber={0}&TruckNumber={1}&TareWeight={2}&TareDate={3}&TareExpiryDate={4}",
				Uri.EscapeDataString( truck.PlateNumber ?? string.Empty ),
				Uri.EscapeDataString( truck.TruckNumber ?? string.Empty ),
				truck.TareWeightInKg,
				truck.TareWeightDate.HasValue ? truck.TareWeightDate.Value.ToString( "dd/MM/yyyy" ) : string.Empty,
				truck.TareWeightExpiryDate.HasValue ? truck.TareWeightExpiryDate.Value.ToString( "dd/MM/yyyy" ) : string.Empty
				);

			string action = "actions/SaveTareWeight";
			Logger.Info( LogSource, string.Format( "Calling custom API: {0}, params=\"{1}\"", action, formData ) );
			try
			{
				string jsonStr = _api.ExecuteRaw( action, formData, "POST" );
				JObject result = (JObject)ParseJson( jsonStr );
				string error = Convert.ToString( result[ "error" ] );
				if( !string.IsNullOrEmpty( error ) )
				{
					Logger.Error( LogSource, string.Format( "Server returned an error when updating truck \"{0}\" tare weight: {1}", truck.TruckNumber, error ) );
					throw new ApplicationException( error );
				}
				Logger.Info( LogSource, string.Format( "Truck \"{0}\" tare weight updated succ.", truck.TruckNumber ) );
			}
			catch( ApiException ex )
			{
				throw new ApplicationException( GetDetailErrorMessage( ex ), ex );
			}
		}

		/// <summary>
		/// Doubles backslashes and single quotes for use inside quoted query literals. For example,
		/// O'Brien\x becomes O''Brien\\x. Null or whitespace-only input is returned unchanged.
		/// </summary>
		private string GetEscapedString( string s )
		{
			if( string.IsNullOrWhiteSpace( s ) )
				return s;

			s = s.Replace( @"\", @"\\" );
			s = s.Replace( "'", "''" );

			return s;
		}

		/// <summary>
		/// Returns up to 100 open bookings for a truck whose trans_date falls within the inclusive
		/// date range, newest trans_no first.
		/// </summary>
		public List<Booking> GetBookingList( string truckNumber, DateTime startDate, DateTime endDate )
		{
			var list = new List<Booking>();
			EntitySchema entitySchema = GetEntitySchema( _entityPaths[ "Booking" ] );
			ApiQuery query = _api.CreateQuery( entitySchema );
			query.Query = string.Format( "open_flag=true AND truck_no='{0}' AND trans_date>='{1}' AND trans_date<='{2}'", GetEscapedString( truckNumber ), startDate.ToString( "yyyy-MM-dd" ), endDate.ToString( "yyyy-MM-dd" ) );
			query.Order.Add( new QueryOrder( "trans_no", QueryOrderDirection.Descending ) );
			query.Expand.Add( "tip_fee" );
			// For some strange reason, we need to add tip_fee fields here, otherwise it doesn't return "tip_fee" field.
			query.Display = "truck_no,trans_no,trans_seq_no,status,trans_date,container_type,waste_type,customer,serv_name,serv_addr_1,serv_addr_2,serv_city,serv_state,serv_zip,po_no";
			// The part after "|tip_fee;" lists the fields wanted from the expanded tip_fee child.
			query.Display += ",|tip_fee;$id,ticket_number,WeightIn,WeightOut,weight,weight_unit,waste_type,alt_qty,alt_qty_unit,volume,volume_unit,total_charge";
			query.Count = 100;
			query.Output = OutputFormat.XML;
			ResultSet reader = ExecuteReader( query );

			while( reader.Next() )
			{
				Booking item = new Booking();
				item.Id = Convert.ToString( reader[ "$id" ] );
				item.TruckNumber = Convert.ToString( reader[ "truck_no" ] );
				item.TransNum = Convert.ToInt32( reader[ "trans_no" ] );
				item.TransSeqNum = Convert.ToInt32( reader[ "trans_seq_no" ] );
				item.TransStatus = Convert.ToString( reader[ "status" ] );
				item.TransDate = Convert.ToDateTime( reader[ "trans_date" ] );
				item.ContainerType = Convert.ToString( reader[ "container_type" ] );
				item.WasteType = Convert.ToString( reader[ "waste_type" ] );

				item.TipFee = Convert.ToString( reader[ "tip_fee" ] );
				try
				{
					// tip_fee arrives as JSON text. If it is missing or invalid, a warning is
					// logged and the ticket number and weight keep their defaults, but the booking
					// is still returned.
					JObject json = JObject.Parse( item.TipFee );
					item.TicketNum = Convert.ToString( json[ "ticket_number" ] );
					item.Weight = Convert.ToDecimal( json[ "weight" ] );
					item.WeightUom = Convert.ToString( json[ "weight_unit" ] );

				}
				catch( Exception ex )
				{
					Logger.Warn( LogSource, string.Format( "Unable to get tip_fee data from booking#{0}: {1}", item.Id, ex.Message ) );
				}

				// A throwaway Customer built only so GetFormatedAddress can format the service
				// address.
				Customer customer = new Customer();
				customer.CustomerNumber = Convert.ToDecimal( reader[ "customer" ], _defaultCultureInfo );
				customer.Name = Convert.ToString( reader[ "serv_name" ] );
				customer.AddressLine1 = Convert.ToString( reader[ "serv_addr_1" ] );
				customer.AddressLine2 = Convert.ToString( reader[ "serv_addr_2" ] );
				customer.City = Convert.ToString( reader[ "serv_city" ] );
				customer.State = Convert.ToString( reader[ "serv_state" ] );
				customer.PostalCode = Convert.ToString( reader[ "serv_zip" ] );

				item.CustomerNumber = customer.CustomerNumber;
				item.CustomerName = customer.Name;
				item.CustomerAddress = customer.GetFormatedAddress();
				item.PurchaseOrderNum = Convert.ToString( reader[ "po_no" ] );

				list.Add( item );
			}

			return list;
		}

		/// <summary>
		/// Returns at most 10 route summaries for the truck within the inclusive date range. No
		/// ordering is set.
		/// </summary>
		public List<RouteSummary> GetRouteSummaryList( string truckNumber, DateTime startDate, DateTime endDate )
		{
			var list = new List<RouteSummary>();
			EntitySchema entitySchema = GetEntitySchema( _entityPaths[ "RouteSummary" ] );
			ApiQuery query = _api.CreateQuery( entitySchema );
			query.Query = string.Format( "truck_no='{0}' AND route_date>='{1}' AND route_date<='{2}'", GetEscapedString( truckNumber ), startDate.ToString( "yyyy-MM-dd" ), endDate.ToString( "yyyy-MM-dd" ) );
			query.Display = "truck_no,route_date,route_no,serv_code";
			query.Count = 10;
			ResultSet reader = ExecuteReader( query );

			while( reader.Next() )
			{
				RouteSummary item = new RouteSummary();
				item.Id = Convert.ToString( reader[ "$id" ] );
				item.TruckNumber = Convert.ToString( reader[ "truck_no" ] );
				item.RouteNumber = Convert.ToString( reader[ "route_no" ] );
				item.RouteDate = Convert.ToDateTime( reader[ "route_date" ] );
				item.ServiceCode = Convert.ToString( reader[ "serv_code" ] );

				list.Add( item );
			}

			return list;
		}

		/// <summary>
		/// Downloads active waste inventory rows. Each is given a sub-location vendor id built from
		/// the site id and the SubLocation number.
		/// </summary>
		public List<WasteInventory> GetWasteInventory( ) 
		{
			var list = new List<WasteInventory>();
			EntitySchema entitySchema = GetEntitySchema( _entityPaths[ "WasteIventory" ] );
			ApiQuery query = _api.CreateQuery( entitySchema );
			query.Query = "Active='true'";
			query.Output = OutputFormat.JSON;
			ResultSet reader = ExecuteReader( query );

			while( reader.Next() )
			{
				var item = new WasteInventory();
				item.Id = Convert.ToString( reader[ "$id" ] );
				item.SiteId = Convert.ToString( reader[ "vendor_no" ] );
				item.WasteTypeCode = Convert.ToString( reader[ "waste_type" ] );

				// 3 = 003!!!
				decimal val;
				// A positive SubLocation is divided by 1000 and appended. With site "120", 3 gives
				// "120.003" and 45 gives "120.045". ".###" drops trailing zeros, so 10 gives
				// "120.01". Zero, negative or non-numeric values leave the site id alone.
				if( decimal.TryParse( Convert.ToString( reader[ "SubLocation" ] ), out val ) && val > 0 )
				{
					item.SubLocationVendorId = string.Format( "{0}{1}", item.SiteId, ( val / 1000 ).ToString( ".###" ) );
				}
				else
				{
					item.SubLocationVendorId = item.SiteId;
				}

				item.Capacity = Convert.ToDecimal( reader[ "Capacity" ] );
				item.CapacityWarningPercent = Convert.ToInt32( reader[ "CapacityWarning" ] );
				item.Stock = Convert.ToDecimal( reader[ "Stock" ] );
				item.Uom = Convert.ToString( reader[ "UOM" ] );
				item.Active = Convert.ToBoolean( reader[ "Active" ] );

				list.Add( item );
			}

			return list;
		}
		#endregion
	}
}
