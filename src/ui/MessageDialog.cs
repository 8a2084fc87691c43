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

        /// <summary>フォームの生成を一度に一つにする</summary>
        private static readonly object formLock = new object();

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public MessageDialog()
        {
            lock (formLock)
            {
                if (ShareData.messageDialogForm == null)
                {
                    // The form runs its own message loop on a background STA thread, so the caller
                    // is never blocked by the dialog and the thread does not keep the process alive.
                    Thread thr = new Thread(new ThreadStart(this.Disp));
                    thr.IsBackground = true;
                    thr.SetApartmentState(ApartmentState.STA);
                    thr.Start();

                    // Waits until the new thread has created the form and its window and stored it
                    // in ShareData; the form is only created if one does not exist yet.
                    while (ShareData.messageDialogForm == null)
                    {
                        Thread.Sleep(10);
                    }
                }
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
            MessageDialogForm form = new MessageDialogForm();
            // The window is made on this thread before the form is stored, so calls from other
            // threads always go through Invoke to this thread's message loop.
            IntPtr handle = form.Handle;
            ShareData.messageDialogForm = form;
            // Blocks this thread until the form closes; ShareData keeps pointing at the form after
            // that.
            System.Windows.Forms.Application.Run( ShareData.messageDialogForm );
        }
    }
}
