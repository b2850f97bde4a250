/*
 * Holds created, updated, deleted and failed counts read from a JSON token and renders them as
 * four comma-joined numbers.
 */
using Newtonsoft.Json.Linq;
using EVREREN.Integration.SelroFen.Attributes;

namespace EVREREN.Integration.SelroFen.Models
{
    public class RecordModCount
    {
        public RecordModCount() { }
        /// <summary>
        /// nameof keeps each JSON key identical to its property name, and a missing key makes the
        /// int cast throw.
        /// </summary>
        public RecordModCount(JToken j)
        {
            Created = (int)j[nameof(Created)];
            Updated = (int)j[nameof(Updated)];
            Deleted = (int)j[nameof(Deleted)];
            Failed = (int)j[nameof(Failed)];
        }

        [CsvOutput(false)] public int Created { get; set; }
       
        [CsvOutput(false)] public int Updated { get; set; }
       
        [CsvOutput(false)] public int Deleted { get; set; }
       
        [CsvOutput(false)] public int Failed { get; set; }

        public override string ToString()
        {
            // For 3 created, 1 updated, 0 deleted and 2 failed this gives "3,1,0,2", which
            // contains commas and so spans four columns in a CSV line unless quoted.
            return $"{Created},{Updated},{Deleted},{Failed}";
        }
    }
}
