/*
 * Represents a link selection, created either from an id or from a name and URL, and serialized as
 * the shared base JSON plus name, url and sort order.
 */
using Newtonsoft.Json.Linq;

namespace EVREREN.Integration.SelroFen.Models
{
  public class ArcherExternalLink : ArcherSelectedObject
  {
    private static string ObjectType = "ArcherExternalLink";

    public string Name { get; set; } = string.Empty;

    public string Url { get; set; } = string.Empty;

    public int SortOrder { get; set; } = -1;

    public ArcherExternalLink(int id)
    {
      Id = id;
    }

    public ArcherExternalLink(string Name, string Url)
    {
      this.Name = Name;
      this.Url = Url;
    }

    public override JObject ToJSON()
    {
      JObject j = BaseJsonObject(ObjectType);

      j.Add("Name", Name);
      j.Add("Url", Url);
      // SortOrder stays -1 unless a caller sets it.
      j.Add("SortOrder", SortOrder);

      return j;
    }
  }
}
