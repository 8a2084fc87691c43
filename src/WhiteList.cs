/*
 * Loads the allowed-URL list from EbWhiteList.txt under ShareData.PropDir into a one-column detail
 * list view when the form loads. The user can add the text box's contents or remove the selected
 * row. On closing, the form asks whether to save and, on Yes, rewrites the file with the non-empty
 * rows. The static WhiteListRun flag is true from construction until the form closes or loading
 * fails. After every change, the column is resized to fit its content but kept at least as wide as
 * the view's client area.
 */
using System;
using System.Windows.Forms;
using System.IO;
using System.Collections.Generic;

namespace jp.or.telredor.ebidfw.relay
{
	/// <summary>
	/// 許可URLリスト登録フォーム
	/// </summary>
	public partial class WhiteList : Form
	{
		private System.Windows.Forms.ColumnHeader columnName;
		public static bool WhiteListRun;

		public WhiteList()
		{
            StartPosition = FormStartPosition.CenterScreen;
            WhiteListRun = true;
		
			//
			// The InitializeComponent() call is required for Windows Forms designer support.
			//
			InitializeComponent();
		
			InitializeComponentForClose();
			InitializeListView();
		}

		#region "初期化"
		/// <summary>
		/// 初期化補助
		/// </summary>
		void InitializeComponentForClose()
		{
			SuspendLayout();
			FormClosing += new FormClosingEventHandler(WhiteListFormClosing);
			ResumeLayout(false);
		}

		/// <summary>
		/// WhiteListView コントロールの初期化
		/// </summary>
		void InitializeListView()
		{
			this.whitelistView.FullRowSelect = true;
			this.whitelistView.GridLines = true;
			this.whitelistView.View = View.Details;
		
			// ListView へ列追加
			this.columnName = new System.Windows.Forms.ColumnHeader();
	
			// columnName
			this.columnName.Text = "許可されたサイトのURL";
			// A width of -1 sizes the column to its longest item. Load and each edit recompute it.
			this.columnName.Width = -1;
			// 順に追加
			var columns = new ColumnHeader[] {
							this.columnName
		
						};
			this.whitelistView.Columns.AddRange(columns);
			
			// Pinning the minimum and maximum size to the current size blocks resizing, together
			// with the fixed dialog border.
			this.MaximumSize = Size;
			this.MinimumSize = Size;
		}
		#endregion
		#region "フォーム操作"
		/* フォーム操作関連 --------------------------------------------------- */
		/// <summary>
		/// フォームロード時
		/// ホワイトリスト読み込み処理
		/// </summary>
		void WhiteListFormLoad(object sender, EventArgs e)
		{
			try {
				// ReadAllLines throws if the file is missing or unreadable, which leads to the
				// catch below. Every line, blank ones included, becomes a row.
				foreach (string item in File.ReadAllLines(ShareData.PropDir + "EbWhiteList.txt"))
					whitelistView.Items.Add(item);
				whitelistView.AutoResizeColumns(ColumnHeaderAutoResizeStyle.ColumnContent);
				// If the content is narrower than the view, the column is stretched, e.g. content
				// 200 px and client 342 px gives 342 px.
				if (whitelistView.Columns[0].Width < whitelistView.ClientRectangle.Width)
					whitelistView.Columns[0].Width = whitelistView.ClientRectangle.Width;
			}
			catch (Exception ex) {
				MessageBox.Show("予期せぬエラーが発生しました。", "電子入札補助アプリ", MessageBoxButtons.OK, MessageBoxIcon.Error);
				CoreRelay.logger.Error("許可URLリスト読み込みエラー",ex);
				WhiteListRun = false;
				// Disposes the form after the failed load. WhiteListRun has already been cleared.
				base.Dispose();
			}
			
		}

		/// <summary>
		/// 追加ボタン操作時
		/// </summary>
		void AddButtonClick(object sender, EventArgs e)
		{
			// Only the empty string is rejected, so whitespace-only text and duplicates are still
			// added.
			if (urlBox.Text != "") {
				whitelistView.Items.Add(urlBox.Text);
				whitelistView.AutoResizeColumns(ColumnHeaderAutoResizeStyle.ColumnContent);
				if (whitelistView.Columns[0].Width < whitelistView.ClientRectangle.Width)
					whitelistView.Columns[0].Width = whitelistView.ClientRectangle.Width;
				whitelistView.EnsureVisible(whitelistView.Items.Count-1);
				urlBox.Text = "";
			}
			urlBox.Focus();
		}
		
		/// <summary>
		/// 削除ボタン操作時
		/// </summary>
		void DeleteButtonClick(object sender, EventArgs e)
		{
			try {
				// With no selection, SelectedItems[0] throws ArgumentOutOfRangeException, which is
				// swallowed so the click does nothing.
				whitelistView.Items.Remove(whitelistView.SelectedItems[0]);
				whitelistView.AutoResizeColumns(ColumnHeaderAutoResizeStyle.ColumnContent);
				if (whitelistView.Columns[0].Width < whitelistView.ClientRectangle.Width)
					whitelistView.Columns[0].Width = whitelistView.ClientRectangle.Width;
				
			} catch (ArgumentOutOfRangeException) {}
		}

		void WhiteListFormClosing(object sender, FormClosingEventArgs e)
		{
			try {
				// Setting TopMost, refreshing and clearing it again raises and repaints the form
				// before and after the prompt.
				TopMost = true;
				Refresh();
				TopMost = false;
				DialogResult result
					= MessageBox.Show("変更した情報の保存を行いますか？", "       許可URLリスト登録",
										   MessageBoxButtons.YesNo,
										   MessageBoxIcon.None,
										   MessageBoxDefaultButton.Button1);
				TopMost = true;
				Refresh();
				TopMost = false;
				if (result == System.Windows.Forms.DialogResult.Yes) {
					
					// The file is overwritten, and blank rows are skipped, so blank lines read on
					// load are dropped on save.
					using (StreamWriter domainFile = new StreamWriter(ShareData.PropDir + "EbWhiteList.txt")) {
						foreach(ListViewItem item in whitelistView.Items){
							if(item.Text != "")
								domainFile.WriteLine(item.Text);
						}
					} MessageBox.Show("保存しました。");
				}
			} catch (Exception ex) {
				MessageBox.Show("予期せぬエラーが発生しました。", "電子入札補助アプリ", MessageBoxButtons.OK, MessageBoxIcon.Error);
				CoreRelay.logger.Error("許可URLリスト書き込みエラー",ex);
				WhiteListRun = false;
			}
			// Cleared on every close, whether the answer was Yes or No and whether saving
			// succeeded.
			WhiteListRun = false;
		}

		/// <summary>
		/// 後処理をする、クリーンアップをする
		/// </summary>
		/// <param name="disposing">マネージリソースを破棄する場合はtrue、それ以外はfalse。</param>
		protected override void Dispose(bool disposing)
		{
			if (disposing) {
				// components owns the NotifyIcon, so disposing it also disposes the tray icon.
				if (components != null) {
					components.Dispose();
				}
			}
			base.Dispose(disposing);
		}
		#endregion


	}
}
