/*
 * Looks up Truck records first in the local SQLite table and then through Session.Service for the
 * rest, and saves changes to both places. FindTrucks merges local hits with downloaded trucks,
 * caching each download through TruckRepository so later lookups need no server. SaveTruck sends
 * the tare weight update to the service before writing locally.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using GenLib.Utils;
using WeighbridgeModule.Repository;
using System.Linq.Expressions;

namespace WeighbridgeModule.Model
{
	class TruckManager
	{
		static private readonly string LogSource = "TruckManager";

	    public TruckManager(Session session)
	    {
	        Session = session;
	    }

	    public Session Session { get; private set; }

	    /// <summary>
	    /// Case-insensitive substring match on truck or plate number, so "ab1" matches truck number
	    /// "XAB12"; a null or empty filter returns every truck in the table.
	    /// </summary>
	    public List<Truck> FindTrucksInLocalDatabase(string truckOrPlateNum)
		{
			var trucks = new List<Truck>();

			Logger.Info(LogSource, string.Format("Finding Trucks in local db by id: {0}", truckOrPlateNum));

		    var query = SQLiteDb.Conn.Table<Truck>().AsQueryable();
            if (!string.IsNullOrEmpty(truckOrPlateNum))
            {
                truckOrPlateNum = truckOrPlateNum.ToLower();
                query = query.Where(item => item.TruckNumber.ToLower().Contains(truckOrPlateNum) || item.PlateNumber.ToLower().Contains(truckOrPlateNum));
            }

			trucks.AddRange(query);

			Logger.Info(LogSource, string.Format("Found {0} trucks in local db.", trucks.Count));

			return trucks;
		}

		/// <summary>
		/// Returns the first truck whose number equals truckNum, or null when none matches.
		/// </summary>
		public Truck FindTruckInLocalDatabase(string truckNum)
		{
		    var trucks = new List<Truck>();

		    Logger.Info(LogSource, string.Format("Finding Truck in local db by EXACT id: {0}", truckNum));

		    var query = SQLiteDb.Conn.Table<Truck>().AsQueryable();
            query = query.Where(item => item.TruckNumber == truckNum);

		    trucks.AddRange(query);

		    Logger.Info(LogSource, string.Format("Found {0} trucks in local db.", trucks.Count));

		    return trucks.FirstOrDefault();
		}

		public async Task<List<Truck>> FindTrucks(List<string> truckNumbers)
		{
			List<Truck> trucks = new List<Truck>();
		    if (truckNumbers == null || truckNumbers.Count == 0)
		        return trucks;

            Logger.Info(LogSource, string.Format("Finding Trucks by id: {0}", string.Join(",",truckNumbers)));

            Expression<Func<Truck, bool>> isRequestedTruck = item => truckNumbers.Contains(item.TruckNumber);
            var localList = SQLiteDb.Conn.Table<Truck>().Where(isRequestedTruck);
            if (localList.Count() > 0)
            {
                trucks.AddRange(localList);
            }

            #region get the list of trucks that aren't cached locally
            Logger.Info(LogSource, string.Format("Found {0} trucks in local db.", trucks.Count));
            //get the list of trucks that aren't cached locally
            var found = new List<string>();
            trucks.ForEach(i => found.Add(i.TruckNumber));

            // This removes the local hits from the caller's own truckNumbers list, so only missing
            // numbers go to the server: requesting A, B, C with A cached sends B and C. The
            // service is still called when the list ends up empty.
            found.ForEach(i=>truckNumbers.Remove(i));
            #endregion

            #region download missing trucks from server
            // A download or save failure is only logged and the local hits are still returned; if
            // saving throws, the downloaded trucks are left out of the result.
            try
			{
                List<Truck> downloaded = await Task.Run(() => Session.Service.GetTrucks(truckNumbers));
                TruckRepository.SaveTrucks(downloaded);
                trucks.AddRange(downloaded);
            }
            catch (Exception e)
			{
				Logger.Warn(LogSource, string.Format("Error occured when FindTrucks: {0}", e.Message));
			}
            #endregion

            Logger.Info(LogSource, string.Format("Found {0} Trucks.", trucks.Count));

			return trucks;
		}

		/// <summary>
		/// If the service call throws, the exception propagates and the local copy is not saved.
		/// </summary>
		public async Task SaveTruck(Truck truck)
		{
			await Task.Run(() =>
			{
				Session.Service.UpdateTruckTareWeight(truck);
			});

			TruckRepository.SaveTruck(truck);
		}
	}
}
