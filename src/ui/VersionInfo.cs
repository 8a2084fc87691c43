/*
 * Shows a fixed-size dialog with the application name and the version string from the resources.
 * The OK button, which is also the accept button for Enter, closes it, and the OnShown and
 * OnFormClosed overrides set and clear the shared static flag.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace jp.or.telredor.ebidfw.relay.ui
{
	/// <summary>
	/// バージョン情報表示フォーム
	/// </summary>
	public class VersionInfo : Form
	{
		/// <summary>
		/// True while a VersionInfo is shown; cleared when it closes.
		/// </summary>
		public static bool VersionInfoRun;

		private Label versionLabel;
		private Button oKButton;

		public VersionInfo()
		{
			StartPosition = FormStartPosition.CenterScreen;
			InitializeComponent();
		}

		/// <summary>
		/// 表示時に実行中フラグを立てる
		/// </summary>
		protected override void OnShown(EventArgs e)
		{
			VersionInfoRun = true;
			base.OnShown(e);
		}

		/// <summary>
		/// 閉じる時に実行中フラグを落とす
		/// </summary>
		protected override void OnFormClosed(FormClosedEventArgs e)
		{
			VersionInfoRun = false;
			base.OnFormClosed(e);
		}

		private void InitializeComponent()
		{
			this.versionLabel = new Label();
			this.oKButton = new Button();
			this.SuspendLayout();
			// 
			// versionLabel
			// 
			this.versionLabel.Location = new Point(12, 20);
			this.versionLabel.Name = "versionLabel";
			this.versionLabel.Size = new Size(300, 40);
			this.versionLabel.Text = "電子入札補助アプリ\nバージョン " + global::CoreRelay.Properties.Resources.Version;
			// 
			// oKButton
			// 
			this.oKButton.Location = new Point(120, 70);
			this.oKButton.Name = "oKButton";
			this.oKButton.Size = new Size(80, 25);
			this.oKButton.Text = "OK";
			this.oKButton.Click += (sender, e) => Close();
			// 
			// VersionInfo
			// 
			this.AcceptButton = this.oKButton;
			this.ClientSize = new Size(324, 110);
			this.Controls.Add(this.versionLabel);
			this.Controls.Add(this.oKButton);
			this.FormBorderStyle = FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "VersionInfo";
			this.Text = "バージョン情報";
			this.ResumeLayout(false);
		}
	}
}
