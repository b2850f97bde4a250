/*
 * Listener that reads address, IP-version flag, port and protocol from appSettings, then hands the
 * work to a TCP or UDP inner listener. Init must run before Listen. A failed parse clears
 * IsInitialized, and Listen then does nothing. StopListening forwards to the inner listener and
 * drops it.
 */
using AuditLogListener.Interfaces;
using EVREREN.Integration.Common.Extensions;
using EVREREN.Integration.Common.Logging;
using System;
using System.Configuration;
using System.Net;

namespace AuditLogListener.Listeners
{
  internal class AuditLogListener : ListenerBase
  {
    #region Fields

    private const string IP_ADDRESS = "ipAddress";

    private const string IS_IPV4 = "isIpv4";

    private const string PORT = "port";

    private const string IS_TCP = "isTcp";

    #endregion

    #region Properties

    public bool IsIpv4 { get; set; }

    public bool IsInitialized { get; set; }

    public bool IsTcp { get; set; }

    private IListener InternalListener { get; set; }

    #endregion

    #region Methods

    public void Init()
    {
      IsTcp = false;
      // IsInitialized is set first and cleared only in the catch, so a missing key or an
      // unparsable value leaves it false.
      IsInitialized = true;

      try {
        IpAddress = IPAddress.Parse(ConfigurationManager.AppSettings[IP_ADDRESS]);
        // IsIpv4 must parse, but the choice of inner listener depends only on IsTcp.
        IsIpv4 = bool.Parse(ConfigurationManager.AppSettings[IS_IPV4]);
        Port = int.Parse(ConfigurationManager.AppSettings[PORT]);
        IsTcp = bool.Parse(ConfigurationManager.AppSettings[IS_TCP]);

        if (IsTcp) {
          InternalListener = new InternalTcpListener(IpAddress, Port);
        }
        else {
          InternalListener = new InternalUdpListener(IpAddress, Port);
        }
      }
      catch (Exception ex) {
        IsInitialized = false;
        EVRERENLogger.Error("The listener could not be set up from its settings (ipAddress, isIpv4, port, isTcp): " + ex.Unwind());
      }
    }

    public override void Listen()
    {
      if (IsInitialized) {
        InternalListener.Listen(IpAddress, Port);
      }
    }

    /// <summary>
    /// This overload always creates a TCP inner listener for the given endpoint, whatever isTcp
    /// says, and replaces any existing one.
    /// </summary>
    public override void Listen(IPAddress ipAddress, int port)
    {
      InternalListener = new InternalTcpListener(ipAddress, port);
      InternalListener.Listen();
    }

    public override void StopListening()
    {
      // The null-conditional call makes stopping before Init, or stopping a second time, do
      // nothing.
      InternalListener?.StopListening();
      InternalListener = null;
    }

    #endregion
  }
}
