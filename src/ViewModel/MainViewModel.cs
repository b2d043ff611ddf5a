/*
 * Keeps the ticket list, the selected ticket and the current status message for one logged-in
 * session. Searches run the local repository query on a background task, then replace the cached
 * list and sort it newest first. A one-minute timer calls DownloadLatestTickets, which pulls new
 * tickets through the session and reloads the local list. It then fills in missing customer names
 * and truck plate numbers and saves the tickets it changed. Status changes raise
 * WarningMessageUpdated through the main-thread marshaller, while list and selection events are
 * raised directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using GenLib.Utils;
using WeighbridgeModule.Config;
using WeighbridgeModule.Model;
using WeighbridgeModule.Repository;

namespace WeighbridgeModule.ViewModel
{
	using Timer = System.Windows.Forms.Timer;

	class MainViewModel
	{

		#region Static fields, constants
		static readonly string LogSource = nameof(MainViewModel);
		#endregion


		#region Fields
		Session _session;
		Timer _autoRefreshTimer;
		string _selectedTicketNum;
		List<Ticket> _tickets = new List<Ticket>();
		#endregion


		/// <summary>
		/// Shared setup that the public constructor chains to first. It creates the filter and
		/// starts the auto-refresh timer before the site number and session are assigned.
		/// </summary>
		MainViewModel()
		{
			Filter = new TicketSearchFilter();
			InitAutoRefreshTimer();
		}

		public MainViewModel(Session session)
			: this()
		{
			Filter.ScaleSiteNumber = Program.InstallationSettings.ScaleSiteNumber;
			Session = session;
			// Lets the cached list pick up ticket changes that the session reports.
			Session.TicketUpdated += OnSession_TicketUpdated;
		}

		void OnSession_TicketUpdated(object sender, TicketUpdatedEventArgs e)
		{
			if (e.Ticket == null)
			{
				return;
			}

			// Replaces a ticket only if one with the same number is already cached. Tickets
			// outside the current search are ignored, but the status message is still recomputed.
			int i = _tickets.FindIndex(item => item.TicketNumber == e.Ticket.TicketNumber);
			if (i >= 0)
			{
				_tickets[i] = e.Ticket;
			}
			CheckWarning();
		}


		#region Properties

		public Session Session
		{
			get { return _session; }
			private set {
				_session = value;
			}
		}

		public void LogOff()
		{
			// The timer is stopped and disposed before the null check, so auto-refresh ends even
			// when there is no session.
			_autoRefreshTimer.Enabled = false;
			_autoRefreshTimer.Dispose();

			if (_session == null)
			{
				return;
			}

			_session.LogOff();

			Logger.Info(LogSource, $"User \"{_session.Token.User.UserName}\" is logging off.");
		}

		public TicketSearchFilter Filter { get; private set; }

		#endregion


		#region Async/local methods

		public async Task SearchLocalTickets()
		{
			await SearchLocalTickets(Filter);
		}
		/// <summary>
		/// The filter is stored before the search runs, so timer refreshes reuse it even if this
		/// search fails.
		/// </summary>
		public async Task SearchLocalTickets(TicketSearchFilter filter)
		{
			if (filter == null)
			{
				throw new ArgumentNullException("filter");
			}

			Filter = filter;

			try
			{
				List<Ticket> tickets = new List<Ticket>();
				// The cached list is changed only after the query returns. An
				// InvalidOperationException therefore leaves the previous tickets in place and
				// shows a warning. Other exceptions propagate to the caller.
				await Task.Run(() =>
				{
					tickets = TicketRepository.GetTickets(Filter);
				});
				_tickets.Clear();
				_tickets.AddRange(tickets);
				// Puts the newest generation time first. See TicketComparer for how ties are
				// broken.
				_tickets.Sort(new TicketComparer(SortOrder.Descending));
			}
			catch (InvalidOperationException ex)
			{
				Logger.Warn(LogSource, $"InvalidOperationException thrown when searching local tickets: {Shared.FindInnerMostException(ex).Message}");
				SetWarningMessage($"Failed to search local tickets: {Shared.FindInnerMostException(ex).Message}", WarningMessageType.Warning);
				return;
			}

			CheckWarning();
			OnTicketListUpdated();
		}

		/// <summary>
		/// A failure in the server download or the local search becomes a warning. The
		/// customer-name and plate lookups still run over whatever tickets are cached.
		/// </summary>
		public async Task DownloadLatestTickets()
		{
			// On success, CheckWarning inside the local search replaces this with a count or an
			// error summary.
			SetWarningMessage("Retrieving latest data from server...", WarningMessageType.Loading);
			try
			{
				await Session.GetLatestTickets();
				await SearchLocalTickets(Filter);
			}
			catch (Exception ex)
			{
				string msg = $"Failed to get latest tickets from server: {ex.Message}";
				SetWarningMessage(msg, WarningMessageType.Warning);
			}

			await UpdateTicketsCustomerNames();
			await UpdateTicketsTruckPlateNumbers();
		}
		#endregion


		void InitAutoRefreshTimer()
		{
			// The interval is in milliseconds: 60 * 1000 is one minute.
			_autoRefreshTimer = new Timer()
			{
				Interval = 60 * 1000
			};

			_autoRefreshTimer.Tick += async (o, e) =>
			{
				Logger.Info(LogSource, "Auto refreshing...");
				await DownloadLatestTickets();
			};

			_autoRefreshTimer.Enabled = true;
		}

		public List<Ticket> Tickets { get { return _tickets; } }
		public event EventHandler TicketListUpdated;
		void OnTicketListUpdated()
		{
			if (TicketListUpdated != null)
			{
				TicketListUpdated(this, EventArgs.Empty);
			}
		}

		public string CurrentTruckNumber { get; set; }

		/// <summary>
		/// Precedence runs from any critical sync error, to any sync error, to a truck-filtered
		/// count, to the plain count. For example, 5 tickets with 2 errors, one of them critical,
		/// give the critical message.
		/// </summary>
		void CheckWarning()
		{
			int errors = 0;
			int criticalErrors = 0;
			foreach (var item in _tickets)
			{
				if (!string.IsNullOrEmpty(item.Sync.LastError))
				{
					errors++;
					if (item.Sync.LastErrorIsCritical)
					{
						criticalErrors++;
					}
				}
			}

			if (criticalErrors > 0)
			{
				SetWarningMessage($"Critical error occured while uploading tickets.", WarningMessageType.Critical);
			}
			else if (errors > 0)
			{
				SetWarningMessage($"Error occured while uploading tickets.", WarningMessageType.Warning);
			}
			else if (!string.IsNullOrWhiteSpace(Filter.TruckNumber))
			{
				SetWarningMessage($@"Found {_tickets.Count} item(s) for truck ""{Filter.TruckNumber}"".", WarningMessageType.Warning);
			}
			else
			{
				SetWarningMessage($"Found {_tickets.Count} item(s).", WarningMessageType.Normal);
			}
		}

		public WarningMessage CurrentWarning { get; private set; }
		public event EventHandler WarningMessageUpdated;
		void SetWarningMessage(string msg, WarningMessageType type)
		{
			// An identical text and type return early, so listeners are not notified twice. Detail
			// is neither set nor compared here.
			if (CurrentWarning != null && CurrentWarning.Message == msg && CurrentWarning.MessageType == type)
				return;

			CurrentWarning = new WarningMessage()
			{
				Message = msg,
				MessageType = type
			};

			OnWarningMessageUpdated();
		}
		void ClearWarningMessage()
		{
			// The event is raised only when a message was actually present.
			if (CurrentWarning == null)
				return;

			CurrentWarning = null;
			OnWarningMessageUpdated();
		}
		void OnWarningMessageUpdated()
		{
			// Unlike TicketListUpdated, this event is invoked on the main thread through
			// ThreadMarshaller.
			ThreadMarshaller.InvokeOnMainThread(WarningMessageUpdated, this, EventArgs.Empty);
		}

		/// <summary>
		/// Gathers each distinct customer number from tickets that lack a name, then looks them all
		/// up in one call. The name and formatted address are copied onto every cached ticket whose
		/// nonzero number matches, including tickets that already had a name. Only those tickets
		/// are saved.
		/// </summary>
		public async Task UpdateTicketsCustomerNames()
		{
			List<decimal> customerNums = new List<decimal>();

			foreach (var item in _tickets)
			{
				decimal customerNum = item.CustomerNumber;
				if (string.IsNullOrEmpty(item.CustomerName) && !customerNums.Contains(customerNum))
				{
					customerNums.Add(customerNum);
				}
			}

			// When every ticket already has a name, there is no lookup, no save and no list event.
			if (customerNums.Count == 0)
			{
				return;
			}

			List<Customer> customers = await Session.Customers.FindCustomers(customerNums);
			
			List<Ticket> updatedTickets = new List<Ticket>();
			foreach (var item in _tickets)
			{
				if (item.CustomerNumber == 0)
				{
					continue;
				}
				Customer customer = customers.Find(e => e.CustomerNumber == item.CustomerNumber);
				if (customer != null)
				{
					item.CustomerName = customer.Name;
					item.CustomerAddress = customer.GetFormatedAddress();
					updatedTickets.Add(item);
				}
			}

			TicketRepository.SaveTicketsWithoutChecking(updatedTickets);
			OnTicketListUpdated();
		}


		/// <summary>
		/// Same pattern, keyed by truck number. Collecting numbers uses exact string matching, but
		/// matching returned trucks ignores case, so a ticket with "ab12" takes the plate of truck
		/// "AB12".
		/// </summary>
		public async Task UpdateTicketsTruckPlateNumbers()
		{
			List<string> truckNums = new List<string>();

			foreach (var item in _tickets)
			{
				string truckNum = item.TruckNumber;
				if (!string.IsNullOrEmpty(truckNum) && string.IsNullOrEmpty(item.TruckPlateNumber) && !truckNums.Contains(truckNum))
				{
					truckNums.Add(truckNum);
				}
			}

			if (truckNums.Count == 0)
			{
				return;
			}

			List<Truck> trucks = await Session.Trucks.FindTrucks(truckNums);

			List<Ticket> updatedTickets = new List<Ticket>();
			foreach (var item in _tickets)
			{
				if (string.IsNullOrEmpty(item.TruckNumber))
				{
					continue;
				}
				Truck truck = trucks.Find(e => e.TruckNumber.Equals(item.TruckNumber, StringComparison.CurrentCultureIgnoreCase));
				if (truck != null)
				{
					item.TruckPlateNumber = truck.PlateNumber;
					updatedTickets.Add(item);
				}
			}

			TicketRepository.SaveTicketsWithoutChecking(updatedTickets);
			OnTicketListUpdated();
		}


		#region Ticket actions

		public bool EditTicketEnabled
		{
			// True once any ticket number has been selected; SelectTicket(null) turns it off.
			get { return _selectedTicketNum != null; }
		}
		
		public Ticket LoadTicketDetails(string num)
		{
			Ticket detail = Session.LoadTicketDetail(num);
			if (detail != null)
			{
				// Swaps the loaded detail into the cached list so that later list views show it.
				int i = _tickets.FindIndex(e => e.TicketNumber == detail.TicketNumber);
				if (i >= 0)
				{
					_tickets[i] = detail;
				}
			}

			return detail;
		}

		public void SelectTicket(string num)
		{
			SelectedTicketNum = num;
		}

		internal string SelectedTicketNum
		{
			get { return _selectedTicketNum; }
			private set
			{
				// Equal values return early, so SelectedTicketChanged fires only on a real change.
				if (_selectedTicketNum == value)
				{
					return;
				}
				_selectedTicketNum = value;
				if (SelectedTicketChanged != null)
				{
					SelectedTicketChanged(this, EventArgs.Empty);
				}
			}
		}

		public event EventHandler SelectedTicketChanged;

		#endregion


		public TicketViewModel AddTicket(string truckNumber, string anprScaleId, Config.Scale.ScaleDirection anprScaleDirection)
		{
			// The ANPR scale id also becomes the preselected scale. Init runs after the
			// initializer, so it sees these values.
			Ticket ticket = Session.CreateNewTicket(truckNumber);

			TicketViewModel vm = new TicketViewModel(Session, ticket)
			{
				SelectedScaleId = anprScaleId,
				AnprScaleId = anprScaleId,
				AnprScaleDirection = anprScaleDirection
			};
			vm.Init();
			return vm;
		}

		public TicketViewModel EditTicket(string ticketNum, string anprScaleId, Config.Scale.ScaleDirection anprScaleDirection)
		{
			// A null number means no ticket is selected, so no view model is built.
			if (ticketNum == null)
			{
				return null;
			}

			Ticket ticket = LoadTicketDetails(ticketNum);

			TicketViewModel vm = new TicketViewModel(Session, ticket)
			{
				SelectedScaleId = anprScaleId,
				AnprScaleId = anprScaleId,
				AnprScaleDirection = anprScaleDirection
			};
			vm.Init();
			return vm;
		}

		public string UploadStatusText
		{
			get
			{
				// Nullable UTC time; GetFriendlyTimespan compares it against DateTime.UtcNow.
				var lastUploadTime = Session.LastUploadTimeUTC;
				if (lastUploadTime != null)
				{
					return $"Uploaded {GetFriendlyTimespan(lastUploadTime.Value)}.";
				}
				else
				{
					return "No upload yet.";
				}
			}
		}

		/// <summary>
		/// Examples: 30 s gives "just now", 45 min gives "45 min ago (hh:mm)", and 60.5 min gives
		/// "1 hour ago". 90 min gives "1 hour 30 min ago", and 185 min gives "3 hours 5 min ago".
		/// Spans over a day are still counted in whole hours.
		/// </summary>
		string GetFriendlyTimespan(DateTime t)
		{
			// the time
			string timeString = t.ToLocalTime().ToShortTimeString();

			// total time difference
			TimeSpan diff = DateTime.UtcNow - t;
			double totalMin = diff.TotalMinutes;

			// less than one minute
			if (totalMin < 1)
			{
				return $"just now";
			}

			// less than 60 minutes
			if (totalMin < 60)
			{
				return $"{diff.Minutes} min ago ({timeString})";
			}

			// just over 1 hour
			if (totalMin < 61)
			{
				return $"1 hour ago ({timeString})";
			}

			// up to 1 hour 59 min
			if (totalMin < 120)
			{
				return $"{diff.Hours} hour {diff.Minutes} min ago ({timeString})";
			}

			return $"{(int)diff.TotalHours} hours {diff.Minutes} min ago ({timeString})";
		}

		public string UploadingStatusText
		{
			get
			{
				if (!Session.UploadInProgress)
				{
					return string.Empty;
				}
				// With 2 successes and UploadPendingCount 5, this reads "Uploading 3 of 5...".
				return $"Uploading {Session.UploadSuccCount + 1} of {Session.UploadPendingCount}...";
			}
		}


		#region Nested classes

		/// <summary>
		/// Orders tickets by generation time, with a missing time treated as DateTime.MinValue so
		/// it sorts as oldest. Ties fall back to the ticket number parsed as an int, where an
		/// unparsable number counts as 0. Descending order negates the result.
		/// </summary>
		class TicketComparer : IComparer<Ticket>
		{
			public TicketComparer()
				: this(SortOrder.Ascending)
			{
			}

			SortOrder _order = SortOrder.Ascending;
			public TicketComparer(SortOrder order)
			{
				_order = order;
			}

			public int Compare(Ticket x, Ticket y)
			{
				DateTime xDate = x.GenerationTime.HasValue ? x.GenerationTime.Value : DateTime.MinValue;
				DateTime yDate = y.GenerationTime.HasValue ? y.GenerationTime.Value : DateTime.MinValue;
				int ret = xDate.CompareTo(yDate);
				if (ret == 0)
				{
					int xNum;
					int.TryParse(x.TicketNumber, out xNum);
					int yNum;
					int.TryParse(y.TicketNumber, out yNum);
					ret = xNum.CompareTo(yNum);
				}

				return _order == SortOrder.Descending ? -ret : ret;
			}
		}

		#endregion
	}
}
