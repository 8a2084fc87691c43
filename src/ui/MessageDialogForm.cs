/*
 * Wraps a small fixed-size message window whose public methods may be called from any thread. Each
 * public method checks InvokeRequired. If the caller is not on the thread that owns the form, the
 * method runs its private Safe counterpart through Invoke, which waits for it to finish; for
 * getters, Invoke returns the result as an object that is cast back. Otherwise the Safe method
 * runs directly. PrintMessage appends lines to the text area and makes the form visible, while a
 * user close only hides the form, so the same instance and its text stay usable.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace jp.@or.telredor.ebidfw.relay.ui
{
	/// <summary>
	/// メッセージ表示用.
	/// </summary>
	public class MessageDialogForm : Form
	{
		/// <summary>必要なデザイナー変数です。</summary>
		private System.ComponentModel.IContainer components = null;
		/// <summary>
		/// Internal, so code in the same assembly can reach the text box without the marshalled
		/// methods. GetMessageArea likewise hands out the control itself, and calls on it still
		/// have to run on the form's thread.
		/// </summary>
		internal System.Windows.Forms.TextBox MessageArea;

		/// <summary>
		/// コンストラクター.
		/// </summary>
		public MessageDialogForm()
		{
			// 中央に表示されるよう設定
			this.StartPosition = FormStartPosition.CenterScreen;

			InitializeComponent();
		}
		/// <summary>
		/// 可視線の設定.
		/// </summary>
		public void SetVisible(bool visible)
		{
			if (this.InvokeRequired)
			{
				// Invoke blocks the calling thread until the UI thread has applied the value; the
				// object array must match delegateSetVisible's single bool parameter.
				this.Invoke(new delegateSetVisible(this.SetVisibleSafe), new Object[] { visible });
			}
			else
			{
				this.SetVisibleSafe(visible);
			}
		}
		/// <summary>
		/// 可視線の設定（セーフモード）.
		/// </summary>
		private void SetVisibleSafe(bool visible)
		{
			this.Visible = visible;
		}
		/// <summary>
		/// 視線
		/// </summary>
		public Boolean GetVisible()
		{
			// Invoke returns the delegate's result boxed as object, hence the cast back to
			// Boolean.
			return this.InvokeRequired ? (Boolean)this.Invoke(new delegateGetVisible(this.GetVisibleSafe)) : this.GetVisibleSafe();
		}
		/// <summary>
		/// 視線（セーフモード）
		/// </summary>
		private Boolean GetVisibleSafe()
		{
			return this.Visible;
		}
		/// <summary>
		/// 最前面設定
		/// </summary>
		public void SetTopMost(bool topMost)
		{
			if (this.InvokeRequired)
			{
				this.Invoke(new delegateSetTopMost(this.SetTopMostSafe), new Object[] { topMost });
			}
			else
			{
				this.SetTopMostSafe(topMost);
			}
		}
		/// <summary>
		/// 最前面設定（セーフモード）
		/// </summary>
		private void SetTopMostSafe(bool topMost)
		{
			this.TopMost = topMost;
		}
		/// <summary>
		/// 最前面取得
		/// </summary>
		public Boolean GetTopMost()
		{
			return this.InvokeRequired ? (Boolean)this.Invoke(new delegateGetTopMost(this.GetTopMostSafe)) : this.GetTopMostSafe();
		}
		/// <summary>
		/// 最前面取得（セーフモード）
		/// </summary>
		private Boolean GetTopMostSafe()
		{
			return this.TopMost;
		}
		/// <summary>
		/// テキスト設定
		/// </summary>
		public void SetText(string text)
		{
			if (this.InvokeRequired)
			{
				this.Invoke(new delegateSetText(this.SetTextSafe), new Object[] { text });
			}
			else
			{
				this.SetTextSafe(text);
			}
		}
		/// <summary>
		/// テキスト設定（セーフモード）
		/// </summary>
		private void SetTextSafe(string text)
		{
			this.Text = text;
		}
		/// <summary>
		/// テキスト取得
		/// </summary>
		public string GetText()
		{
			return this.InvokeRequired ? (string)this.Invoke(new delegateGetText(this.GetTextSafe)) : this.GetTextSafe();
		}
		/// <summary>
		/// テキスト取得（セーフモード）
		/// </summary>
		private string GetTextSafe()
		{
			return this.Text;
		}
		/// <summary>
		/// テキストボックス取得
		/// </summary>
		public TextBox GetMessageArea()
		{
			// Only the reference crosses threads; the caller receives the form's own TextBox.
			return this.InvokeRequired ? (TextBox)this.Invoke(new delegateGetMessageArea(this.GetMessageAreaSafe)) : this.GetMessageAreaSafe();
		}
		/// <summary>
		/// テキストボックス取得（セーフモード）
		/// </summary>
		private TextBox GetMessageAreaSafe()
		{
			return this.MessageArea;
		}
		/// <summary>
		/// ダイアログの開始位置を設定
		/// </summary>
		public void SetStartPosition(System.Windows.Forms.FormStartPosition startPosition)
		{
			if (this.InvokeRequired)
			{
				this.Invoke(new delegateSetStartPosition(this.SetStartPositionSafe), new Object[] { startPosition });
			}
			else
			{
				this.SetStartPositionSafe(startPosition);
			}
		}
		/// <summary>
		/// ダイアログの開始位置を設定（セーフモード）
		/// </summary>
		private void SetStartPositionSafe(System.Windows.Forms.FormStartPosition startPosition)
		{
			this.StartPosition = startPosition;
		}
		/// <summary>
		/// ダイアログの開始位置を取得
		/// </summary>
		public System.Windows.Forms.FormStartPosition GetStartPosition()
		{
			return this.InvokeRequired ? (System.Windows.Forms.FormStartPosition)this.Invoke(new delegateGetStartPosition(this.GetStartPositionSafe)) : this.GetStartPositionSafe();
		}
		/// <summary>
		/// ダイアログの開始位置を取得（セーフモード）
		/// </summary>
		private System.Windows.Forms.FormStartPosition GetStartPositionSafe()
		{
			return this.StartPosition;
		}
		/// <summary>
		/// 表示
		/// </summary>
		public void ExecuteShow()
		{
			if (this.InvokeRequired)
			{
				// Show is non-modal, so the call returns once the form is displayed, not when it
				// closes.
				this.Invoke(new delegateExecuteShow(this.ShowSafe));
			}
			else
			{
				this.ShowSafe();
			}
		}
		/// <summary>
		/// 表示（セーフモード）
		/// </summary>
		private void ShowSafe()
		{
			// 前面ウィンドウ制御はフォームのプロパティ
			this.Show();
		}
		/// <summary>
		/// テキスト消去
		/// </summary>
		public void ClearText()
		{
			if (this.InvokeRequired)
			{
				this.Invoke(new delegateClearText(this.ClearTextSafe));
			}
			else
			{
				this.ClearTextSafe();
			}
		}
		/// <summary>
		/// テキスト消去（セーフモード）
		/// </summary>
		private void ClearTextSafe()
		{
			this.MessageArea.Clear();
		}
		/// <summary>
		/// メッセージ印刷
		/// </summary>
		public void PrintMessage(string argMessage)
		{
			if (this.InvokeRequired)
			{
				this.Invoke(new delegatePrintMessage(this.PrintMessageSafe), new Object[] { argMessage });
			}
			else
			{
				this.PrintMessageSafe(argMessage);
			}
		}
		/// <summary>
		/// メッセージ印刷（セーフモード）
		/// </summary>
		private void PrintMessageSafe(string argMessage)
		{
			// An empty string appends nothing but still shows and repaints the form. A null
			// argument is not equal to "", and concatenating null yields just the line break, so
			// null adds an empty line.
			if (argMessage != "")
			{
				//参照した場合にアクティブにするメソッド
				MessageArea.HideSelection = false;
				// Each message ends with CRLF, so successive calls give one line per message,
				// added after the existing text.
				MessageArea.AppendText(argMessage + "\r\n");
			}
			if (!this.Visible)
			{
				// A form that is hidden, for example after the user closed it, reappears when the
				// next message arrives.
				this.Show();
			}
			// Refresh repaints synchronously, so new text is drawn even if the UI thread does not
			// return to its message loop between calls.
			this.Refresh();
		}
		/// <summary>
		/// イベントハンドラ群.
		/// </summary>
		#region event handler implementation
		private void MessageDialogForm_FormClosing(object sender, FormClosingEventArgs e)
		{
			// 画面は閉じれないように設定
			// A close by the user or by a Close call is cancelled and the form is only hidden, so
			// the same instance can be shown again; an application exit or a shutdown closes it.
			if (e.CloseReason == CloseReason.UserClosing)
			{
				e.Cancel = true;
				this.Visible = false;
			}
		}
		#endregion

		/// <summary>
		/// 使用中のすべてのリソースをクリーンアップします。
		/// </summary>
		/// <param name="disposing">マネージ リソースが破棄される場合 true、破棄されない場合は false です。</param>
		protected override void Dispose(bool disposing)
		{
			// components is never assigned in this class; child controls are released by
			// base.Dispose.
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Windows フォーム デザイナーで生成されたコード

		/// <summary>
		/// デザイナー サポートに必要なメソッドです。
		/// </summary>
		private void InitializeComponent()
		{
			this.MessageArea = new System.Windows.Forms.TextBox();
			this.SuspendLayout();
			// 
			// MessageArea
			// 
			this.MessageArea.Cursor = System.Windows.Forms.Cursors.Default;
			this.MessageArea.Font = new System.Drawing.Font("メイリオ", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
			this.MessageArea.Location = new System.Drawing.Point(0, 0);
			this.MessageArea.Multiline = true;
			this.MessageArea.Name = "MessageArea";
			this.MessageArea.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
			this.MessageArea.Size = new System.Drawing.Size(283, 262);
			this.MessageArea.TabIndex = 1;
			// 
			// MessageDialogForm
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.AutoScroll = true;
			this.ClientSize = new System.Drawing.Size(284, 262);
			this.Controls.Add(this.MessageArea);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MaximumSize = new System.Drawing.Size(300, 3000);
			this.MinimizeBox = false;
			this.Name = "MessageDialogForm";
			this.ShowIcon = false;
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "MessageDialog";
			this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.MessageDialogForm_FormClosing);
			this.ResumeLayout(false);
			this.PerformLayout();

		}

		#endregion

		/// <summary>
		/// デリゲートメソッド群.
		/// </summary>
		#region delegate method definition
		private delegate void delegateClearText();
		/// <summary>
		/// Each delegate has the signature of one Safe method, because Control.Invoke takes a
		/// Delegate plus its arguments as an object array.
		/// </summary>
		private delegate void delegateExecuteShow();
		private delegate TextBox delegateGetMessageArea();
		private delegate System.Windows.Forms.FormStartPosition delegateGetStartPosition();
		private delegate string delegateGetText();
		private delegate Boolean delegateGetTopMost();
		private delegate Boolean delegateGetVisible();
		private delegate void delegatePrintMessage(string argMessage);
		private delegate void delegateSetStartPosition(System.Windows.Forms.FormStartPosition startPosition);
		private delegate void delegateSetText(string text);
		private delegate void delegateSetTopMost(bool topMost);
		private delegate void delegateSetVisible(bool visible);
		#endregion
	}
}
