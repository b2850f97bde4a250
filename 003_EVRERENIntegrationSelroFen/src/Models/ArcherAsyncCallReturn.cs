/*
 * Carries one call's outcome: the response text, error text and a failure flag, plus a call number
 * (-1 by default) and an attached object.
 */
namespace EVREREN.Integration.SelroFen.Models
{
  public class ArcherAsyncCallReturn
  {
    public string Response { get; set; } = string.Empty;
    public string ErrorMessage { get; set; } = string.Empty;

    public bool Failed { get; set; } = false;
    public int CallId { get; set; } = -1;
    public object TrackingObject { get; set; }
  }
}
