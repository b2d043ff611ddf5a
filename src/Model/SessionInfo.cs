/*
 * Stores one string key-value pair as a row keyed by Key.
 */
using System.ComponentModel.DataAnnotations;

using SQLite;

namespace WeighbridgeModule.Model
{
    internal class SessionInfo
    {
        [Key, PrimaryKey]
        public string Key { get; set; }

        public string Value { get; set; }
    }
}
