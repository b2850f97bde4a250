/*
 * Common base for the listeners. It holds the endpoint, routes the parameterless Listen to the
 * overload with the stored address and port, and turns a received audit message into one
 * pipe-delimited line. WriteMessageHeader lists the same fifteen columns in the same order that
 * ParseMessage writes them, so the two must change together.
 */
using AuditLogListener.Interfaces;
using System;
using System.Net;
using System.Text;

namespace AuditLogListener.Listeners
{
  public abstract class ListenerBase : IListener
  {
    public IPAddress IpAddress { get; set; }

    public int Port { get; set; }

    public virtual void Listen()
    {
      // Uses the stored endpoint, which the subclass constructors set, so a listener can start
      // without arguments.
      Listen(IpAddress, Port);
    }

    public abstract void Listen(IPAddress ipAddress, int port);

    public abstract void StopListening();

    public virtual string WriteMessageHeader()
    {
      return "Vendor|Product|Version|ArcherVersion|ArcherInstance|LogSourceIdentifier|EventTime|EventId|ArcherUserId|ArcherUserName|LogDate|MethodName|InputParameter|OutputValues|Success|";
    }

    public virtual string ParseMessage(string message)
    {
      var sb = new StringBuilder();
      // A message without the "vendor:" label is not in the expected layout and is returned
      // unchanged.
      int index = message.IndexOf("vendor:");

      if (index == -1) {
        return message;
      }

      try {
        // Each offset is the position of a literal label, and the fixed numbers below are those
        // label lengths. For example, ", product:" is 10 characters long, so a field starts at its
        // label index + 10 and ends at the next label's index.
        int productIndex = message.IndexOf(", product:");
        int versionIndex = message.IndexOf(", version:");
        int archerVersionIndex = message.IndexOf(", ArcherVersion:");
        int archerInstanceIndex = message.IndexOf(",ArcherInstance:");
        int logSourceIdentifierIndex = message.IndexOf(",LogSourceIdentifier:");
        int eventTimeIndex = message.IndexOf(",eventtime:");
        int eventIdIndex = message.IndexOf(",eventid:");
        int archerLogIndex = message.IndexOf(", ArcherLog:\"");

        // Example: in "vendor:X, product:Y..." index is 0 and productIndex is 8, so Substring(7,
        // 1) yields "X".
        string vendor = message.Substring(index + 7, productIndex - (index + 7));
        string product = message.Substring(productIndex + 10, versionIndex - (productIndex + 10));
        string version = message.Substring(versionIndex + 10, archerVersionIndex - (versionIndex + 10));
        string archerVersion = message.Substring(archerVersionIndex + 16, archerInstanceIndex - (archerVersionIndex + 16));
        string archerInstance = message.Substring(archerInstanceIndex + 16, logSourceIdentifierIndex - (archerInstanceIndex + 16));
        string logSourceIdentifier = message.Substring(logSourceIdentifierIndex + 21, eventTimeIndex - (logSourceIdentifierIndex + 21));
        string eventTime = message.Substring(eventTimeIndex + 11, eventIdIndex - (eventTimeIndex + 11));
        string eventId = message.Substring(eventIdIndex + 9, archerLogIndex - (eventIdIndex + 9));

        string archerLog = message.Substring(archerLogIndex + 12, message.Length - (archerLogIndex + 12));
        // The user and method labels are searched only in the text after the ArcherLog label, so
        // their offsets are relative to archerLog.
        int userIdIndex = archerLog.IndexOf(" UserId:");
        int userNameIndex = archerLog.IndexOf(" UserName:");
        int logDateIndex = archerLog.IndexOf(" LogDate:");
        int methodIndex = archerLog.IndexOf(" MethodName:");
        int inputIndex = archerLog.IndexOf(" InputParameter:");
        int outputIndex = archerLog.IndexOf(" OutputValues:");
        int successIndex = archerLog.IndexOf(" Success:");

        string userId = archerLog.Substring(userIdIndex + 8, userNameIndex - (userIdIndex + 8));
        string userName = archerLog.Substring(userNameIndex + 10, logDateIndex - (userNameIndex + 10));
        string logDate = archerLog.Substring(logDateIndex + 9, methodIndex - (logDateIndex + 9));
        string methodName = archerLog.Substring(methodIndex + 12, inputIndex - (methodIndex + 12));
        string inputParameter;
        string outputValues;
        string success;

        // Without OutputValues, InputParameter runs to the end of the log text, dropping its final
        // character.
        if (outputIndex == -1) {
          inputParameter = archerLog.Substring(inputIndex + 16, archerLog.Length - 1 - (inputIndex + 16));
        }
        else {
          inputParameter = archerLog.Substring(inputIndex + 16, outputIndex - (inputIndex + 16));
        }

        // A missing OutputValues leaves both it and Success empty. A missing Success alone lets
        // OutputValues run to the end, again dropping the final character.
        if (outputIndex == -1) {
          outputValues = string.Empty;
          success = string.Empty;
        }
        else if (successIndex == -1) {
          outputValues = archerLog.Substring(outputIndex + 14, archerLog.Length - 1 - (outputIndex + 14));
          success = string.Empty;
        }
        else {
          outputValues = archerLog.Substring(outputIndex + 14, successIndex - (outputIndex + 14));
          success = archerLog.Substring(successIndex + 9, archerLog.Length - 1 - (successIndex + 9));
        }

        // Every field is followed by "|", so the line ends with a trailing pipe, as the header
        // does.
        sb.Append(string.Format("{0}|", vendor));
        sb.Append(string.Format("{0}|", product));
        sb.Append(string.Format("{0}|", version));
        sb.Append(string.Format("{0}|", archerVersion));
        sb.Append(string.Format("{0}|", archerInstance));
        sb.Append(string.Format("{0}|", logSourceIdentifier));
        sb.Append(string.Format("{0}|", eventTime));
        sb.Append(string.Format("{0}|", eventId));
        sb.Append(string.Format("{0}|", userId));
        sb.Append(string.Format("{0}|", userName));
        sb.Append(string.Format("{0}|", logDate));
        sb.Append(string.Format("{0}|", methodName));
        sb.Append(string.Format("{0}|", inputParameter));
        sb.Append(string.Format("{0}|", outputValues));
        sb.Append(string.Format("{0}|", success));
      }
      catch (ArgumentOutOfRangeException) {
        return message;
      }

      return sb.ToString();
    }
  }
}
