/*
 * TCP receiver that accepts one client at a time, echoes each chunk it reads back to the sender
 * and gathers the chunks into one message. When the client closes the connection or a read fails,
 * the gathered text goes through ParseMessage and is logged, and the loop waits for the next
 * client. The accept loop runs until an exception, and the finally block stops the socket.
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
  internal class InternalTcpListener : ListenerBase
  {
    private TcpListener m_listener = null;

    public InternalTcpListener(IPAddress ipAddress, int port)
    {
      IpAddress = ipAddress;
      Port = port;
    }

    public override void Listen(IPAddress ipAddress, int port)
    {
      try {
        m_listener = new TcpListener(ipAddress, port);
        m_listener.Start();

        // The 1024-byte buffer is reused for every read, and each read's count decides how much of
        // it is decoded.
        var bytes = new byte[1024];

        EVRERENLogger.Info(WriteMessageHeader());

        while (true) {
          EVRERENLogger.Debug("Waiting for a connection...");

          // AcceptTcpClient blocks, and clients are served one after another, so a second sender
          // waits until the current connection ends.
          TcpClient client = m_listener.AcceptTcpClient();
          EVRERENLogger.Debug(string.Format("Connect on port {0} at ip {1} for TCP.", Port, IpAddress));

          NetworkStream stream = client.GetStream();
          var received = new StringBuilder();
          int i = TryReadFromStream(bytes, stream);

          while (i != 0) {
            string data = Encoding.ASCII.GetString(bytes, 0, i);
            // The decoded text is re-encoded for the echo, so any byte above 127 comes back as '?'
            // rather than as sent.
            byte[] msg = Encoding.ASCII.GetBytes(data);

            try {
              // A failed write is logged, but reading from the same client goes on.
              stream.Write(msg, 0, msg.Length);
            }
            catch (Exception ex) {
              EVRERENLogger.Fatal("An IOException was caught while writing to the stream. This probably means that the server closed the connection.: " + ex.Unwind());
            }

            received.Append(data);
            i = TryReadFromStream(bytes, stream);
          }

          // A message may arrive in several reads; it is whole once the sender closes the connection.
          if (received.Length > 0) {
            EVRERENLogger.Info(ParseMessage(received.ToString()));
          }

          client.Close();
        }
      }
      catch (SocketException ex) {
        EVRERENLogger.Fatal("A socket exception was caught: " + ex.Unwind());
      }
      catch (Exception ex) {
        EVRERENLogger.Fatal("A general exception was caught: " + ex.Unwind());
      }
      finally {
        if (m_listener != null) {
          // The null check covers StopListening having already stopped and cleared the listener
          // from another thread.
          m_listener.Stop();
        }
      }
    }

    /// <summary>
    /// Returns 0 both when the peer closes normally and when Read throws IOException, so the caller
    /// treats either one as the end of the message.
    /// </summary>
    private static int TryReadFromStream(byte[] bytes, NetworkStream stream)
    {
      int readResult = 0;

      try {
        readResult = stream.Read(bytes, 0, bytes.Length);
      }
      catch (System.IO.IOException) {
        EVRERENLogger.Warn("\r\nThe server closed the connection. If you are testing the connection from the ACP, this is expected behavior. After sending the test packet and receiving the acknowledgement, the ACP closes the connection.");
      }

      return readResult;
    }

    public override void StopListening()
    {
      // Stopping the listener makes a blocked AcceptTcpClient throw SocketException, and that ends
      // the accept loop in Listen.
      m_listener.Stop();
      m_listener = null;
    }
  }
}
