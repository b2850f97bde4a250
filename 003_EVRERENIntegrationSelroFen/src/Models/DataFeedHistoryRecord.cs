/*
 * Parses one data-feed run history entry from JSON into typed properties, using -1, an empty
 * string, false or DateTime.MinValue for keys without a value. Timestamps go through
 * DateTime.Parse with the current culture, and the three count blocks become RecordModCount
 * objects, or null when absent. Every property declared here is tagged for CSV output, and only
 * UpdateLoginName may contain commas.
 */
using Newtonsoft.Json.Linq;
using EVREREN.Integration.SelroFen.Attributes;
using System;

namespace EVREREN.Integration.SelroFen.Models
{
    public class DataFeedHistoryRecord : ArcherMetadataBase
    {
        public DataFeedHistoryRecord() { }
        public DataFeedHistoryRecord(JObject h)
        {
            Id = h.HasValue("Id") ? (int)h["Id"] : -1;
            DataFeedId = h.HasValue("DataFeedId")? (int)h["DataFeedId"] : -1;
            JobId = h.HasValue("JobId") ? (string)h["JobId"] : string.Empty;
            WasManuallyStarted = h.HasValue("WasManuallyStarted") ? (bool)h["WasManuallyStarted"] : false;
            // DateTime.Parse throws on a malformed string, so one bad timestamp makes the whole
            // record fail to build.
            StartTime = h.HasValue("StartTime") ? DateTime.Parse((string)h["StartTime"]) : DateTime.MinValue;
            EndTime = h.HasValue("EndTime") ? DateTime.Parse((string)h["EndTime"]) : DateTime.MinValue;
            Status = h.HasValue("Status") ? (int)h["Status"] : -1;
            SourceRecordsProcessed = h.HasValue("SourceRecordsProcessed") ? (int)h["SourceRecordsProcessed"] : -1;
            // A missing block leaves the property null, so code that reads its counts must check
            // for null first.
            TargetRecords = h.HasValue("TargetRecords") ? new RecordModCount(h["TargetRecords"]) : null;
            ChildRecords = h.HasValue("ChildRecords") ? new RecordModCount(h["ChildRecords"]) : null;
            // The JSON key is spelled SubFormRecords while the property is SubformRecords; JObject
            // lookups are case-sensitive, so the key must match as written.
            SubformRecords = h.HasValue("SubFormRecords") ? new RecordModCount(h["SubFormRecords"]) : null;
            UpdateDate = h.HasValue("UpdateDate") ? DateTime.Parse((string)h["UpdateDate"]) : DateTime.MinValue;
            UpdateLoginId = h.HasValue("UpdateLoginId") ? (int)h["UpdateLoginId"] : -1;
            UpdateLoginName = h.HasValue("UpdateLoginName") ? (string)h["UpdateLoginName"] : string.Empty;
        }

        [CsvOutput(false)] public int DataFeedId { get; set; }

        [CsvOutput(false)] public string JobId { get; set; }

        [CsvOutput(false)] public bool WasManuallyStarted { get; set; }

        [CsvOutput(false)] public DateTime StartTime { get; set; }

        [CsvOutput(false)] public DateTime EndTime { get; set; }

        [CsvOutput(false)] public int Status { get; set; }
       
        [CsvOutput(false)] public int SourceRecordsProcessed { get; set; }

        /// <summary>
        /// Null when the JSON had no TargetRecords; otherwise its counts come from RecordModCount.
        /// </summary>
        [CsvOutput(false)] public RecordModCount TargetRecords { get; set; }

        [CsvOutput(false)] public RecordModCount ChildRecords { get; set; }

        [CsvOutput(false)] public RecordModCount SubformRecords { get; set; }
       
        [CsvOutput(false)] public DateTime UpdateDate { get; set; }
       
        [CsvOutput(false)] public int UpdateLoginId { get; set; }

        [CsvOutput(true)] public string UpdateLoginName { get; set; }
    }
}
