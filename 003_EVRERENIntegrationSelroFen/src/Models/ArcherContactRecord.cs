/*
 * Holds one contact entry, built empty or filled from a JSON object; the JSON constructor casts
 * five keys directly, so a missing or unconvertible key makes it throw.
 */
using Newtonsoft.Json.Linq;

namespace EVREREN.Integration.SelroFen.Models
{
  public class ArcherContactRecord : ArcherMetadataBase
  {
    public int ContactType { get; set; }

    public int ContactSubType { get; set; }

    public bool IsDefault { get; set; }

    public string Value { get; set; }

    public ArcherContactRecord()
    {
    }

    public ArcherContactRecord(JObject c)
    {
      ContactType = (int)c["ContactType"];
      Id = (int)c["Id"];
      ContactSubType = (int)c["ContactSubType"];
      IsDefault = (bool)c["IsDefault"];
      Value = (string)c["Value"];
    }
  }
}
