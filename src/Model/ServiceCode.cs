/*
 * Stores a service code record, keyed by its string Id and tagged with a service type and
 * description.
 */
using System;
using System.Runtime.Serialization.Json;
using System.Runtime.Serialization.Formatters.Binary;
using Newtonsoft.Json;
using WeighbridgeModule.Repository;
using GenLib.Utils;
using SQLite;

namespace WeighbridgeModule.Model
{
    [Serializable]
    class ServiceCode
    {
        [PrimaryKey]
        [Unique]
        public string Id { get; set; }

        public ServiceType Type { get; set; }

        public string Description { get; set; }
    }
}
