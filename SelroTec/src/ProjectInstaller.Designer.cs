using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace SelroTec
{
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        /// <summary> 
        /// 必要なデザイナー変数です
        /// </summary>
        private IContainer components = null;

        private ServiceProcessInstaller serviceProcessInstaller;

        private ServiceInstaller serviceInstaller;

        public ProjectInstaller()
        {
            InitializeComponent();
        }

        /// <summary> 
        /// 使用中のリソースをすべてクリーンアップします
        /// </summary>
        /// <param name="disposing">マネージ リソースを破棄する場合は true、破棄しない場合は false です</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region コンポーネント デザイナーで生成されたコード

        /// <summary> 
        /// デザイナー サポートに必要なメソッドです。このメソッドの内容を 
        /// コード エディターで変更しないでください。
        /// </summary>
        private void InitializeComponent()
        {
            serviceProcessInstaller = new ServiceProcessInstaller();
            serviceInstaller = new ServiceInstaller();

            // serviceProcessInstaller
            serviceProcessInstaller.Account = ServiceAccount.LocalSystem;
            serviceProcessInstaller.Password = null;
            serviceProcessInstaller.Username = null;

            // serviceInstaller
            serviceInstaller.Description = "ALVEZA勤怠管理";
            serviceInstaller.DisplayName = "SelroTec";
            serviceInstaller.ServiceName = "SelroTec";
            serviceInstaller.ServicesDependedOn = new string[] { "Eventlog" };
            serviceInstaller.StartType = ServiceStartMode.Automatic;

            // ProjectInstaller
            Installers.AddRange(new Installer[] {
            serviceProcessInstaller,
            serviceInstaller});
        }

        #endregion
    }
}
