/*
 * UDP receiver bound to the given endpoint. It treats each datagram as one whole message, decodes
 * it as ASCII and logs it through ParseMessage. It loops until an exception, and closing the
 * client, either from StopListening or in the finally block, ends the loop.
 */
using AuditLogListener.Interfaces;
using EVREREN.Integration.Common.Extensions;
using EVREREN.Integration.Common.Logging;
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace AuditLogListener.Listeners
{
  internal class InternalUdpListener : ListenerBase
  {
    private UdpClient m_udpClient = null;

    public InternalUdpListener(IPAddress ipAddress, int port)
    {
      IpAddress = ipAddress;
      Port = port;
    }

    public override void Listen(IPAddress ipAddress, int port)
    {
      var ipEndpoint = new IPEndPoint(ipAddress, port);
      // Each Receive overwrites this with the sender's address. Nothing reads it afterwards.
      var remoteIpEndpoint = new IPEndPoint(IPAddress.Any, 0);

      try {
        m_udpClient = new UdpClient(ipEndpoint);

        EVRERENLogger.Info(WriteMessageHeader());

        while (true) {
          EVRERENLogger.Debug("Waiting for a message... ");
          var incomingPacket = m_udpClient.Receive(ref remoteIpEndpoint);

          EVRERENLogger.Debug("Message received");
          var message = Encoding.ASCII.GetString(incomingPacket, 0, incomingPacket.Length);
          EVRERENLogger.Info(ParseMessage(message));
        }
      }
      catch (SocketException ex) {
        EVRERENLogger.Fatal("A SocketException was caught: " + ex.Unwind());
      }
      catch (Exception ex) {
        EVRERENLogger.Fatal("A general exception was caught: " + ex.Unwind());
      }
      finally {
        if (m_udpClient != null) {
          m_udpClient.Close();
        }
      }
    }

    public override void StopListening()
    {
      // Closing the client makes the blocked Receive in Listen throw, which ends its loop.
      m_udpClient.Close();
    }
  }
}
