/*
 * Identifies one values-list entry by numeric id or by Guid and serialises it to JSON. ToJSON adds
 * the parent id, numeric value and both names to the base object.
 */
using Newtonsoft.Json.Linq;

namespace EVREREN.Integration.SelroFen.Models
{
    public class ArcherValuesListValue : ArcherSelectedObject
    {
        private static string ObjectType = "ArcherValuesListValue";

        /// <summary>
        /// -1 here and in NumericValue means the value was never filled in.
        /// </summary>
        public int ParentId { get; set; } = -1;

        public int NumericValue { get; set; } = -1;

        public string Name { get; set; } = string.Empty;

        public string DisplayName { get; set; } = string.Empty;

        public ArcherValuesListValue(int ValueId)
        {
            Id = ValueId;
        }

        /// <summary>
        /// Sets only Guid, so ParentId and NumericValue stay -1 and both names stay empty until
        /// assigned.
        /// </summary>
        public ArcherValuesListValue(string Guid)
        {
            this.Guid = Guid;
        }
        
        public override JObject ToJSON()
        {
            JObject j = BaseJsonObject(ObjectType);

            j.Add("ParentId", ParentId);
            j.Add("NumericValue", NumericValue);
            j.Add("DisplayName", DisplayName);
            j.Add("Name", Name);

            return j;
        }
    }
}
