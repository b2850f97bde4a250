/*
 * Defines a plug-in that keeps its records in a dictionary keyed by the text of each record's Id,
 * plus a Main that prints the plug-in's description, runs its one named function and one named
 * action, and round-trips a string through EncryptionManager. The constructor fills
 * CustomFunctions and CustomActions before Main calls ExecuteFunction and ExecuteAction by name;
 * "Greet" with ["world"] gives "Hello, world!".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EVREREN.Integration.Common.Encryption;
using EVREREN.Integration.Common.Logging;
using EVREREN.Integration.Common.Models;

namespace CommonExample
{
    /// <summary>
    /// A caller's plug-in: it fills CustomFunctions and CustomActions and keeps its records in memory.
    /// </summary>
    public class GreetingPlugin : PluginBase
    {
        private readonly Dictionary<string, RecordBase> m_records = new Dictionary<string, RecordBase>();

        public GreetingPlugin()
        {
            CustomFunctions = new Dictionary<string, Func<List<object>, object>>
            {
                { "Greet", args => "Hello, " + args[0] + "!" }
            };
            CustomActions = new Dictionary<string, Action<List<object>>>
            {
                { "Log", args => EVRERENLogger.Info("Action Log: " + string.Join(", ", args)) }
            };
        }

        public override string Name { get { return "GreetingPlugin"; } }

        public override string Description { get { return "Greets callers"; } }

        public override List<PluginConfigEntry> ConfigEntries
        {
            get { return new List<PluginConfigEntry> { new PluginConfigEntry { Name = "greeting", DataType = ConfigEntryDataType.String } }; }
        }

        /// <summary>
        /// The filter matches a substring of the Id text, so "1" returns the records with Ids 1, 10
        /// and 21, and an empty filter returns every record.
        /// </summary>
        public override List<RecordBase> GetRecords(string recordFilter) { return m_records.Values.Where(r => r.Id.ToString().Contains(recordFilter)).ToList(); }

        public override List<RecordBase> GetRecords(List<string> recordIds) { return recordIds.Select(GetRecord).ToList(); }

        /// <summary>
        /// An unknown id throws KeyNotFoundException instead of returning null, and the list
        /// overload passes that exception on for the whole list.
        /// </summary>
        public override RecordBase GetRecord(string recordId) { return m_records[recordId]; }

        public override List<string> StoreRecords(List<RecordBase> records) { return records.Select(StoreRecord).ToList(); }

        public override string StoreRecord(RecordBase record)
        {
            // Storing a record whose Id is already present replaces the earlier record.
            m_records[record.Id.ToString()] = record;
            return record.Id.ToString();
        }
    }

    public static class Program
    {
        public static void Main()
        {
            var plugin = new GreetingPlugin();
            Console.WriteLine(plugin.Describe().OuterXml);
            Console.WriteLine(plugin.ExecuteFunction("Greet", new List<object> { "world" }));
            plugin.ExecuteAction("Log", new List<object> { "one", 2 });

            var secret = EncryptionManager.Encrypt("a secret");
            EVRERENLogger.Info("Encrypted: " + secret);
            EVRERENLogger.Info("Decrypted: " + EncryptionManager.Decrypt(secret));
        }
    }
}
