/*
 * Lists the cached host folders under a configured cache directory and lets the user delete one
 * folder or all of them. On load, each subdirectory name is decoded into a display name, and
 * dirMap records that name against the folder's full path while the same name is added to the list
 * view. The delete handlers look up paths through dirMap and keep the map and the list in step.
 * The static CacheControlRun flag is set in the constructor and cleared when the form closes or
 * when an error path disposes the form.
 */
using System;
using System.Windows.Forms;  //  UI配置のため。
using System.Drawing;
using System.Collections.Generic;
using System.Globalization;  //  日付／文字列変換のため。
using System.Xml;    //  XML書式化のため。
using System.Xml.Serialization;  //  XMLシリアライズ、逆シリアライズのため。
using System.IO;     //  ファイル操作のため。

using CoreRelay;
using CoreRelay.Properties;

namespace jp.or.telredor.ebidfw.relay.ui
{
	/// <summary>
	/// キャッシュ消去フォーム
	/// </summary>
	public class CacheListConfiguratorPanel : System.Windows.Forms.Form
	{
        /// <summary>
        /// Single column of the list view, created in InitializeListView rather than by the
        /// designer code.
        /// </summary>
        private System.Windows.Forms.ColumnHeader columnName;

        // コントロール制御フラグ
        public static bool CacheControlRun = false;

        private string cacheParentPath;
        /// <summary>
        /// Keys are decoded display names and equal the list items' text; values are full directory
        /// paths. Keeping the keys equal to the item text is how the delete handlers find a folder
        /// from a selected row.
        /// </summary>
        private Dictionary<String, String> dirMap = new Dictionary<String, String>();
        /// <summary>
        /// Starts true and is set true again at the end of a load that did not fail.
        /// </summary>
        public bool ShowFlag = true;        

		private System.ComponentModel.IContainer components;

        private System.Windows.Forms.Panel backPanel;
        private System.Windows.Forms.Button DeleteAllButton;
        private System.Windows.Forms.Button DeleteButton;
        private System.Windows.Forms.NotifyIcon myIcon;
        private System.Windows.Forms.ListView CacheListView;


        /// <summary>
		/// キャッシュ消去フォームを構築します。
		/// </summary>
        public CacheListConfiguratorPanel()
		{
            StartPosition = FormStartPosition.CenterScreen;

            // 制御開始フラグON
            CacheControlRun = true;  
            // Must run first, because the two calls after it use CacheListView and add a handler
            // to the form.
            InitializeComponent();
            InitializeComponentForClose();
            InitializeListView();
		}

        private void InitializeComponentForClose()
        {
            SuspendLayout();
            FormClosing += new FormClosingEventHandler(CacheList_FormClosing);
            ResumeLayout(false);
        }

        private void InitializeListView()
        {
            // FullRowSelect プロパティを True に設定します。 
            CacheListView.FullRowSelect = true;
            // GridLines プロパティを True に設定します。 
            CacheListView.GridLines = true;
            // View プロパティを Detail に設定します。 
            // これによって、リストビュー コントロールは、カラム ヘッダーを含んだ詳細情報
            // を使用してアイテムを表示するようになります。 
            CacheListView.View = View.Details;

            columnName = new ColumnHeader();
            columnName.Text = "キャッシュされているホスト名";
            // AutoResize on the next line replaces this width with one that fits the header text;
            // the load handler widens the column again.
            columnName.Width = CacheListView.Width - 4;
            columnName.AutoResize(ColumnHeaderAutoResizeStyle.HeaderSize);
 
            CacheListView.Columns.AddRange(new ColumnHeader[] { columnName });

            // ウインドウサイズ変更禁止
            MaximumSize = Size;
            MinimumSize = Size;
        }

