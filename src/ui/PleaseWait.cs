using System;
using System.Threading;

namespace jp.or.telredor.ebidfw.relay.ui
{
    /// <summary>
    /// 処理待ちダイアログ
    /// </summary>
    class PleaseWait
    {
        /// <summary>表示状態</summary>
        public bool Visible
        {
            get
            {
                // The constructor waits for the form, so it is there from then on; without it,
                // reads give default values (false, empty text, Manual) and writes are dropped.
                if (ShareData.pleaseWaitForm != null)
                {
                    return ShareData.pleaseWaitForm.GetVisible();
                }
                else
                {
                    return false;
                }
            }
            set
            {
                if (ShareData.pleaseWaitForm != null)
                {
                    ShareData.pleaseWaitForm.SetVisible( value );
                }
            }
        }

        /// <summary>最前面表示</summary>
        public bool TopMost
        {
            get
            {
                if (ShareData.pleaseWaitForm != null)
                {
                    return ShareData.pleaseWaitForm.GetTopMost();
                }
                else
                {
                    return false;
                }
            }
            set
            {
                if (ShareData.pleaseWaitForm != null)
                {
                    ShareData.pleaseWaitForm.SetTopMost( value );
                }
            }
        }

        /// <summary>テキスト</summary>
        public string Text
        {
            get
            {
                if (ShareData.pleaseWaitForm != null)
                {
                    return ShareData.pleaseWaitForm.GetText();
                }
                else
                {
                    return "";
                }
            }
            set
            {
                if (ShareData.pleaseWaitForm != null)
                {
                    ShareData.pleaseWaitForm.SetText( value );
                }
            }
        }

        /// <summary>位置</summary>
        public System.Windows.Forms.FormStartPosition StartPosition
        {
            get 
            {
                if (ShareData.pleaseWaitForm != null)
                {
                    return ShareData.pleaseWaitForm.GetStartPosition();
                }
                else
                {
                    return System.Windows.Forms.FormStartPosition.Manual;
                }
            }
            set
            {
                if (ShareData.pleaseWaitForm != null)
                {
                    ShareData.pleaseWaitForm.SetStartPosition( value );
                }
            }
        }

        /// <summary>フォームの生成を一度に一つにする</summary>
        private static readonly object formLock = new object();

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public PleaseWait()
        {
            // Only one wait form is ever created; later instances reuse the form already stored in
            // ShareData.
            lock (formLock)
            {
                if (ShareData.pleaseWaitForm == null)
                {
                    // A background STA thread runs the form's message loop and does not keep the
                    // process alive.
                    Thread thr = new Thread(new ThreadStart(this.Disp));
                    thr.IsBackground = true;
                    thr.SetApartmentState(ApartmentState.STA);
                    thr.Start();

                    // Waits until the new thread has created and stored the form and its window.
                    while (ShareData.pleaseWaitForm == null)
                    {
                        Thread.Sleep(10);
                    }
                }
            }
        }

        /// <summary>
        /// 表示する
        /// </summary>
        public void ShowMe()
        {
            // Like every call here, this is skipped if there is no form.
            if (ShareData.pleaseWaitForm != null)
            {
                ShareData.pleaseWaitForm.ExecuteShowMe();
            }
        }
        /// <summary>
        /// 表示する
        /// </summary>
        public void Show()
        {
            if (ShareData.pleaseWaitForm != null)
            {
                ShareData.pleaseWaitForm.ExecuteShow();
            }
        }

        /// <summary>
        /// 再表示する
        /// </summary>
        public void Refresh()
        {
            if (ShareData.pleaseWaitForm != null)
            {
                ShareData.pleaseWaitForm.ExecuteRefresh();
            }
        }
        
        /// <summary>
        /// ウィンドウを表示する
        /// </summary>
        [STAThread]
        public void Disp()
        {
            // The form and its window are made on this thread before the form is stored, so calls
            // from other threads always go through Invoke to this thread's message loop.
            PleaseWaitForm form = new PleaseWaitForm();
            IntPtr handle = form.Handle;
            ShareData.pleaseWaitForm = form;
            // Draws the form once on this thread before Application.Run starts its message loop.
            ShareData.pleaseWaitForm.Refresh();

            System.Windows.Forms.Application.Run( ShareData.pleaseWaitForm );
        }
    }
}
