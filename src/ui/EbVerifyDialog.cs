/*
 * Shows a list of messages one page at a time in a read-only text box, with buttons to step back
 * and forth through them and to close. The constructor reads optional width and height settings
 * through the shared data's environment access, then builds the controls and applies that size.
 * SetMessages supplies the pages, and the Load handler shows the first one. ShowPage is where
 * currentPage is clamped and the buttons are enabled or disabled; the click handlers only move the
 * index and then call it. The SizeChanged handler recentres the button row whenever the form is
 * resized.
 */
using jp.@or.telredor.ebidfw.common.exception;
using jp.@or.telredor.ebidfw.common.utility.environment;
using log4net;
using System;
using System.ComponentModel;
using System.Reflection;
using System.Windows.Forms;

namespace jp.@or.telredor.ebidfw.relay.ui
{
    /// <summary>
	/// ユーザ情報確認の表示に用いるダイアログ.
	/// <p>ユーザ情報確認の画面表示を変更する場合、このクラスの変更が必要。</p>
	/// </summary>
    public class EbVerifyDialog : Form
    {
		/// <summary>幅を取得するプロパティのキー</summary>
        private static readonly string KeyWidth = "EbVerifyDialog.WIDTH";
		/// <summary>高さを取得するプロパティのキー</summary>
        private static readonly string KeyHeight = "EbVerifyDialog.HEIGHT";

        /// <summary>ロガーオブジェクト</summary>
        private static ILog logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>表示するメッセージリスト</summary>
        private string[] messages = null;
        /// <summary>
        /// Index of the message on screen; ShowPage pulls it back into 0..messages.Length-1 after
        /// each step.
        /// </summary>
        private int currentPage = 0;

        /// <summary>
        /// Default size in pixels, kept when the environment settings are missing or cannot be
        /// parsed.
        /// </summary>
        private int width = 640;
        private int height = 480;

        /// <summary>必要なデザイナー変数です。</summary>
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.Panel pnlBase;
        private System.Windows.Forms.Panel pnlCenter;
        private System.Windows.Forms.TextBox txtResult;
        private System.Windows.Forms.FlowLayoutPanel pnlSouth;
        private System.Windows.Forms.Button btnPrev;
        private System.Windows.Forms.Button btnNext;
        private System.Windows.Forms.Button btnClose;

        /// <summary>
        /// コンストラクター.
        /// </summary>
		/// <param name="argShareData">共有データ</param>
		/// <exception cref="EnvironmentException">環境構築に不備があった場合</exception>
        public EbVerifyDialog(ShareData argShareData)
        {
            // Runs before InitializeComponent so the configured width and height are known when
            // Size is applied below.
            InitEnvironment(argShareData);

            try
            {
                InitializeComponent();

                // Replaces the designer's 640x480 ClientSize with an outer Size taken from the
                // settings or the defaults.
                Size = new System.Drawing.Size(width, height);
                StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;

            }
            catch (Exception ex)
            {
                // Failures while building the form are only logged, so construction still returns
                // a dialog.
                logger.Error(ex);
            }
        }

        /// <summary>
        /// 表示するメッセージ列を設定する.
        /// </summary>
		/// <param name="argMessages">表示するメッセージ列</param>
        public void SetMessages(string[] argMessages)
        {
            // The page resets to the first message. ShowPage runs on Load, so messages set before
            // the dialog is shown appear at once; messages set afterwards are displayed only after
            // Prev or Next is pressed.
            this.messages = argMessages;
            this.currentPage = 0;
        }

        /// <summary>
        /// 環境構築を初期化する.
        /// </summary>
		/// <param name="argShareData">共有データ</param>
		/// <exception cref="EnvironmentException">環境構築に不備があった場合</exception>
        private void InitEnvironment(ShareData argShareData)
        {
            EnvironmentDataAccess env = null;

            // 共有データから環境構築の読込みは初期化メソッドへ移動
            try
            {
                env = argShareData.GetEnvironmentDataAccess();
            }
            catch (EnvironmentException ee)
            {
                // Without environment access both sizes keep their defaults; the exception is
                // logged and not rethrown.
                logger.Error(ee);
                //共通関数（init）処理から、webアプリ以外の処理にて流入しているので、
                //handle済み例外とすることにより破棄
                return;
            }

            try
            {
                // A missing key (null) keeps the default. A value that int.Parse rejects, such as
                // "abc", is logged as a warning and also keeps the default. Width and height use
                // separate try blocks so one bad value does not skip the other.
                string str = env.GetEnvironment(KeyWidth);
                if (str != null) { width = int.Parse(str); }
            }
            catch (Exception ex)
            {
                logger.Warn(ex);
            }
            try
            {
                string str = env.GetEnvironment(KeyHeight);
                if (str != null) { height = int.Parse(str); }
            }
            catch (Exception ex)
            {
                logger.Warn(ex);
            }

        }

