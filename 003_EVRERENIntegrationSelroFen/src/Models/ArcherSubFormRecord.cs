/*
 * Represents a sub-form record selection built from a content id, serialized as the shared base
 * JSON plus level id, level guid and the embedded record.
 */
using Newtonsoft.Json.Linq;

namespace EVREREN.Integration.SelroFen.Models
{
  public class ArcherSubFormRecord : ArcherSelectedObject
  {
    private static string ObjectType = "ArcherSubFormRecord";
    public string ApplicationGuid { get; set; } = string.Empty;
    public int ApplicationId { get; set; } = -1;
    public string LevelGuid { get; set; } = string.Empty;
    public int LevelId { get; set; } = -1;

    /// <summary>
    /// The content id is stored as the base Id, which BaseJsonObject writes out.
    /// </summary>
    public ArcherSubFormRecord(int ContentId)
    {
      Id = ContentId;
    }

    public ArcherRecord Record { get; set; }

    public override JObject ToJSON()
    {
      JObject j = BaseJsonObject(ObjectType);

      j.Add("LevelId", LevelId);
      j.Add("LevelGuid", LevelGuid);

      if (Record != null)
      {
        j.Add("Record", Record.ToJSON());
      }
      else
      {
        // An empty object keeps the Record key present when no record is loaded.
        j.Add("Record", new JObject());
      }

      return j;
    }
  }
}