        /// <summary>
        /// ロード時処理
        /// </summary>
        private void CacheListConfiguratorPanel_Load(object sender, EventArgs e)
        {
            try
            {
                // Environment placeholders such as %NAME% in the resource path are replaced with
                // their values before the directory is read.
                cacheParentPath = System.Environment.ExpandEnvironmentVariables(Resources.CacheDir);
                DirectoryInfo cacheParent = new DirectoryInfo(cacheParentPath);
                // foreachでlist.GetDirectories()でディレクトリリスト分ループ
                foreach (DirectoryInfo di in cacheParent.GetDirectories())
                {
                    // Turns '+' into '%' before unescaping, so "host+3A443" becomes "host%3A443"
                    // and then "host:443"; UrlDecode then applies form decoding to the result.
                    String name = System.Web.HttpUtility.UrlDecode(System.Uri.UnescapeDataString(di.Name.Replace('+', '%')));
                    // If two folders decode to the same name, Add throws, and the catch below
                    // shows an error and closes the form.
                    dirMap.Add(name, di.FullName);
                    CacheListView.Items.Add(name);
                    CacheListView.AutoResizeColumns(ColumnHeaderAutoResizeStyle.ColumnContent);

                    // After sizing to the content, a short column is widened to the client width
                    // so that it fills the view.
                    if (CacheListView.Columns[0].Width < CacheListView.ClientRectangle.Width)
                    {
                        //デザイン時に設定した，最初のカラムの幅．
                        CacheListView.Columns[0].Width = CacheListView.ClientRectangle.Width;
                    }
                }                           
            }
            catch (Exception f)
            {
                // Any failure, for example a missing cache directory, ends here. Returning after
                // Dispose skips the empty-list message and ShowFlag.
                MessageBox.Show("予期せぬエラーが発生しました。",
                                   "電子入札補助アプリ",
                                   MessageBoxButtons.OK,
                                   MessageBoxIcon.Hand,
                                   MessageBoxDefaultButton.Button1);

                CoreRelay.logger.Error("キャッシュ削除初期化エラー", f);
                
                // 制御開始フラグOFF
                CacheControlRun = false;
                Dispose();
                return;
            } 

            // With no subdirectories, the form still opens and only an information message is
            // shown.
            if (CacheListView.Items.Count == 0)
            {
                // キャッシュされたサイトがなければメッセージして終了
                MessageBox.Show("キャッシュ情報格納フォルダを検出できませんでした。", 
                                   "OK", 
                                   MessageBoxButtons.OK,
                                   MessageBoxIcon.Asterisk, 
                                   MessageBoxDefaultButton.Button1);
            }

            // Set at the end of every load that did not fail.
            ShowFlag = true;
        }

        private void DeleteButton_Click(object sender, System.EventArgs e)
        {
            try
            {
                string message;

                try
                {
                    // SelectedItems[0] throws when no row is selected; the inner catch then
                    // returns, so the click silently does nothing.
                    message = "選択したサイト " + CacheListView.SelectedItems[0].Text + " のキャッシュを削除しますか？" + "\n" +
                                        "削除する場合は、すべてのブラウザを閉じてから、" + "\n" +
                                        "「はい」を押してください。";
                }
                catch (Exception)
                {
                    return;
                }

                DialogResult result = MessageBox.Show(message,
                                                                "削除確認",
                                                                MessageBoxButtons.YesNo,
                                                                MessageBoxIcon.Exclamation,
                                                                MessageBoxDefaultButton.Button1);
                // Setting TopMost and then clearing it, with a Refresh in between, brings the form
                // to the front and repaints it after the dialog closes.
                TopMost = true;
                Refresh();
                TopMost = false;

                if (result == DialogResult.Yes)                                                               
                {
                    {
                        // The folder is deleted first, recursively, and only then are the map
                        // entry and the row removed. If Delete throws, both are left unchanged and
                        // the outer catch disposes the form.
                        Directory.Delete(dirMap[CacheListView.SelectedItems[0].Text], true);
                        dirMap.Remove(CacheListView.SelectedItems[0].Text);
                        CacheListView.Items.Remove(CacheListView.SelectedItems[0]);
                    }
                } 
            }                           
            catch (Exception f)
            {
                MessageBox.Show("予期せぬエラーが発生しました。",
                                   "電子入札補助アプリ",
                                   MessageBoxButtons.OK,
                                   MessageBoxIcon.Hand,
                                   MessageBoxDefaultButton.Button1);

                CoreRelay.logger.Error("キャッシュ削除エラー", f);

                // 制御開始フラグOFF
                CacheControlRun = false;
                Dispose();
            }
        }