        private void ShowPage()
        {
            // A null or empty list shows a placeholder and disables both buttons.
            if (messages == null || messages.Length == 0)
            {
                currentPage = 0;
                txtResult.Text = "表示する内容がありません。";
                btnPrev.Enabled = false;
                btnNext.Enabled = false;

                return;
            }

            if (currentPage <= 0)
            {
                currentPage = 0;
                btnPrev.Enabled = false;
            }
            else
            {
                btnPrev.Enabled = true;
            }
            // With three messages and currentPage 2 or higher, the index stays at 2 and Next is
            // disabled while Prev stays enabled. With one message, both buttons end up disabled.
            if (currentPage >= messages.Length - 1)
            {
                currentPage = messages.Length - 1;
                btnNext.Enabled = false;
            }
            else
            {
                btnNext.Enabled = true;
            }

            txtResult.Text = messages[currentPage];
            // Puts the caret at the start of the new text.
            txtResult.SelectionStart = 0;

        }

        private void BtnClose_Click(object sender, EventArgs e)
        {
            Close();
        }

        private void BtnNext_Click(object sender, EventArgs e)
        {
            currentPage++;
            ShowPage();
        }

        private void BtnPrev_Click(object sender, EventArgs e)
        {
            currentPage--;
            ShowPage();
        }

        private void EbVerifyDialog_Load(object sender, EventArgs e)
        {
            ShowPage();
        }

        private void EbVerifyDialog_Shown(object sender, EventArgs e)
        {
            // Activates the form, then turns TopMost off and on again to reapply the topmost
            // setting once the dialog is visible; it stays topmost afterwards.
            Activate();
            TopMost = true;
            TopMost = false;
            TopMost = true;
            this.Refresh();
        }

		private void EbVerifyDialog_SizeChanged(object sender, EventArgs e)
		{
			// Adds up each button's width and horizontal margins: with the designer sizes 53, 53
			// and 75 and the default 3-pixel margins, that is 181 + 18 = 199. At a 640-pixel
			// client width, the left padding becomes 320 - 99 = 221 (integer division), which
			// centres the row.
			int buttonWidthTotal = 0;
			foreach (Control ctr in this.pnlSouth.Controls)
			{
				buttonWidthTotal += ctr.Size.Width;
				buttonWidthTotal += ctr.Margin.Left;
				buttonWidthTotal += ctr.Margin.Right;
			}
			// 下段 ボタン　はPaddingの指定で中央寄せ
			this.pnlSouth.Padding = new Padding(
				(this.ClientSize.Width / 2) - (buttonWidthTotal / 2),
				0, 0, 0);
		}

