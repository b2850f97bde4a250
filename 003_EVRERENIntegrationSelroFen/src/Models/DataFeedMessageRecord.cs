/*
 * Parses one data-feed message entry from JSON without defaults. Every key is read directly, so a
 * missing string key becomes null, while a missing numeric key or UpdateDate makes the constructor
 * throw, unlike the history and user records.
 */
using Newtonsoft.Json.Linq;
using EVREREN.Integration.SelroFen.Attributes;
using System;

namespace EVREREN.Integration.SelroFen.Models
{
    public class DataFeedMessageRecord : ArcherMetadataBase
    {
        [CsvOutput(false)] public int DataFeedHistoryId { get; set; }

        /// <summary>
        /// Message text and its id and parameters may contain commas; the location fields are
        /// flagged as not doing so.
        /// </summary>
        [CsvOutput(true)] public string DataFeedMessage { get; set; }

        [CsvOutput(true)] public string DataFeedMessageId { get; set; }

        [CsvOutput(true)] public string DataFeedMessageParameters { get; set; }

        [CsvOutput(false)] public string LocationMessage { get; set; }

        [CsvOutput(false)] public string LocationMessageId { get; set; }

        [CsvOutput(false)] public string LocationMessageParameters { get; set; }

        [CsvOutput(false)] public int Row { get; set; }

        [CsvOutput(false)] public int SeverityLevel { get; set; }

        [CsvOutput(false)] public DateTime UpdateDate { get; set; }

        [CsvOutput(false)] public int UpdateLoginId { get; set; }

        [CsvOutput(false)] public string UpdateLoginName { get; set; }

        /// <summary>
        /// Leaves strings null and numbers zero.
        /// </summary>
        public DataFeedMessageRecord() { }

        public DataFeedMessageRecord(JObject m)
        {
            // The JSON keys spell Datafeed with a lower-case f, unlike the property names, and
            // lookups are case-sensitive, so the exact spelling matters.
            DataFeedHistoryId = (int)m["DatafeedHistoryId"];
            DataFeedMessage = (string)m["DatafeedMessage"];
            DataFeedMessageId = (string)m["DatafeedMessageId"];
            DataFeedMessageParameters = (string)m["DatafeedMessageParameters"];
            LocationMessage = (string)m["LocationMessage"];
            LocationMessageId = (string)m["LocationMessageId"];
            LocationMessageParameters = (string)m["LocationMessageParameters"];
            // Row and SeverityLevel are cast straight to int, so a missing or non-numeric value
            // throws.
            Row = (int)m["Row"];
            SeverityLevel = (int)m["SeverityLevel"];
            // DateTime.Parse uses the current culture and throws on a missing or malformed value.
            UpdateDate = DateTime.Parse((string)m["UpdateDate"]);
            UpdateLoginId = (int)m["UpdateLoginId"];
            UpdateLoginName = (string)m["UpdateLoginName"];
        }
    }
}