        // 全て削除
        private void DeleteAllButton_Click(object sender, System.EventArgs e)
        {
            // The confirmation is shown outside the try, so only the deletion work below reaches
            // the error handler.
            DialogResult result = MessageBox.Show("全てのサイトのキャッシュを削除しますか？" + "\n" +
                                                                                "削除する場合は、すべてのブラウザを閉じてから、" + "\n" +
                                                                                "「はい」を押してください。",
                                                                            "削除確認",
                                                                            MessageBoxButtons.YesNo,
                                                                            MessageBoxIcon.Exclamation,
                                                                            MessageBoxDefaultButton.Button1);
            TopMost = true;
            Refresh();
            TopMost = false;
            try
            {
                if (result == DialogResult.Yes)                                                               
                {
                    // If one Delete throws partway, folders already removed stay removed, while
                    // dirMap and the list still hold every entry when the form is disposed.
                    foreach (KeyValuePair<string, string> pair in dirMap)
                    {
                        Directory.Delete(pair.Value, true);
                    }

                    // Clearing after the loop, rather than removing entries inside it, avoids
                    // changing the dictionary while foreach enumerates it.
                    dirMap.Clear();
                    CacheListView.Items.Clear();

                } 
            }
            catch (Exception f)
            {
                MessageBox.Show("予期せぬエラーが発生しました。",
                                   "電子入札補助アプリ",
                                   MessageBoxButtons.OK,
                                   MessageBoxIcon.Hand,
                                   MessageBoxDefaultButton.Button1);

                CoreRelay.logger.Error("キャッシュ全て削除エラー", f);

                // 制御開始フラグOFF
                CacheControlRun = false;
                Dispose();
            }
        }

        //デフォルトのフォームクロージングイベント　
         private void CacheList_FormClosing(object sender, FormClosingEventArgs e)
        {
            // 制御開始フラグOFF
            CacheControlRun = false;
        }

		/// <summary>
		/// 使用されているリソースをすべてクリーンアップします。
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			// True only when called through Dispose(). Disposing the container also releases
			// myIcon, which was created with components.
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			// Always called, so the base Form releases its own resources whether disposing is true
			// or false.
			base.Dispose( disposing );
		}

		/// <summary>
		/// デザイナ サポートに必要なメソッドです。このメソッドの内容を 
		/// コード エディタで変更しないでください。
		/// </summary>
		private void InitializeComponent()
		{
            this.components = new System.ComponentModel.Container();
            this.backPanel = new System.Windows.Forms.Panel();
            this.DeleteAllButton = new System.Windows.Forms.Button();
            this.DeleteButton = new System.Windows.Forms.Button();
            this.myIcon = new System.Windows.Forms.NotifyIcon(this.components);
            this.CacheListView = new System.Windows.Forms.ListView();
            this.backPanel.SuspendLayout();
            this.SuspendLayout();
            // 
            // backPanel
            // 
            this.backPanel.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.backPanel.Controls.Add(this.DeleteAllButton);
            this.backPanel.Controls.Add(this.DeleteButton);
            this.backPanel.Location = new System.Drawing.Point(10, 230);
            this.backPanel.Name = "backPanel";
            this.backPanel.Size = new System.Drawing.Size(344, 88);
            this.backPanel.TabIndex = 0;
            // 
            // DeleteAllButton
            // 
            this.DeleteAllButton.Location = new System.Drawing.Point(20, 51);
            this.DeleteAllButton.Name = "DeleteAllButton";
            this.DeleteAllButton.Size = new System.Drawing.Size(302, 23);
            this.DeleteAllButton.TabIndex = 2;
            this.DeleteAllButton.Text = "す べ て 削 除";
            this.DeleteAllButton.UseVisualStyleBackColor = true;
            this.DeleteAllButton.Click += new System.EventHandler(this.DeleteAllButton_Click);
            // 
            // DeleteButton
            // 
            this.DeleteButton.Location = new System.Drawing.Point(20, 13);
            this.DeleteButton.Name = "DeleteButton";
            this.DeleteButton.Size = new System.Drawing.Size(302, 23);
            this.DeleteButton.TabIndex = 1;
            this.DeleteButton.Text = "削\u3000\u3000除";
            this.DeleteButton.UseVisualStyleBackColor = true;
            this.DeleteButton.Click += new System.EventHandler(this.DeleteButton_Click);
            // 
            // myIcon
            // 
            this.myIcon.Text = "notifyIcon1";
            this.myIcon.Visible = true;
            // 
            // CacheListView
            // 
            this.CacheListView.Location = new System.Drawing.Point(10, 10);
            this.CacheListView.MultiSelect = false;
            this.CacheListView.Name = "CacheListView";
            this.CacheListView.Size = new System.Drawing.Size(344, 210);
            this.CacheListView.TabIndex = 1;
            this.CacheListView.UseCompatibleStateImageBehavior = false;
            // 
            // CacheListConfiguratorPanel
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(364, 324);
            this.Controls.Add(this.CacheListView);
            this.Controls.Add(this.backPanel);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "CacheListConfiguratorPanel";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "キャッシュ制御";
            this.TopMost = false;
            this.Load += new System.EventHandler(this.CacheListConfiguratorPanel_Load);
            this.backPanel.ResumeLayout(false);
            this.ResumeLayout(false);
		}
	}   
}
