/*
 * Saves trucks to the shared SQLite connection and finds them by a case-insensitive substring of
 * truck or plate number.
 */
using GenLib.Utils;
using Newtonsoft.Json;
using SQLite;
using System;
using System.Collections.Generic;
using System.Linq;
using WeighbridgeModule.Forms;
using WeighbridgeModule.Model;

namespace WeighbridgeModule.Repository {
    class TruckRepository {
        private static readonly string LogSource = nameof(TruckRepository);
        private static object _truckTableLocker = new object();

        public static void SaveTruck(Truck item) {
            if(item == null) { return; }

            // InsertOrReplace overwrites any row with the same primary key, so saving a truck
            // again does not add a duplicate.
            SQLiteDb.Conn.InsertOrReplace(item);
        }

        public static void SaveTrucks(List<Truck> items) {
            if(items == null || items.Count == 0) { return; }

            foreach(var item in items) {
                SQLiteDb.Conn.InsertOrReplace(item);
            }
            // The count covers every item passed, including those that replaced existing rows.
            Logger.Info(LogSource, $"{items.Count} trucks are saved to local db.");
        }

        public static List<Truck> GetTrucks(string truckOrPlateNum) {
            // A null or empty search returns an empty list instead of every truck.
            if(string.IsNullOrEmpty(truckOrPlateNum)) {
                return new List<Truck>();
            }

            // Both sides are upper-cased, so "ab1" matches plate "XAB12".
            truckOrPlateNum = truckOrPlateNum.ToUpper();
            return SQLiteDb.Conn.Table<Truck>()
                    .Where(item => item.TruckNumber.ToUpper().Contains(truckOrPlateNum) || item.PlateNumber.ToUpper().Contains(truckOrPlateNum))
                    .ToList();
        }
    }
}
