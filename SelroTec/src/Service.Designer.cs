using System.ComponentModel;
using System.ServiceProcess;

namespace SelroTec
{
    partial class Service
    {
        /// <summary> 
        /// 必要なデザイナー変数です
        /// </summary>
        private IContainer components = null;

        private ServiceController serviceController;

        /// <summary> 
        /// 使用中のリソースをすべてクリーンアップします。
        /// </summary>
        /// <param name="disposing">マネージ リソースが破棄される場合 true、破棄されない場合は false です。</param>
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
            // serviceController
            serviceController = new ServiceController("SelroTec");

            // Service
            this.ServiceName = "Service";
        }

        #endregion
    }
}
