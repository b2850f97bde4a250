namespace AuditLogListener
{
  using System.ComponentModel;
  using System.Configuration.Install;
  using System.ServiceProcess;

  [RunInstaller(true)]
  public partial class ProjectInstaller : System.Configuration.Install.Installer
  {
    private void serviceInstaller1_AfterInstall(object sender, InstallEventArgs e)
    {

    }
  }
}
