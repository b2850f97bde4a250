/*
 * Represents a cross-reference selection built as a stub from a content id, serialized as the
 * shared base JSON plus level id, level guid and the linked record.
 */
using Newtonsoft.Json.Linq;

namespace EVREREN.Integration.SelroFen.Models
{
  public class ArcherCrossReferenceRecord : ArcherSelectedObject
  {
    private static string ObjectType = "ArcherCrossReferenceRecord";
    public string LevelGuid { get; set; } = string.Empty;

    public int LevelId { get; set; } = -1;

    public string ApplicationGuid { get; set; } = string.Empty;

    public int ApplicationId { get; set; } = -1;

    //This builds a stub of this cross reference record - just provide the contentId
    public ArcherCrossReferenceRecord(int ContentId)
    {
      // The content id becomes the base Id, which BaseJsonObject writes out.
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
        // An empty object keeps the Record key present, so the JSON has the same shape whether or
        // not a record is loaded.
        j.Add("Record", new JObject());
      }

      return j;
    }
  }
}
