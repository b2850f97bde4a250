/*
 * Describes one outgoing call: its path, body and verb (POST by default), a call number starting
 * at -1, and any object the caller attaches.
 */
namespace EVREREN.Integration.SelroFen.Models
{
  public class ArcherAsyncCall
  {
    public string CallPath { get; set; } = string.Empty;
    public string RequestBody { get; set; } = string.Empty;
    public string RequestType { get; set; } = "POST";

    public bool GetOverride { get; set; }
    public int CallId { get; set; } = -1;
    public object TrackingObject { get; set; }
  }
}
