using System;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace EVREREN.Integration.SelroFen.Models
{
  /// <summary>
  /// Runs one ArcherRestHelper method on its own thread. Callers poll Complete, then read response
  /// or ErrorInfo.
  /// </summary>
  public class ArcherCustomThread
  {
    private MethodInfo matchMethod;
    private object[] pArray;
    private object restHelper;
    private Thread runThread;
    public string ErrorInfo;
    public bool Running;
    public bool Complete;
    public object response;
    public string TrackingValue;

    /// <summary>
    /// ArcherCustomThread Constructor
    /// </summary>
    /// <param name="TrackingValue">Value to track and assoc. with the incoming result.</param>
    /// <param name="restHelper">Instance of an ArcherRestHelper</param>
    /// <param name="FunctionName">Function name within the instance</param>
    /// <param name="pArray">Parameters to send with the call</param>
    public ArcherCustomThread(string TrackingValue, object restHelper, string FunctionName, object[] pArray)
    {
      this.pArray = pArray;
      this.restHelper = restHelper;
      this.TrackingValue = TrackingValue;

      //load our method match, confirms validity
      matchMethod = typeof(ArcherRestHelper).GetMethods().FirstOrDefault(m => m.Name == FunctionName);
      // Matched by name only. With overloads the first one found is used, and pArray must fit its
      // parameters.
      if (matchMethod == null) { throw new Exception("Failed to find a function in ArcherRestHelper named '" + FunctionName + "'"); }
    }

    public void Start()
    {
      runThread = new Thread(Run);
      runThread.Start();
    }

    public void Run()
    {
      Running = true;

      //make the RestAPICall - wrap in try to capture thread errors
      try
      {
        // Exceptions thrown inside the invoked method arrive wrapped in TargetInvocationException,
        // so ErrorInfo holds the wrapper's message.
        response = matchMethod.Invoke(restHelper, pArray);
      }
      catch (Exception ex)
      {
        ErrorInfo = ex.Message;
      }

      Running = false;
      // Set after an error as well; check ErrorInfo to tell success from failure.
      Complete = true;
    }
  }
}
