using System;
using System.Threading;

namespace jp.or.telredor.ebidfw.relay.ui
{
    /// <summary>
    /// メッセージダイアログ
    /// </summary>
    public class MessageDialog
    {
        /// <summary>表示状態</summary>
        public bool Visible
        {
            get { return ShareData.messageDialogForm.GetVisible(); }
            set { ShareData.messageDialogForm.SetVisible(value); }
        }

        /// <summary>最前面表示</summary>
        public bool TopMost
        {
            get { return ShareData.messageDialogForm.GetTopMost(); }
            set { ShareData.messageDialogForm.SetTopMost(value); }
        }

        /// <summary>タイトル</summary>
        public string Text
        {
            get { return ShareData.messageDialogForm.GetText(); }
            set { ShareData.messageDialogForm.SetText(value); }
        }

        /// <summary>メッセージエリア</summary>
        public System.Windows.Forms.TextBox MessageArea
        {
            get { return ShareData.messageDialogForm.GetMessageArea(); }
        }

        /// <summary>位置</summary>
        public System.Windows.Forms.FormStartPosition StartPosition
        {
            get { return ShareData.messageDialogForm.GetStartPosition(); }
            set { ShareData.messageDialogForm.SetStartPosition(value); }
        }

        private string DispString = "";

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public MessageDialog()
        {
            if (ShareData.messageDialogForm == null)
            {
                // The form runs its own message loop on this thread, so the caller is never
                // blocked by the dialog.
                Thread thr = new Thread(new ThreadStart(this.Disp));
                thr.Start();

                // Gives the new thread time to create the form and store it in ShareData before
                // ClearText below uses it; the form is only created if one does not exist yet.
                Thread.Sleep(300);
            }
            ClearText();
        }

        /// <summary>
        /// テキストをクリアする
        /// </summary>
        public void ClearText()
        {
            DispString = "";
            ShareData.messageDialogForm.ClearText();
        }

        /// <summary>
        /// メッセージを出力する
        /// </summary>
        public void PrintMessage( string argMessage )
        {
            ShareData.messageDialogForm.PrintMessage( argMessage );
            // Keeps DispString matching everything the message area shows, including earlier
            // messages, after each print.
            DispString = ShareData.messageDialogForm.GetMessageArea().Text;
        }

        /// <summary>
        /// 表示する
        /// </summary>
        public void Show()
        {
            ShareData.messageDialogForm.ExecuteShow();
        }

        /// <summary>
        /// ウィンドウを表示する
        /// </summary>
        [STAThread]
        public void Disp()
        {
            ShareData.messageDialogForm = new MessageDialogForm();
            // Blocks this thread until the form closes; ShareData keeps pointing at the form after
            // that.
            System.Windows.Forms.Application.Run( ShareData.messageDialogForm );
        }
    }
}
