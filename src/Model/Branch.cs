/*
 * Holds one branch row stored in SQLite under the Id key, with a parent reference and a child list
 * kept only in memory.
 */
using SQLite;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace WeighbridgeModule.Model {
    [Serializable]
    public class Branch {
        [PrimaryKey]
        public string Id { get; set; } = "0";
        /// <summary>
        /// Defaults to "-1" when unset, while Id defaults to "0".
        /// </summary>
        public string ParentId { get; set; } = "-1";
        public string Title { get; set; }
        public string Description { get; set; }
        public string Type { get; set; }

        /// <summary>
        /// This is not a stored column and starts empty.
        /// </summary>
        [Ignore]
        public List<Branch> Children { get; set; } = new List<Branch>();
    }
}
