/*
 * Hosts the listener as a Windows service and runs it on a separate thread. OnStart only starts
 * that thread. The thread creates, initialises and runs the listener and keeps it in m_listener,
 * which OnStop uses to stop it.
 */
using System.ServiceProcess;
using System.Threading;
using AuditLogListener.Listeners;

namespace AuditLogListener
{
  internal class AuditLogListenerService : ServiceBase
  {
    private System.ComponentModel.IContainer components = null;

    private AuditLogListener.Listeners.AuditLogListener m_listener = null;

    private Thread m_listenerThread = null;


    public AuditLogListenerService()
    {
      this.InitializeComponent();
    }

    protected override void OnStart(string[] args)
    {
      // Listen does not return while receiving, so calling it here directly would keep OnStart
      // from completing.
      m_listenerThread = new Thread(StartListening);
      m_listenerThread.Start();
    }

    public void StartListening()
    {
      m_listener = new AuditLogListener.Listeners.AuditLogListener();
      m_listener.Init();
      m_listener.Listen();
    }

    protected override void OnStop()
    {
      // m_listener is assigned on the worker thread, so a stop that arrives before that assignment
      // finds null and stops nothing.
      if (m_listener != null)
        m_listener.StopListening();
    }

    protected override void Dispose(bool disposing)
    {
      if (disposing && (components != null)) {
        components.Dispose();
      }
      base.Dispose(disposing);
    }

    #region Component Designer generated code
    
    private void InitializeComponent()
    {
      this.components = new System.ComponentModel.Container();
      this.ServiceName = "AuditLogListenerService";
    }
    #endregion	
  }
}
