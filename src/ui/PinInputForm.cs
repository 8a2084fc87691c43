/*
 * Collects a PIN and, optionally, a person's name, and reports the outcome through Status, PinNo
 * and Information["name"]. The constructor decides whether the name field is shown, and Load
 * clears both boxes and sets Status to false each time the form loads. OK, pressed as a button or
 * by Enter in either box, rejects a name containing any of six markup characters and treats a
 * blank PIN as no input. Otherwise it stores the PIN and name, sets Status true and closes. Cancel
 * and any other close leave Status false; isOkButtonClick lets FormClosing tell an OK close apart
 * from the others.
 */
using jp.@or.telredor.ebidfw.relay.util;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace jp.@or.telredor.ebidfw.relay.ui
{
    /// <summary>
    /// PIN番号を入力するためのダイアログ.
    /// <p>本クラスで PIN番号を入力します。</p>
    /// <p>PIN番号入力画面の表示を変更する場合、このクラスの変更が必要。</p>
    /// </summary>
    public class PinInputForm : Form
    {
        /// <summary>ＰＩＮ番号文字列</summary>
        private string pinNo = "";
        /// <summary>ユーザ名入力を行うかどうかのフラグ</summary>
        private bool isUserNameInput = true;

        /// <summary>共有メソッドコード文字列</summary>
        private static readonly string ClassCode = "115";

        /// <summary>共通コンポーネントのメソッドコードを作成するファクトリ</summary>
        private jp.co.caltetix.ome.component.utility.MethodCodeFactroy methodCodeFactory = jp.co.caltetix.ome.component.utility.MethodCodeFactroy.GetInstance(typeof(PinInputForm));

        /// <summary>必要なデザイナー変数です。</summary>
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.TextBox pinBox;
        private System.Windows.Forms.Button oKButton;
        private System.Windows.Forms.Button cancelButton;
        private System.Windows.Forms.TextBox tantoBox;
        private System.Windows.Forms.Label pinString;
        private System.Windows.Forms.Label tantoString;
        private System.Windows.Forms.Label label1;

        /// <summary>
        /// コンストラクタ.
        /// </summary>
        /// <param name="argIsUserNameInput">ユーザ名入力を行うかどうかのフラグ</param>
        public PinInputForm(bool argIsUserNameInput)
        {
            // Stored before InitializeComponent; Load applies it to the name controls' Visible.
            isUserNameInput = argIsUserNameInput;
            this.InitializeComponent();
            // Makes sure Information["name"] exists and is empty until OK stores a value.
            information = new Dictionary<string, string>()
            {
                {"name", ""}
            };
            this.Status = false;
        }


        /// <summary>
        /// Set only by a successful OK. FormClosing reads it so that the close triggered from OK
        /// keeps Status true.
        /// </summary>
        private bool isOkButtonClick = false;

        /// <summary>PIN番号の入力ステータス.
        /// <list type="table">
        ///     <item>
        ///         <description>TRUE</description>
        ///         <description>入力されています。</description>
        ///     </item>
        ///     <item>
        ///         <description>FALSE</description>
        ///         <description>入力されていません。</description>
        ///     </item>
        ///</list></summary>
        public bool Status { get; private set; }

        /// <summary>
        /// PIN番号を取得する.
        /// </summary>
        ///	<value>確認番号（ＰＩＮ）の文字列</value>
        public string PinNo
        {
            // The getter returns the field, which changes only when OK reads the box or Load
            // clears it. The setter writes only the text box, and Load empties that box, so a
            // value set before the form loads is cleared.
            get { return this.pinNo; }
            set { this.pinBox.Text = value; }
        }

        /// <summary>
        /// 表示名項目の名前を設定する.
        /// </summary>
        /// <param name="argName">表示名項目の名前</param>
        public void SetNameLabel(string argName)
        {
            this.tantoString.Text = argName;
        }

        private Dictionary<string, string> information = null;

        /// <summary>
        /// 入力情報を取得プロパティ.
        /// </summary>
        public Dictionary<string, string> Information
        {
            get
            {
                // Recreates an empty dictionary if the setter was given null.
                if (information == null)
                {
                    information = new Dictionary<string, string>();
                }
                return information;
            }
            set { this.information = value; }
        }

        /// <summary>
        /// フォームがロードされたときに発生するイベント (イベント ハンドラ).
        /// </summary>
        /// <param name="sender">この呼び出しの送信元を示すオブジェクト。 </param>
        /// <param name="e">このイベントのデータを格納している EventArgs。</param>
        private void PinInputForm_Load(object sender, EventArgs e)
        {
            // フリーズ防止
            this.Status = false;

            // Both copies of the PIN and the name box are cleared on every load, so a reused
            // instance starts empty.
            this.pinNo = "";
            this.pinBox.Text = "";
            this.tantoBox.Text = "";
            // 文字列の位置調整
            this.pinBox.SelectionStart = 0;

            //ダイアログ表示後、自動的にフォーカスを☆☆入力欄に設定する
            this.pinBox.Focus();


            // When no name is requested, the box is hidden but empty, so OK's name check and the
            // stored name see an empty string.
            tantoBox.Visible = isUserNameInput;

            tantoString.Visible = isUserNameInput;


        }

        /// <summary>
        /// 文字列の妥当性チェック
        /// </summary>
        /// <param name="argString">チェック対象の文字列</param>
        /// <returns>チェック結果 <c>true</c>:エラー無し・ <c>false</c>:エラーあり</returns>
        private bool CheckCharacter(string argString)
        {
            // Returns false at the first forbidden character: "a<b" fails at index 1, and an empty
            // string passes.
            for (int idx = 0; idx < argString.Length; idx++)
            {
                switch (argString[idx])
                {
                    case '"':
                    case '\'':
                    case '&':
                    case '<':
                    case '>':
                    case ';':
                        return false;
                }
            }
            return true;
        }

        /// <summary>
        /// OKボタンをクリックされたとき発生するイベント.
        /// <list type="table">
        ///     <item>
        ///         <description>PIN番号入力のステータスにTrueをセットして、すべてのフォームを閉じる。</description>
        ///     </item>
        ///     <item>
        ///         <description>PIN番号入力のステータスにFalseをセットして、すべてのフォームを閉じる。</description>
        ///     </item>
        /// </list>
        /// </summary>
        /// <param name="sender">この呼び出しの送信元を示すオブジェクト。 </param>
        /// <param name="e">このイベントのデータを格納している EventArgs。 </param>
        private void OKButton_Click(object sender, EventArgs e)
        {
            #region Reflection変数定義
            //アプリケーションで実行する当メソッドのメソッドコード
            Type[] types = new Type[] { typeof(object), typeof(EventArgs) };
            // methodName and types give this handler's own name and parameter types, which are
            // passed to methodCodeFactory.GetCode for the error message's method code.
            string methodName = "OKButton_Click";
            #endregion

            // チェック対象の項目チェック
            if (!CheckCharacter(tantoBox.Text))
            {
                // エラー 入力不許可文字の場合はダイアログを表示して正常終了する

                MessageBox.Show(this, "担当者の欄に & < > \" ' ; は入力できません。", "電子入札補助アプリ",
                    MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
                // On a forbidden name character the dialog stays open with its input intact and
                // Status unchanged.
                return;
            }

            //入力内容を取得
            this.pinNo = this.pinBox.Text;

            // A null or whitespace-only PIN, such as "   ", counts as not entered; a non-blank PIN
            // is kept as typed, including any surrounding spaces.
            if (!(this.pinNo != null && this.pinNo.Trim().Length > 0))
            {
                //PINが入力されていない場合

                //PIN番号のステータスをＦａｌｓｅにして
                this.Status = false;

                #region 出力アラートの生成及び初期値設定
                // The error text is built from this class's code, the method code, point "01" and
                // the PIN-not-input cause code, and is both shown and logged.
                AppsExceptionFactory appserr = new AppsExceptionFactory();
                appserr.SetClassCode(ClassCode);
                appserr.SetMethodCode(methodCodeFactory.GetCode(methodName, types));
                appserr.SetPointCode("01");
                appserr.SetCauseCode(AppsExceptionFactory.ErrorCodePinIsNotInput);
                String messageString = appserr.GetExceptionMessage();
                #endregion
                //ダイアログを閉じる。
                MessageBox.Show(this, messageString, "電子入札補助アプリ",
                    MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
                CoreRelay.logger.Debug(messageString);
                // Closes without setting isOkButtonClick, so FormClosing also leaves Status false.
                this.Close();

                return;

            }

            //PIN番号を初期化
            this.pinBox.Text = "";
            //担当者名
            string tantoStr = this.tantoBox.Text;
            //入力内容をPINチェックへ渡す
            if (tantoStr.Trim().Length == 0)
            {
                // A whitespace-only name is stored as empty; any other name is stored untrimmed.
                tantoStr = "";
            }
            information["name"] = tantoStr;

            //PIN番号のステータスをTrueにして、画面を閉じる。
            this.Status = true;

            // Must be set before Close, because Close raises FormClosing before returning and that
            // handler would otherwise reset Status to false.
            isOkButtonClick = true;
            this.Close();
        }

        /// <summary>
        /// フォームが閉じられる前に発生するイベント (イベント ハンドラ).
        /// </summary>
        /// <param name="sender">この呼び出しの送信元を示すオブジェクト。 </param>
        /// <param name="e">このイベントのデータを格納している FormClosingEventArgs。 </param>
        private void PinInputForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Covers the title-bar close button and any close that does not come from a successful
            // OK.
            if (!isOkButtonClick)
            {
                this.Status = false;
            }

            CoreRelay.logger.Debug("PinInputCloseが呼ばれました。");
        }

        /// <summary>
        /// キャンセルボタンをクリックされたとき発生するイベント (イベント ハンドラ).
        /// <list type="table">
        ///     <item>
        ///         <description>状態：<see cref="ShareData"/>を参照してください。</description>
        ///     </item>
        /// </list>
        /// </summary>
        /// <param name="sender">この呼び出しの送信元を示すオブジェクト。</param>
        /// <param name="e">このイベントのデータを格納している EventArgs。</param>
        private void CancelButton_Click(object sender, EventArgs e)
        {
            // PIN番号のステータスをＦａｌｓｅにする。
            this.Status = false;
            this.Close();
        }

        /// <summary>
        /// キー押下 (イベント ハンドラ)
        /// </summary>
        /// <param name="sender">この呼び出しの送信元を示すオブジェクト。</param>
        /// <param name="e">このイベントのデータを格納している EventArgs。</param>
        private void PinBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Return)
            {
                // Enter in either box behaves like the OK button; KeyEventArgs is passed as the
                // EventArgs argument.
                OKButton_Click(sender, e);
            }
        }

        private void TantoBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Return)
            {
                OKButton_Click(sender, e);
            }
        }

        /// <summary>
        /// 最前面表示のため広域API呼出し
        /// </summary>
        /// <param name="X">横座標</param>
        /// <param name="Y">縦座標</param>
        [DllImport("USER32.dll")]
        private static extern void SetCursorPos(Int32 X, Int32 Y);
        /// <summary>
        /// With only the down or up flag and no move flag, dx and dy are ignored and the click
        /// happens at the position SetCursorPos just set.
        /// </summary>
        [DllImport("USER32.dll")]
        private static extern void mouse_event(Int32 dwFlags, Int32 dx, Int32 dy, Int32 cButtons, Int32 dwExtraInfo);

        /// <summary>
        /// Standard user32 flag values for left button down and left button up.
        /// </summary>
        private const Int32 MOUSEEVENTF_LEFTDOWN = 0x2;
        private const Int32 MOUSEEVENTF_LEFTUP = 0x4;
        private void PinInputForm_Shown(object sender, EventArgs e)
        {
            // Same activate-and-toggle-TopMost sequence as in EbVerifyDialog's Shown handler,
            // reapplying the topmost setting once the form is visible.
            this.Activate();
            this.TopMost = true;
            this.TopMost = false;
            this.TopMost = true;
            this.Refresh();

            // XPSP2でTOPMOST=TRUEにしてもフォーカスをとれないので
            // 無理やりマウスクリックしてフォーカスを奪う
            SetCursorPos(this.Left + 10, this.Top + 10);
            // The cursor was just moved 10 pixels right of and below the form's top-left corner in
            // screen coordinates, so this synthesized press and release land on the form and give
            // it input focus; the pointer is left at that spot.
            mouse_event(MOUSEEVENTF_LEFTDOWN, 0, 0, 0, 0);
            mouse_event(MOUSEEVENTF_LEFTUP, 0, 0, 0, 0);
        }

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
            this.pinBox = new System.Windows.Forms.TextBox();
            this.oKButton = new System.Windows.Forms.Button();
            this.cancelButton = new System.Windows.Forms.Button();
            this.tantoBox = new System.Windows.Forms.TextBox();
            this.pinString = new System.Windows.Forms.Label();
            this.tantoString = new System.Windows.Forms.Label();
            this.label1 = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // pinBox
            // 
            this.pinBox.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.pinBox.Font = new System.Drawing.Font("MS UI Gothic", 16F);
            this.pinBox.ImeMode = System.Windows.Forms.ImeMode.Off;
            this.pinBox.Location = new System.Drawing.Point(170, 93);
            this.pinBox.Name = "pinBox";
            this.pinBox.PasswordChar = '*';
            this.pinBox.Size = new System.Drawing.Size(117, 29);
            this.pinBox.TabIndex = 0;
            this.pinBox.KeyDown += new System.Windows.Forms.KeyEventHandler(this.PinBox_KeyDown);
            // 
            // oKButton
            // 
            this.oKButton.BackColor = System.Drawing.SystemColors.Control;
            this.oKButton.Location = new System.Drawing.Point(74, 217);
            this.oKButton.Name = "oKButton";
            this.oKButton.Size = new System.Drawing.Size(103, 33);
            this.oKButton.TabIndex = 2;
            this.oKButton.Text = "O K";
            this.oKButton.UseVisualStyleBackColor = false;
            this.oKButton.Click += new System.EventHandler(this.OKButton_Click);
            // 
            // cancelButton
            // 
            this.cancelButton.BackColor = System.Drawing.SystemColors.Control;
            this.cancelButton.Location = new System.Drawing.Point(214, 222);
            this.cancelButton.Name = "cancelButton";
            this.cancelButton.Size = new System.Drawing.Size(73, 23);
            this.cancelButton.TabIndex = 3;
            this.cancelButton.Text = "キャンセル";
            this.cancelButton.UseVisualStyleBackColor = false;
            this.cancelButton.Click += new System.EventHandler(this.CancelButton_Click);
            // 
            // tantoBox
            // 
            this.tantoBox.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.tantoBox.Font = new System.Drawing.Font("MS UI Gothic", 15.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.tantoBox.ImeMode = System.Windows.Forms.ImeMode.Hiragana;
            this.tantoBox.Location = new System.Drawing.Point(145, 134);
            this.tantoBox.Name = "tantoBox";
            this.tantoBox.Size = new System.Drawing.Size(161, 28);
            this.tantoBox.TabIndex = 1;
            this.tantoBox.KeyDown += new System.Windows.Forms.KeyEventHandler(this.TantoBox_KeyDown);
            // 
            // pinString
            // 
            this.pinString.AutoSize = true;
            this.pinString.Font = new System.Drawing.Font("MS UI Gothic", 14F);
            this.pinString.Location = new System.Drawing.Point(70, 93);
            this.pinString.Name = "pinString";
            this.pinString.Size = new System.Drawing.Size(86, 19);
            this.pinString.TabIndex = 4;
            this.pinString.Text = "PIN番号：";
            // 
            // tantoString
            // 
            this.tantoString.AutoSize = true;
            this.tantoString.Font = new System.Drawing.Font("MS UI Gothic", 14F);
            this.tantoString.Location = new System.Drawing.Point(44, 143);
            this.tantoString.Name = "tantoString";
            this.tantoString.Size = new System.Drawing.Size(95, 19);
            this.tantoString.TabIndex = 5;
            this.tantoString.Text = "担当者名：";
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Font = new System.Drawing.Font("MS UI Gothic", 10F);
            this.label1.Location = new System.Drawing.Point(60, 22);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(164, 14);
            this.label1.TabIndex = 6;
            this.label1.Text = "PIN番号を入力してください。";
            // 
            // PinInputForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(255)))), ((int)(((byte)(255)))), ((int)(((byte)(153)))));
            this.ClientSize = new System.Drawing.Size(384, 262);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.tantoString);
            this.Controls.Add(this.pinString);
            this.Controls.Add(this.tantoBox);
            this.Controls.Add(this.cancelButton);
            this.Controls.Add(this.oKButton);
            this.Controls.Add(this.pinBox);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Name = "PinInputForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Pin番号入力ダイアログ";
            this.TopMost = true;
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.PinInputForm_FormClosing);
            this.Load += new System.EventHandler(this.PinInputForm_Load);
            this.Shown += new System.EventHandler(this.PinInputForm_Shown);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion
    }
}
