/*
 * Runs a notification-area icon with a right-click menu on its own UI thread. SystemTray.TrayDisp
 * must run first, on the thread that is to own the icon: it installs a Windows Forms
 * synchronization context, builds the TrayMenu and then blocks in a message loop. SystemTray.Close
 * later sends TrayMenu.Close to that thread, which removes the icon. The menu handlers open the
 * allow-list, version, cache and log windows, or bring an already open window forward, and the
 * exit item only raises a shared end flag.
 */
using jp.or.telredor.ebidfw.relay.exception;
using System;
using System.ComponentModel;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace jp.or.telredor.ebidfw.relay.ui
{
    /// <summary>
    /// トレイメニュークラス
    /// </summary>
    public class SystemTray
    {
        private TrayMenu trayMenu;
        private SynchronizationContext trayContext;

        /// <summary>
        /// Throws NullReferenceException if called before TrayDisp has created the menu.
        /// The menu is closed on the tray thread, which owns its NotifyIcon; this call waits for it.
        /// </summary>
        public void Close()
        {
            trayContext.Send(state => trayMenu.Close(), null);
        }

        [STAThread]
        public void TrayDisp()
        {
            // The context is created before the menu so that Close can later marshal disposal back
            // to this thread; Application.Run then pumps messages here for the icon and its menu
            // until the loop ends.
            trayContext = new WindowsFormsSynchronizationContext();
            trayMenu = new TrayMenu();

            Application.Run();
        }
    }

    /// <summary>
    /// トレイメニュークラス
    /// </summary>
    public class TrayMenu : Component
    {
        /// <summary>
        /// These hold the last window opened from this menu, so a repeated click can bring that
        /// window forward instead of creating a second one.
        /// </summary>
        private CacheListConfiguratorPanel openCacheListPanel;
        private WhiteList openWhiteList;

        private System.ComponentModel.IContainer components;

        private System.Windows.Forms.NotifyIcon notifyIcon1;

        public TrayMenu() : base()
        {
            //この呼び出しはデザイナーで必要です。
            InitializeComponent();

            //ポップアップメニューの作成
            ContextMenuStrip cm = new ContextMenuStrip();

            //各メニューを作成し登録
            cm.Items.Add("許可URLリスト登録", null, DisplayWhiteList);
            cm.Items.Add("バージョン情報表示", null, DisplayVersion);
            cm.Items.Add("キャッシュ削除", null, DisplayCacheList);
            cm.Items.Add("ログ参照", null, DisplayLogFolder);
            cm.Items.Add("終了", null, SystemExit);

            //アイコンを右クリックしたときにポップアップ・メニューを表示する
            notifyIcon1.ContextMenuStrip = cm;

        }

        public void Close()
        {
            // Disposing the NotifyIcon removes it from the notification area; base.Dispose then
            // calls Dispose(true), which disposes the components container.
            notifyIcon1.Dispose();
            base.Dispose();
        }

        /// <summary>
        /// ホワイトリスト登録機能を呼び出す
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void DisplayWhiteList(Object sender, EventArgs e)
        {
            // The static run flag decides whether to create a new window; when the flag is already
            // set, TopMost is switched on and then off, which raises the existing window above the
            // others without leaving it pinned on top.
            if (!WhiteList.WhiteListRun)
            {
                WhiteList wl = new WhiteList();
                openWhiteList = wl;
                wl.Show();
            }
            else
            {
                openWhiteList.TopMost = true;
                openWhiteList.Refresh();
                openWhiteList.TopMost = false;
            }
        }

        /// <summary>
        /// システムの終了
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void SystemExit(Object sender, EventArgs e)
        {
            // Only raises the shared end flag; this handler does not close the icon or end the
            // message loop itself.
            CoreRelay.EndFlag = true;
        }
        /// <summary>
        /// バージョン情報表示
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void DisplayVersion(Object sender, EventArgs e)
        {
            if (!(VersionInfo.VersionInfoRun))
            {
                VersionInfo vi = new VersionInfo();
                vi.Show();
            }
        }

        /// <summary>
        /// キャッシュ削除機能を呼び出す
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void DisplayCacheList(Object sender, EventArgs e)
        {
            if (!(CacheListConfiguratorPanel.CacheControlRun))
            {
                CacheListConfiguratorPanel clcp = new CacheListConfiguratorPanel();
                openCacheListPanel = clcp;
                // A panel whose ShowFlag is false is still created and kept in openCacheListPanel,
                // but it stays hidden.
                if (clcp.ShowFlag)
                {
                    clcp.Show();
                }
                else
                {
                    clcp.Visible = false;
                }
            }
            else
            {
                openCacheListPanel.TopMost = true;
                openCacheListPanel.Refresh();
                openCacheListPanel.TopMost = false;
            }
        }

        /// <summary>
        /// ログフォルダを開く
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void DisplayLogFolder(Object sender, EventArgs e)
        {
            // アプリケーションが出力しているログフォルダを、エクスプローラで開く
            var hier = (log4net.Repository.Hierarchy.Hierarchy)CoreRelay.logger.Logger.Repository;
            // The log file path comes from the root logger's appender named
            // RollingLogFileAppender; the result is null when no such appender exists or when it
            // is not a FileAppender.
            var fileApp = hier.Root.GetAppender("RollingLogFileAppender") as log4net.Appender.FileAppender;
            if (fileApp == null)
            {
                // ログ出力設定が正しく定義されていないので、メッセージを表示して戻る
                MessageBox.Show("エラーが発生しました。\nログ出力設定が不正です。(既定のアペンダが見つかりません)",
                    "電子入札補助アプリ",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error,
                    MessageBoxDefaultButton.Button1,
                    MessageBoxOptions.DefaultDesktopOnly);

                return;
            }

            // ログ出力先のフォルダをエクスプローラで開く
            System.Diagnostics.Process.Start("explorer.exe", System.IO.Path.GetDirectoryName(
                fileApp.File));
        }

        /// <summary>
        /// 使用しているすべてのリソースをクリーンアップします。
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // components holds the NotifyIcon created in InitializeComponent, so disposing it here
            // also releases the icon.
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows フォーム デザイナで生成されたコード

        /// <summary>
        /// デザイナ サポートに必要なメソッドです。このメソッドの内容を
        /// コード エディタで変更しないでください。
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            //リソースの使用
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(TrayMenu));
            //トレイの設定
            this.notifyIcon1 = new System.Windows.Forms.NotifyIcon(this.components);
            this.notifyIcon1.Icon = ((System.Drawing.Icon)(resources.GetObject("notifyIcon1.Icon")));
            this.notifyIcon1.Text = "電子入札補助アプリ";
            this.notifyIcon1.Visible = true;

        }
        #endregion
    }
}
