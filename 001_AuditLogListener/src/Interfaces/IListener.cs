/*
 * Contract for a listener bound to an address and port that can start on its stored or a given
 * endpoint and can be stopped.
 */
using System.Net;

namespace AuditLogListener.Interfaces
{
  public interface IListener
  {
    #region Properties

    IPAddress IpAddress { get; set; }
    
    int Port { get; set; }
    
    #endregion

    #region Methods

    void Listen();

    void Listen(IPAddress ipAddress, int port);

    void StopListening();

    #endregion
  }
}
