/*
 * Holds a route's number, truck, date, service code and type for local SQLite storage, keyed by a
 * string Id used as primary key.
 */
using SQLite;
using Newtonsoft.Json;
using System;

namespace WeighbridgeModule.Model
{
    [Serializable]
    class RouteSummary
    {
        [PrimaryKey]
        [Unique]
        public string Id { get; set; }

        public string RouteNumber { get; set; }

        public string TruckNumber { get; set; }

        public DateTime? RouteDate { get; set; }

        public string ServiceCode { get; set; }

        public ServiceType ServiceType { get; set; }
    }
}
