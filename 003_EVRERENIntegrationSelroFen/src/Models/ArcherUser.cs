/*
 * Represents a user selection with read, update and delete flags, all false by default, serialized
 * as the shared base JSON plus those three flags.
 */
using Newtonsoft.Json.Linq;

namespace EVREREN.Integration.SelroFen.Models
{
  public class ArcherUser : ArcherSelectedObject
  {
    private static string ObjectType = "ArcherUser";

    public bool HasRead { get; set; }

    public bool HasUpdate { get; set; }

    public bool HasDelete { get; set; }

    public ArcherUser()
    {
    }

    public override JObject ToJSON()
    {
      JObject j = BaseJsonObject(ObjectType);

      j.Add("HasRead", HasRead);
      j.Add("HasUpdate", HasUpdate);
      j.Add("HasDelete", HasDelete);

      return j;
    }
  }
}
