/*
 * Holds creation and last-update stamps (dates and login ids); fields, records and selection
 * objects each carry one and nest its JSON.
 */
using Newtonsoft.Json.Linq;

namespace EVREREN.Integration.SelroFen.Models
{
  public class ArcherUpdateInformation
  {
    private static string ObjectType = "ArcherUpdateInformation";

    /// <summary>
    /// Dates are kept as unparsed strings, empty by default; both logins default to -1.
    /// </summary>
    public string UpdateDate { get; set; } = string.Empty;

    public string CreateDate { get; set; } = string.Empty;

    public int CreateLogin { get; set; } = -1;

    public int UpdateLogin { get; set; } = -1;

    public ArcherUpdateInformation()
    {
    }

    public ArcherUpdateInformation(string CreateDate, int CreateLogin, string UpdateDate, int UpdateLogin)
    {
      this.CreateDate = CreateDate;
      this.CreateLogin = CreateLogin;
      this.UpdateDate = UpdateDate;
      this.UpdateLogin = UpdateLogin;
    }

    /// <summary>
    /// The keys are written in the order CreateLogin, UpdateDate, CreateDate, UpdateLogin, which
    /// differs from the constructor's argument order.
    /// </summary>
    public JObject ToJSON()
    {
      JObject j = new JObject();
      j.Add("ObjectType", ObjectType);
      j.Add("CreateLogin", CreateLogin);
      j.Add("UpdateDate", UpdateDate);
      j.Add("CreateDate", CreateDate);
      j.Add("UpdateLogin", UpdateLogin);
      return j;
    }
  }
}
