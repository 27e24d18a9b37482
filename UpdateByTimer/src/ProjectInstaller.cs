/*
 * Installs the program as a Windows service that runs as LocalSystem and starts automatically. The
 * service's name and description come from Method.WebSitePath, and the name adds that path's hash
 * in hexadecimal, so the name varies with the folder. The constructor calls Method.GetCurrentPath
 * first, then InitializeComponent, and then starts a hidden cmd.exe with redirected input. After
 * installation a handler types an sc start command for the service into that shell. Before
 * uninstall another handler types sc stop, and each of the two follows its command with exit.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;
using System.Diagnostics;


namespace UpdateByTimer
{
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        private System.ComponentModel.IContainer components = null;
        private ServiceProcessInstaller serviceProcessInstaller1;
        private ServiceInstaller serviceInstaller1;
        Process p = new Process();

        public ProjectInstaller()
        {
            Method.GetCurrentPath();

            InitializeComponent();

            p.StartInfo.FileName = "cmd.exe";
            p.StartInfo.UseShellExecute = false;
            p.StartInfo.RedirectStandardInput = true;
            p.StartInfo.RedirectStandardOutput = true;
            p.StartInfo.RedirectStandardError = true;
            p.StartInfo.CreateNoWindow = true;
            p.Start();
        }
        /// <summary>
        /// 清理所有正在使用的资源。
        /// </summary>
        /// <param name="disposing">如果应释放托管资源，为 true；否则为 false。</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }


        /// <summary>
        /// 设计器支持所需的方法 - 不要使用代码编辑器修改
        /// 此方法的内容。
        /// </summary>
        private void InitializeComponent()
        {
            this.serviceProcessInstaller1 = new System.ServiceProcess.ServiceProcessInstaller();
            this.serviceInstaller1 = new System.ServiceProcess.ServiceInstaller();
            // 
            // serviceProcessInstaller1
            // 
            this.serviceProcessInstaller1.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
            this.serviceProcessInstaller1.Password = null;
            this.serviceProcessInstaller1.Username = null;
            // 
            // serviceInstaller1
            // 
            this.serviceInstaller1.Description = Method.WebSitePath + "安装目录，示例公司对此软件的升级与维护服务";
            this.serviceInstaller1.ServiceName = "WelsaraUpdate-" + Method.WebSitePath.GetHashCode().ToString("X");
            this.serviceInstaller1.StartType = System.ServiceProcess.ServiceStartMode.Automatic;
            this.serviceInstaller1.BeforeInstall += new System.Configuration.Install.InstallEventHandler(this.serviceInstaller1_BeforeInstall);
            this.serviceInstaller1.AfterInstall += new System.Configuration.Install.InstallEventHandler(this.serviceInstaller1_AfterInstall);
            this.serviceInstaller1.BeforeUninstall += new System.Configuration.Install.InstallEventHandler(this.serviceInstaller1_BeforeUninstall);
            // 
            // Installers
            // 
            this.Installers.AddRange(new System.Configuration.Install.Installer[] {this.serviceProcessInstaller1,this.serviceInstaller1});
        }

        private void serviceInstaller1_BeforeInstall(object sender, InstallEventArgs e)
        {  
            
        }

        private void serviceInstaller1_AfterInstall(object sender, InstallEventArgs e)
        {
            // The name must match the ServiceName set in InitializeComponent, so the same prefix
            // and hex hash of Method.WebSitePath are rebuilt here. The trailing exit ends the
            // cmd.exe started by the constructor.
            string startServiceOrder = "sc start " + "WelsaraUpdate-" + Method.WebSitePath.GetHashCode().ToString("X");
            p.StandardInput.WriteLine(startServiceOrder);
            p.StandardInput.WriteLine("exit");
        }

        private void serviceInstaller1_BeforeUninstall(object sender, InstallEventArgs e)
        {
            string stopServiceOrder = "sc stop " + "WelsaraUpdate-" + Method.WebSitePath.GetHashCode().ToString("X");
            p.StandardInput.WriteLine(stopServiceOrder);
            p.StandardInput.WriteLine("exit");
        }
    }
}