        /// <summary>
        /// 使用中のすべてのリソースをクリーンアップします。
        /// </summary>
        /// <param name="disposing">マネージ リソースが破棄される場合 true、破棄されない場合は false です。</param>
        protected override void Dispose(bool disposing)
        {
            // components is never assigned in this class, so the guard skips it; the child
            // controls are released through base.Dispose.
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
            this.pnlBase = new System.Windows.Forms.Panel();
            this.pnlCenter = new System.Windows.Forms.Panel();
            this.txtResult = new System.Windows.Forms.TextBox();
            this.pnlSouth = new System.Windows.Forms.FlowLayoutPanel();
            this.btnPrev = new System.Windows.Forms.Button();
            this.btnNext = new System.Windows.Forms.Button();
            this.btnClose = new System.Windows.Forms.Button();
            this.pnlBase.SuspendLayout();
            this.pnlCenter.SuspendLayout();
            this.pnlSouth.SuspendLayout();
            this.SuspendLayout();
            // 
            // pnlBase
            // 
            this.pnlBase.Controls.Add(this.pnlCenter);
            this.pnlBase.Controls.Add(this.pnlSouth);
            this.pnlBase.Dock = System.Windows.Forms.DockStyle.Fill;
            this.pnlBase.Location = new System.Drawing.Point(0, 0);
            this.pnlBase.Name = "pnlBase";
            this.pnlBase.Size = new System.Drawing.Size(640, 480);
            this.pnlBase.TabIndex = 0;
            // 
            // pnlCenter
            // 
            this.pnlCenter.Controls.Add(this.txtResult);
            this.pnlCenter.Dock = System.Windows.Forms.DockStyle.Fill;
            this.pnlCenter.Location = new System.Drawing.Point(0, 0);
            this.pnlCenter.Name = "pnlCenter";
            this.pnlCenter.Size = new System.Drawing.Size(640, 451);
            this.pnlCenter.TabIndex = 0;
            // 
            // txtResult
            // 
            this.txtResult.Dock = System.Windows.Forms.DockStyle.Fill;
            this.txtResult.Font = new System.Drawing.Font("MS UI Gothic", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.txtResult.Location = new System.Drawing.Point(0, 0);
            this.txtResult.Margin = new System.Windows.Forms.Padding(10, 20, 10, 20);
            this.txtResult.Multiline = true;
            this.txtResult.Name = "txtResult";
            this.txtResult.ReadOnly = true;
            this.txtResult.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.txtResult.Size = new System.Drawing.Size(640, 451);
            this.txtResult.TabIndex = 0;
            // 
            // pnlSouth
            // 
            this.pnlSouth.AutoSize = true;
            this.pnlSouth.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.pnlSouth.Controls.Add(this.btnPrev);
            this.pnlSouth.Controls.Add(this.btnNext);
            this.pnlSouth.Controls.Add(this.btnClose);
            this.pnlSouth.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.pnlSouth.Location = new System.Drawing.Point(0, 451);
            this.pnlSouth.Name = "pnlSouth";
            this.pnlSouth.Padding = new System.Windows.Forms.Padding(190, 0, 0, 0);
            this.pnlSouth.Size = new System.Drawing.Size(640, 29);
            this.pnlSouth.TabIndex = 0;
            this.pnlSouth.WrapContents = false;
            // 
            // btnPrev
            // 
            this.btnPrev.Location = new System.Drawing.Point(193, 3);
            this.btnPrev.Name = "btnPrev";
            this.btnPrev.Size = new System.Drawing.Size(53, 23);
            this.btnPrev.TabIndex = 1;
            this.btnPrev.Text = "前";
            this.btnPrev.Click += new System.EventHandler(this.BtnPrev_Click);
            // 
            // btnNext
            // 
            this.btnNext.Location = new System.Drawing.Point(252, 3);
            this.btnNext.Name = "btnNext";
            this.btnNext.Size = new System.Drawing.Size(53, 23);
            this.btnNext.TabIndex = 2;
            this.btnNext.Text = "次";
            this.btnNext.Click += new System.EventHandler(this.BtnNext_Click);
            // 
            // btnClose
            // 
            this.btnClose.Location = new System.Drawing.Point(311, 3);
            this.btnClose.Name = "btnClose";
            this.btnClose.Size = new System.Drawing.Size(75, 23);
            this.btnClose.TabIndex = 3;
            this.btnClose.Text = "閉じる";
            this.btnClose.Click += new System.EventHandler(this.BtnClose_Click);
            // 
            // EbVerifyDialog
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(640, 480);
            this.Controls.Add(this.pnlBase);
            this.Name = "EbVerifyDialog";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "電子入札コアシステム";
            this.TopMost = true;
            this.Load += new System.EventHandler(this.EbVerifyDialog_Load);
            this.Shown += new System.EventHandler(this.EbVerifyDialog_Shown);
            this.SizeChanged += new System.EventHandler(this.EbVerifyDialog_SizeChanged);
            this.pnlBase.ResumeLayout(false);
            this.pnlBase.PerformLayout();
            this.pnlCenter.ResumeLayout(false);
            this.pnlCenter.PerformLayout();
            this.pnlSouth.ResumeLayout(false);
            this.ResumeLayout(false);

        }

        #endregion
    }
}
