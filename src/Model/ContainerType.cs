using Newtonsoft.Json;
using SQLite;
using System;
using System.ComponentModel.DataAnnotations;
using WeighbridgeModule.Service;

namespace WeighbridgeModule.Model {
    [Serializable]
    class ContainerType {
        [PrimaryKey]
        [Unique]
        public string Id { get; set; }

        public string Code { get; set; }
        public string Description { get; set; }

        public string ServiceCodes { get; set; }
        public ServiceType ServiceTypes { get; set; } //easy to use ContainerTypeServices

        public decimal TareWeight { get; set; } //kg
        public string TareWeightUom { get; set; }

        public bool IsValid {
            get;
            set;
        } = true; //used in case if this container type doesn't exist anymore
    }
}
