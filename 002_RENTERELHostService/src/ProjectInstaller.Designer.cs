namespace RENTEREL.Host.Service
{
    public partial class ProjectInstaller
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.RENTERELHostServiceProcessInstaller = new System.ServiceProcess.ServiceProcessInstaller();
            this.RENTERELHostServiceInstaller = new System.ServiceProcess.ServiceInstaller();
            // 
            // RENTERELHostServiceProcessInstaller
            // 
            this.RENTERELHostServiceProcessInstaller.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
            this.RENTERELHostServiceProcessInstaller.Password = null;
            this.RENTERELHostServiceProcessInstaller.Username = null;
            // 
            // RENTERELHostServiceInstaller
            // 
            this.RENTERELHostServiceInstaller.Description = "RENTEREL Host Service";
            this.RENTERELHostServiceInstaller.DisplayName = "RENTEREL Host Service";
            this.RENTERELHostServiceInstaller.ServiceName = "RENTERELHostService";
            this.RENTERELHostServiceInstaller.AfterInstall += new System.Configuration.Install.InstallEventHandler(this.RENTERELHostServiceInstaller_AfterInstall);
            // 
            // ProjectInstaller
            // 
            this.Installers.AddRange(new System.Configuration.Install.Installer[] {
            this.RENTERELHostServiceProcessInstaller,
            this.RENTERELHostServiceInstaller});
        }

        #endregion

        private System.ServiceProcess.ServiceProcessInstaller RENTERELHostServiceProcessInstaller;
        private System.ServiceProcess.ServiceInstaller RENTERELHostServiceInstaller;
    }
}
