/*
 * Installer that registers AuditLogListenerService as a Windows service under the LocalService
 * account, with a description shown in the service list. Its ServiceName must match the name that
 * the service class and Main use, or the installed entry will not correspond to the running
 * service.
 */
using System.Configuration.Install;
using System.Linq;
using System.ServiceProcess;

namespace AuditLogListener
{
  using System.Security.Policy;

  public partial class ProjectInstaller : System.Configuration.Install.Installer
  {
    private System.ComponentModel.IContainer components = null;
		
    public ProjectInstaller()
    {
      this.InitializeComponent();
      this.serviceInstaller1.AfterInstall += new InstallEventHandler(serviceInstaller1_AfterInstall);
      
    }

    protected override void Dispose(bool disposing)
    {
      if (disposing && (components != null)) {
        components.Dispose();
      }
      base.Dispose(disposing);
    }

    #region Component Designer generated code

    private System.ServiceProcess.ServiceProcessInstaller serviceProcessInstaller1;
    private System.ServiceProcess.ServiceInstaller serviceInstaller1;

    private void InitializeComponent()
    {
      this.serviceProcessInstaller1 = new System.ServiceProcess.ServiceProcessInstaller();
      this.serviceInstaller1 = new System.ServiceProcess.ServiceInstaller();
      // 
      // serviceProcessInstaller1
      // 
      this.serviceProcessInstaller1.Account = System.ServiceProcess.ServiceAccount.LocalService;
      this.serviceProcessInstaller1.Password = null;
      this.serviceProcessInstaller1.Username = null;
      // 
      // serviceInstaller1
      // 
      this.serviceInstaller1.Description = "Listens on the configured port for messages from an Archer instance.  Logs the m" +
          "essages according to the logging configuration.";
      this.serviceInstaller1.ServiceName = "AuditLogListenerService";
      // 
      // ProjectInstaller
      // 
      this.Installers.AddRange(new System.Configuration.Install.Installer[] {
            this.serviceProcessInstaller1,
            this.serviceInstaller1});
    }
    #endregion

  }
}
