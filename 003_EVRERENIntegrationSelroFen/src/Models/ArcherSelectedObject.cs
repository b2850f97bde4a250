using Newtonsoft.Json.Linq;

namespace EVREREN.Integration.SelroFen.Models
{
  public abstract class ArcherSelectedObject
  {
    public int Id { get; set; } = -1;

    public string Guid { get; set; } = string.Empty;

    /// <summary>
    /// Getter-only: each instance gets its own object, which can be edited but not replaced.
    /// </summary>
    public ArcherUpdateInformation UpdateInformation { get; } = new ArcherUpdateInformation();

    /// <summary>
    /// Returns the JSON representation of the object.
    /// </summary>
    /// <returns></returns>
    public abstract JObject ToJSON();

    /// <summary>
    /// Builds a BaseJsonObject by injecting Id, Guid, ObjectType - these are very common elements beteen Archer instances, so this cuts down on abstract implementations.
    /// </summary>
    /// <param name="ObjectType"></param>
    /// <returns></returns>
    public JObject BaseJsonObject(string ObjectType)
    {
      // Subclasses add their properties after these four keys. JObject.Add throws on a duplicate
      // name, so subclasses must not add them again.
      JObject j = new JObject();
      j.Add("ObjectType", ObjectType);
      j.Add("Id", Id);
      j.Add("Guid", Guid);
      j.Add("UpdateInformation", UpdateInformation.ToJSON());
      return j;
    }
  }
}
