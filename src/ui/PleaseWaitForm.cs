/*
 * Shows a fixed-size wait dialog with an IC card message that the user cannot close. Every
 * property read or write and every show or refresh call is a public method that goes through Run,
 * so callers on any thread reach the form on the thread that owns it.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace jp.or.telredor.ebidfw.relay.ui
{
	/// <summary>
	/// 処理待ち表示用フォーム.
	/// </summary>
	/// <remarks>
	/// 別スレッドのメッセージループで動くため、各操作はInvokeを通して行う。
	/// </remarks>
	public class PleaseWaitForm : Form
	{
		private Label messageLabel;

		public PleaseWaitForm()
		{
			this.messageLabel = new Label();
			this.messageLabel.Dock = DockStyle.Fill;
			this.messageLabel.Name = "messageLabel";
			this.messageLabel.Text = "ICカードにアクセスしています。\nしばらくお待ちください。";
			this.messageLabel.TextAlign = ContentAlignment.MiddleCenter;
			this.ClientSize = new Size(300, 80);
			this.Controls.Add(this.messageLabel);
			// Without a control box there is no close button, and the FormClosing handler also
			// turns a user close (for example Alt+F4) into hiding.
			this.ControlBox = false;
			this.FormBorderStyle = FormBorderStyle.FixedDialog;
			this.Name = "PleaseWaitForm";
			this.ShowInTaskbar = false;
			this.StartPosition = FormStartPosition.CenterScreen;
			this.Text = "電子入札補助アプリ";
			// 画面は閉じれないように設定（アプリケーションの終了やシャットダウンでは閉じる）
			this.FormClosing += (sender, e) => { if (e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; this.Visible = false; } };
		}

		/// <summary>
		/// UIスレッドで処理を実行し結果を返す.
		/// </summary>
		private T Run<T>(Func<T> action)
		{
			// Invoke returns object, so the cast unboxes value results such as bool or
			// FormStartPosition. Before the window handle exists, InvokeRequired is false and the
			// action runs directly on the calling thread.
			return this.InvokeRequired ? (T)this.Invoke(action) : action();
		}

		/// <summary>
		/// UIスレッドで処理を実行する.
		/// </summary>
		private void Run(Action action)
		{
			if (this.InvokeRequired)
			{
				// Invoke waits until the form's thread has run the action, so a Get call made
				// right after a Set sees the new value.
				this.Invoke(action);
			}
			else
			{
				action();
			}
		}

		public void SetVisible(bool visible) { Run(() => { this.Visible = visible; }); }
		public bool GetVisible() { return Run(() => this.Visible); }
		public void SetTopMost(bool topMost) { Run(() => { this.TopMost = topMost; }); }
		public bool GetTopMost() { return Run(() => this.TopMost); }
		public void SetText(string text) { Run(() => { this.Text = text; }); }
		public string GetText() { return Run(() => this.Text); }
		public void SetStartPosition(FormStartPosition startPosition) { Run(() => { this.StartPosition = startPosition; }); }
		public FormStartPosition GetStartPosition() { return Run(() => this.StartPosition); }
		public void ExecuteShow() { Run(() => this.Show()); }
		public void ExecuteRefresh() { Run(() => this.Refresh()); }

		/// <summary>
		/// 最前面に表示する.
		/// </summary>
		public void ExecuteShowMe()
		{
			Run(() =>
			{
				this.Show();
				// Activate brings the form forward and gives it focus, which Show alone does not
				// do for an already visible form.
				this.Activate();
			});
		}
	}
}
