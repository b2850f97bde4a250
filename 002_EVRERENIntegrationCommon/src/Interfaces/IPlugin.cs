using System.Collections.Generic;
using EVREREN.Integration.Common.Models;

namespace EVREREN.Integration.Common.Interfaces
{
    /// <summary>
    /// Plural members take or return lists, and singular members handle one record. Records can be
    /// fetched either by a filter string or by ids.
    /// </summary>
    public interface IPlugin
    {
        /// <summary>
        /// The Plugin's Unique Name
        /// </summary>
        string Name { get; }

        /// <summary>
        /// The Plugin's Description
        /// </summary>
        string Description { get; }

        /// <summary>
        /// A List of Configuration Entries that are required for this plugin
        /// </summary>
        List<PluginConfigEntry> ConfigEntries { get; }

        List<RecordBase> GetRecords(string recordFilter);

        List<RecordBase> GetRecords(List<string> recordIds);

        RecordBase GetRecord(string recordId);

        List<string> StoreRecords(List<RecordBase> records);

        string StoreRecord(RecordBase record);
    }
}
