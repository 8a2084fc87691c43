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
                // Until the window thread has created the form, reads give default values (false,
                // empty text, Manual) and writes are dropped.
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

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public PleaseWait()
        {
            // Only one wait form is ever created; later instances reuse the form already stored in
            // ShareData.
            if (ShareData.pleaseWaitForm == null)
            {
                Thread thr = new Thread(new ThreadStart(this.Disp));
                thr.Start();

                // Gives the new thread time to create and store the form. Members below do nothing
                // while the form is still null.
                Thread.Sleep(200);
            }
        }

        /// <summary>
        /// 表示する
        /// </summary>
        public void ShowMe()
        {
            // Like every call here, this is silently skipped if the form does not exist yet, so an
            // early call is lost rather than queued.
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
            // The form is stored before its message loop starts, so other threads can reach it as
            // soon as this line has run.
            ShareData.pleaseWaitForm = new PleaseWaitForm();
            // Draws the form once on this thread before Application.Run starts its message loop.
            ShareData.pleaseWaitForm.Refresh();

            System.Windows.Forms.Application.Run( ShareData.pleaseWaitForm );
        }
    }
}
