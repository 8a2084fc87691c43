/*
 * Holds state shared across the relay: directory and version values, connection settings, the
 * command table, and the Servermemory dictionary. Servermemory caches the PIN under "pin_no" and
 * the last certificate's DER bytes under "last_cert". The constructor must run first, because it
 * creates Servermemory, the information map and Commanddic, and it sets the static debug flag from
 * the CoreRelay resource DEBUG_MODE. The algorithm utilities, GengoProperties, the encryption kit
 * and the environment data access are built on first request and reused afterwards. The PIN dialog
 * feeds both the PIN cache and the encryption kit, while the dialog and error helpers open Windows
 * Forms windows and log through CoreRelay.logger.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;
using jp.or.telredor.ebidfw.common.exception;
using jp.or.telredor.ebidfw.common.utility;
using jp.or.telredor.ebidfw.common.utility.environment;
using jp.or.telredor.ebidfw.common.utility.crypto;
using jp.or.telredor.ebidfw.relay.util;
using jp.or.telredor.ebidfw.relay.exception;
using jp.or.telredor.ebidfw.relay.ui;
using System.Security.Cryptography.X509Certificates;

using jp.or.telredor.ebidfw.relay.command.model;
using System.Threading;
using CoreRelay.Properties;
using System.Web;
using jp.co.caltetix.ome.component.utility;

namespace jp.or.telredor.ebidfw.relay
{
    /// <summary>
    /// 他クラスから共通に使用可能な領域を提供するクラス<br/>
    /// </summary>
    /// <remarks>
    /// 他クラスから共通に使用可能な領域を実現。<br/>
    /// このクラスを継承する場合にはpathで始まるディレクトリ名を変更してしまうと<br/>
    /// 動作に支障が出るので注意が必要
    /// </remarks>
    public class ShareData
    {

        /// <summary>
        /// NEW_COMMAND データアクセスクラス<br/>
        /// </summary>
        /// <remarks>
        /// 認証局ラッパの製品版に依存するデータアクセスクラス<br/>
        /// </remarks>
        private EnvironmentDataAccess environmentDataAccess;

/// <summary>
/// Supplies the method code that ShowMessageDialog inserts into the error ID it builds.
/// </summary>
private MethodCodeFactroy methodCodeFactory = jp.co.caltetix.ome.component.utility.MethodCodeFactroy.GetInstance(typeof(ShareData));

        public static int ExtRun = 0;

        /// <summary>
        /// NEW_COMMAND 使用する公開鍵基盤機能パッケージのクラス NEW_COMMAND<br/>
        /// </summary>
        public EbUsefulEncryption UsefulEncryption;

        public EbAppletLocalEncryptionUtils AppletLocalEncryptionUtils;

        /// <summary>
        /// NEW_COMMAND 使用する公開鍵基盤機能パッケージのクラス蘭名 NEW_COMMAND<br/>
        /// 認証局ラッパの製品版に依存<br/>
        /// </summary>
        public static string UsefulEncryptionName = "jp.or.telredor.ebidfw.common.utility.crypto.EbDefaultUsefulEncryptionKitCRL";

        /// <summary>
        /// NEW_COMMAND 公開鍵基盤機能パッケージの初期化をデフォルト名前空間で行うか NEW_COMMAND<br/>
        /// </summary>
        protected static readonly string UseDefaultNamespace = "UseDefaultNamespace";

        /// <summary>
        /// NEW_COMMAND プロパティファイル配置ディレクトリ NEW_COMMAND<br/>
        /// </summary>
        /// <remarks>
        /// %localappdata%\Chotatsu-Relay\config<br/>
        /// を値とする。<br/>
        /// </remarks>
        public static string PropDir = Environment.ExpandEnvironmentVariables(Resources.ConfigDir);

        /// <summary>
        /// NEW_COMMAND 証明書の格納先ディレクトリ NEW_COMMAND<br/>
        /// </summary>
        /// <remarks>
        /// %localappdata%\Chotatsu-Relay\keys<br/>
        /// を値とする。<br/>
        /// </remarks>
        public static string CertDir = Environment.ExpandEnvironmentVariables(Resources.KeyDir);

        /// <summary>
        /// NEW_COMMAND Rootのディレクトリ NEW_COMMAND<br/>
        /// </summary>
        /// <remarks>
        /// %localappdata%\Chotatsu-Relay<br/>
        /// を値とする。<br/>
        /// </remarks>
        public static string RootDir = Environment.ExpandEnvironmentVariables(Resources.RootDir);

        /// <summary>
        /// NEW_COMMAND キャッシュファイルの格納先ディレクトリ NEW_COMMAND<br/>
        /// </summary>
        /// <remarks>
        /// %localappdata%\Chotatsu-Relay\cache<br/>
        /// を値とする。<br/>
        /// </remarks>
        public string PropCacheDir = Environment.ExpandEnvironmentVariables(Resources.CacheDir);

        /// <summary>
        /// 認証局ラッパのバージョン
        /// </summary>
        public static string VersionInfo = Resources.Version;
        
        /// <summary>
        /// CodeBase。Javaから起動された場合にセットされる NEW_COMMAND<br/>
        /// </summary>
        /// <remarks>
        /// Javaから起動された場合にセットされる。<br/>
        /// 外部から呼ばれた場合はCodeBaseは、呼出元URLとなる。<br/>
        /// アプリが、ネイティブメッセージング等(Java以外)から起動された場合はCodeBaseはNULLとなる。<br/>
        /// アプリが、外部から呼ばれた場合は外部からのURLを取得
        /// </remarks>
        public string CodeBase { get; set; }


        /// <summary>
        /// Servermemory key under which CacheCert stores, and GetCachedCert reads, the last
        /// certificate's bytes.
        /// </summary>
        protected static readonly string LastCertKey = "last_cert";

        /// <summary>
        /// Servermemory key for the cached PIN string. ClearPinNo sets it to an empty string
        /// instead of removing it.
        /// </summary>
        protected static readonly string PinNoKey = "pin_no";

        /// <summary>
        /// NEW_COMMAND 入力情報保持Hash値 NEW_COMMAND<br/>
        /// </summary>
        /// <remarks>
        /// 以下のHash値を保持。<br/>
        /// 内部情報として使用。<br/>
        /// ・提出者情報追加領域情報<br/>
        /// ・入札者情報<br/>
        /// </remarks>
        private Dictionary<string, string> informationMap;

        /// <summary>
        /// NEW_COMMAND 本体心タスクスレッド NEW_COMMAND<br/>
        /// </summary>
        /// <remarks>
        /// </remarks>
        public System.Threading.Thread Tray { get; set; }
        /// <summary>
        /// NEW_COMMAND タスクスレッド NEW_COMMAND<br/>
        /// </summary>
        /// <remarks>
        /// </remarks>
        public System.Threading.Thread SecureServer { get; set; }
        public bool IPv6Bind { get; set; }
        public int SslPort { get; set; }
        public string LargeFileTmpDirectory { get; set; }
        public int Port { get; set; }
        public Request Req { get; set; }
        public WebSocketMessageBase Ret { get; set; }
        public string PinNo { get; set; }
        public string WebPassWord { get; set; }

        /// <summary>
        /// NEW_COMMAND ユーザID NEW_COMMAND<br/>
        /// </summary>
        private string userName = null;

        /// <summary>
        /// NEW_COMMAND GengoPropertiesのインスタンス NEW_COMMAND<br/>
        /// </summary>
        /// <remarks>
        /// </remarks>
        private GengoProperties gengoProps = null;

        /// <summary>
        /// NEW_COMMAND PleaseWait画面 NEW_COMMAND<br/>
        /// </summary>
        /// <remarks>
        /// 他クラスからPleaseWaitを終了するメソッドを<br/>
        /// 呼ぶために保持。<br/>
        /// </remarks>
        private PleaseWait pleaseWait;

        public static TrayMenu trayMenu;

        public static MessageDialogForm messageDialogForm = null;

        public static PleaseWaitForm pleaseWaitForm = null;

        /// <summary>
        /// WebSocketServerを起動するか否か
        /// </summary>
        public int WebSocketServerStart { get; set; }


        /// <summary>
        /// 電子入札Webアクセス制限
        /// </summary>
        public int WebSocketLimit = 100;

        #region ラッパークラスが要求する最小バージョン
        /// <summary>
        /// Stays -1 until ValidateEncryptionUtils reads the wrapper's version. If that read throws,
        /// the previous value is kept, so a first failure leaves -1, which is below
        /// RequiredVersion.
        /// </summary>
        private int wrapperVersion = -1;

        /// <summary>
        /// Minimum wrapper version. ValidateEncryptionUtils only logs when the version is below it,
        /// and it also compares the version against this value plus 90000.
        /// </summary>
        private readonly int RequiredVersion = 3;
        #endregion
        /// <summary>
        /// NEW_COMMAND 使用するアルゴリズムケーパビリティ情報インスタンス NEW_COMMAND<br/>
        /// </summary>
        /// <remarks>
        /// </remarks>
        private EbAlgorithmUtils algorithmUtils;
        
        /// <summary>
        /// Command table, created empty by the constructor.
        /// </summary>
        public Dictionary<string, CommandInfo> Commanddic { get; set; }

        /// <summary>
        /// Created by the constructor. The PIN and certificate helpers read and write it under
        /// PinNoKey and LastCertKey, and they assume it is never set to null.
        /// </summary>
        public Dictionary<string, object> Servermemory { get; set; }
        /// <summary>
        /// NEW_COMMAND プロパティを保持するフィールド NEW_COMMAND<br/>
        /// </summary>
        /// <remarks>
        /// </remarks>
        public Dictionary<string, string> Prop { get; set; }
        /// <summary>
        /// NEW_COMMAND RESOURCEファイルからデータを取得するためのクラス　NEW_COMMAND<br/>
        /// </summary>
        public AppsResourceBundleDataAccess appsResourceBundleDataAccess;

        /// <summary>
        /// NEW_COMMAND クライアント復号で、Applet側への暗号化のため、要配合格用 NEW_COMMAND<br/>
        /// </summary>
        public bool BlnLoadEncryption = true;

        /// <summary>
        /// NEW_COMMAND 担当者情報表示有無のデフォルト値 NEW_COMMAND<br/>
        /// </summary>
        /// <remarks>
        /// trueの場合表示、falseの場合表示無し
        /// </remarks>
        public bool TantousyaDispFlag = true;

        /// <summary>
        /// NEW_COMMAND 表示タイプがSWING以外、且つWS接続かつダイアログフラグがFALSE NEW_COMMAND 
        /// trueの場合表示、falseの場合表示無し
        /// </remarks>
        public bool DialogFlag = true;
        
        /// <summary>
        /// INSERT NEW_COMMAND リソースファイルのDEBUG_MODE定義事項 NEW_COMMAND<br/>
        /// </summary>
        /// 
        /// <remarks>
        /// リソースファイルのDEBUG_MODEに true の場合は true を設定<br/>
        /// それ以外の場合は false を設定<br/>
        /// </remarks>
        private static bool debugFlag = false;

        /// <summary>
        /// Reads DEBUG_MODE from the CoreRelay resource bundle and creates the shared dictionaries.
        /// Because debugFlag is static, each new instance resets it for every instance.
        /// </summary>
        public ShareData()
        {
            ResourceBundle _bundle = new ResourceBundle("CoreRelay");
            String _value = "";
            try
            {
                // A missing DEBUG_MODE resource leaves _value empty, which counts as false below.
                _value = _bundle.GetString("DEBUG_MODE");
            }
            catch (System.Resources.MissingManifestResourceException e)
            {
                // DEBUG_MODEが無い場合は、無視する
                CoreRelay.logger.Debug("DEBUG_MODEがありません", e);
            }
            CoreRelay.logger.Info("DEBUG_MODE : " + _value);
            // The comparison ignores letter case, so "TRUE" or "True" also enable debug mode, and
            // any other text disables it.
            if (_value.ToLower() == "true")
            {
                debugFlag = true;
            }
            else
            {
                debugFlag = false;
            }


                        // Each instance starts with fresh, empty stores, so nothing cached by an
                        // earlier instance carries over.
                        Servermemory = new Dictionary<string, object>();
            informationMap = new Dictionary<string, string>();
            Commanddic = new Dictionary<string, CommandInfo>();
        }



        #region getter/setter


        /// <summary>
        /// NEW_COMMAND 入力ダイアログを開く NEW_COMMAND<br/>
        /// </summary>
        /// <returns>
        /// 入力ステータス<br/>
        /// true:入力<br/>
        /// false:未入力<br/>
        /// </returns>
        virtual public bool OpenInputDialog()
        {
            return OpenInputDialog("担当者：");
        }

        /// <summary>
        /// NEW_COMMAND 入力ダイアログを開く NEW_COMMAND<br/>
        /// </summary>
        /// <param name="argName">ラベル名</param>
        /// <returns>
        /// 入力ステータス<br/>
        /// true:入力<br/>
        /// false:未入力<br/>
        /// </returns>
        virtual public bool OpenInputDialog(string argName)
        {
            // Shows the PIN form modally with the current PIN and information map, then takes back
            // whatever the form holds when it closes.
            PinInputForm _pi = new PinInputForm(this.TantousyaDispFlag);
            _pi.PinNo = PinNo;
            _pi.Information = informationMap;
            _pi.SetNameLabel(argName);
            _pi.ShowDialog();
            // string.Copy rejects null, so the form must return a non-null PinNo.
            PinNo = string.Copy(_pi.PinNo);
            CachePinNo(string.Copy(PinNo));
            // UsefulEncryption must already be set, for example by GetUsefulEncryption, because
            // SetPin is called on it directly. It receives the PIN whether or not the user
            // confirmed the dialog.
            UsefulEncryption.SetPin(PinNo);
            informationMap = _pi.Information;
            bool _result = _pi.Status;
            // On cancel only the copy cached in Servermemory is emptied. PinNo and the encryption
            // kit keep the value the dialog returned.
            if (!_result)
            {
                ClearPinNo();
            }
            _pi.Dispose();
            return _result;
        }

        /// <summary>
        /// NEW_COMMAND AL通信用アルゴリズムケーパビリティ生成 NEW_COMMAND<br/>
        /// </summary>
        /// <returns>AL通信用アルゴリズムケーパビリティオブジェクト</returns>
        public EbAlgorithmUtils GetAlgorithmUtils()
        {
            // Creates the instance once and returns the same one on every later call.
            if (algorithmUtils != null)
            {
                return algorithmUtils;
            }

            // 初回取得時はインスタンスを作成
            algorithmUtils = new EbAlgorithmUtils();

            return algorithmUtils;
        }

        /// <summary>
        /// NEW_COMMAND GengoPropertiesのインスタンスを取得 NEW_COMMAND<br/>
        /// </summary>
        /// <returns>
        /// GengoPropertiesのインスタンス<br/>
        /// </returns>
        public GengoProperties GetGengoProerties()
        {
            // Returns the cached instance if there is one, otherwise constructs it. A construction
            // failure is logged and rethrown with nothing cached, so the next call tries again.
            GengoProperties _result = null;
            if (gengoProps != null)
            {
                _result = gengoProps;
            }
            else
            {
                try
                {
                    _result = new GengoProperties();
                }
                catch (EnvironmentException e)
                {
                    CoreRelay.logger.Error(e.Message, e);
                    throw;
                }
            }
            gengoProps = _result;
            return gengoProps;
        }

        /// <summary>
        /// NEW_COMMAND 証明書のDER符号をキャッシュする NEW_COMMAND<br/>
        /// </summary>
        /// <param name="argCert">証明書</param>
        public void SaveCert(X509Certificate argCert)
        {
            // Caches the certificate's raw DER bytes under LastCertKey through CacheCert.
            CacheCert(argCert.GetRawCertData());
        }

        /// <summary>
        /// NEW_COMMAND キャッシュされたPINを消去する NEW_COMMAND<br/>
        /// </summary>
        virtual public void ClearPinNo()
        {
            // The empty string makes IsPinNo return false and GetCachedPinNo return "".
            Servermemory[PinNoKey] = "";
        }

        /// <summary>
        /// NEW_COMMAND PINが設定済みかどうかを判定する NEW_COMMAND<br/>
        /// </summary>
        /// <returns>true : 設定済み<br/>
        /// false : 未設定<br/></returns>
        public bool IsPinNo()
        {
            bool isPinNo = false;

            string cachedPinNo = GetCachedPinNo();

            // GetCachedPinNo never returns null, so in practice only the empty check decides the
            // result.
            if (cachedPinNo != null && cachedPinNo != "")
            {
                isPinNo = true;
            }

            return isPinNo;
        }

        /// <summary>
        /// NEW_COMMAND キャッシュされたPINを取得する NEW_COMMAND<br/>
        /// </summary>
        /// <returns>キャッシュされたPINを文字列で返す。<br/>
        /// なければ""を返す。</returns>
        public string GetCachedPinNo()
        {
            // Returns "" when the key is missing or when the stored value is not a string.
            string returnStr = "";

            if (Servermemory.ContainsKey(PinNoKey))
            {
                object obj = Servermemory[PinNoKey];
                if (obj is string)
                {
                    returnStr = (string)obj;
                }
            }
            return returnStr;
        }

        /// <summary>
        /// NEW_COMMAND 引数で受けたPINをキャッシュする NEW_COMMAND<br/>
        /// </summary>
        /// <param name="pinNo">キャッシュさせたいPIN</param>
        public void CachePinNo(string pinNo)
        {
            // Overwrites any earlier PIN. If null is stored, GetCachedPinNo returns "", because
            // null fails the string type test.
            Servermemory[PinNoKey] = pinNo;
        }

        /// <summary>
        /// NEW_COMMAND 最後に返した証明書を消去する NEW_COMMAND<br/>
        /// </summary>
        public void ClearLastCert()
        {
            // After this, GetCachedCert returns null, because a null value fails the byte[] type
            // test.
            Servermemory[LastCertKey] = null;
        }
        /// <summary>
        /// NEW_COMMAND 最後に返した証明書を取得する NEW_COMMAND<br/>
        /// </summary>
        /// <returns></returns>
        public byte[] GetCachedCert()
        {
            // Returns null when the key is missing, has been cleared, or holds something other
            // than a byte array. Otherwise it returns the stored array itself, not a copy.
            byte[] returnByteArray = null;

            if (Servermemory.ContainsKey(LastCertKey))
            {
                object obj = Servermemory[LastCertKey];
                if (obj is byte[])
                {
                    returnByteArray = (byte[])obj;
                }
            }
            return returnByteArray;
        }

        /// <summary>
        /// NEW_COMMAND 引数で受けた証明書をキャッシュする NEW_COMMAND<br/>
        /// </summary>
        /// <param name="lastCert">キャッシュさせたい証明書</param>
        /// <returns></returns>
        public void CacheCert(byte[] lastCert)
        {
            // Stores the caller's array reference directly, so later changes to that array show up
            // in GetCachedCert.
            Servermemory[LastCertKey] = lastCert;
        }
        /// <summary>
        /// NEW_COMMAND 暗号機能のインスタンスを取得する NEW_COMMAND<br/>
        /// </summary>
        /// <returns>EbUsefulEncryption暗号機能のインスタンス</returns>
        virtual public EbUsefulEncryption GetUsefulEncryption()
        {
            // Builds the kit only when none exists, delegating to ExecGetUsefulEncryption.
            if (UsefulEncryption == null)
            {
                UsefulEncryption = ExecGetUsefulEncryption();
            }
            return UsefulEncryption;
        }

        /// <summary>
        /// NEW_COMMAND 暗号機能のインスタンスを取得する NEW_COMMAND クライアント復号追加 NEW_COMMAND<br/>
        /// </summary>
        /// <returns>EbUsefulEncryption暗号機能のインスタンス</returns>
        public EbAppletLocalEncryptionUtils ExecGetAppletLocalEncryption()
        {
            if (AppletLocalEncryptionUtils == null)
            {
                AppletLocalEncryptionUtils = new EbAppletLocalEncryptionUtils();
            }
            return AppletLocalEncryptionUtils;
        }

        /// <summary>
        /// NEW_COMMAND 暗号機能のインスタンスを取得する NEW_COMMAND クライアント復号追加 NEW_COMMAND<br/>
        /// </summary>
        /// <returns>EbUsefulEncryption暗号機能のインスタンス</returns>
        public EbUsefulEncryption ExecGetUsefulEncryption()
        {
            // _flg stays false unless the environment value UseDefaultNamespace reads "true" in
            // any letter case. A missing value defaults to "false".
            bool _flg = false;
            if (UsefulEncryption == null)
            {
                // When BlnLoadEncryption is false, no instance is created and the method returns
                // null.
                if (BlnLoadEncryption == true)
                {
                    // The factory instance is assigned before the environment lookup, so it is
                    // already stored when the lookup runs.
                    UsefulEncryption = EbUsefulEncryptionFactory.GetInstance();
                    try
                    {
                        this.environmentDataAccess = GetEnvironmentDataAccess();
                        string useDefaultNamespaceValue = environmentDataAccess.GetEnvironment(UseDefaultNamespace, "false");
                        CoreRelay.logger.Info(UseDefaultNamespace + " : " + useDefaultNamespaceValue);
                        if (useDefaultNamespaceValue.ToLower().Equals("true"))
                        {
                            _flg = true;
                        }
                    }
                    catch (EnvironmentException e)
                    {
                        // Prints the stack trace and rethrows, which skips the namespace setting
                        // below.
                        e.PrintStackTrace();
                        throw;
                    }
                    // Applies the namespace choice to the kit's CMS component, so the default
                    // namespace is used only when the setting reads "true".
                    UsefulEncryption.GetCryptoMessageSyntax().SetUseDefaultNamespace(_flg);
                }
            }

            return UsefulEncryption;
        }

        /// <summary>
        /// NEW_COMMAND ラッパリソースからdblwarpper1.propertiesの内容を返す NEW_COMMAND<br/>
        /// </summary>
        /// <returns> 返戻 :ラッパリソースから取得できたdblwarpper1.propertiesの内容<br/>
        ///          JNLPから取得できたdblwarpper1.propertiesの内容</returns>
        /// <exception cref="EnvironmentException">リソースファイル未検出例外</exception>
        public EnvironmentDataAccess GetEnvironmentDataAccess()
        {
            EnvironmentDataAccess result = null;
            try
            {
                // Creates the data access lazily and shares it with ExecGetUsefulEncryption. The
                // new object goes only into environmentDataAccess, not into the public
                // appsResourceBundleDataAccess field.
                if (environmentDataAccess == null)
                {
                    CoreRelay.logger.Info("リソースファイルの読み込み............");
                    environmentDataAccess = new AppsResourceBundleDataAccess();
                }

                result = environmentDataAccess;
            }
            catch (EnvironmentException e)
            {
                CoreRelay.logger.Error("リソースファイルの読み込みに失敗しました");
                CoreRelay.logger.Error(e.Message, e);
                throw;
            }
            return result;
        }
        /// <summary>
        /// NEW_COMMAND 保持しているデータアクセスクラスを破棄する NEW_COMMAND<br/>
        /// </summary>
        public void ClearEnvironmentDataAccess()
        {
            // The next call to GetEnvironmentDataAccess builds a new instance.
            environmentDataAccess = null;
            return;

        }

        /// <summary>
        /// NEW_COMMAND 認証局ラッパのバージョンを取得する NEW_COMMAND<br/>
        /// </summary>
        /// <returns>認証局ラッパのバージョン</returns>
        public string GetVersion()
        {
            return VersionInfo;
        }

        /// <summary>
        /// INSERT NEW_COMMAND デバッグモードの状態を返す NEW_COMMAND<br/>
        /// </summary>
        /// <returns>
        /// true : DEBUG_MODEがtrueの場合<br/>
        /// false : それ以外の場合
        /// </returns>
        public bool IsDebugMode()
        {
            // Reflects the most recent constructor run, because the flag is static.
            return debugFlag;
        }

        /// <summary>
        /// NEW_COMMAND プロパティを保持するフィールドへの取得処理 NEW_COMMAND<br/>
        /// </summary>
        /// <returns></returns>
        public Dictionary<string, string> GetInformation()
        {
            // Recreates the map if it is null, for example after the PIN form hands back a null
            // map.
            if (informationMap == null)
                informationMap = new Dictionary<string, string>();
            return informationMap;
        }

        /// <summary>
        /// NEW_COMMAND ユーザIDをセット NEW_COMMAND<br/>
        /// </summary>
        /// <param name="userName">ユーザID</param>
        public void SetUserName(string userName)
        {
            this.userName = userName;
        }

        /// <summary>
        /// NEW_COMMAND ユーザIDを取得 NEW_COMMAND<br/>
        /// </summary>
        /// <returns>ユーザID</returns>
        public string GetUserName()
        {
            return userName;
        }

        /// <summary>
        /// Year-month-day, 24-hour time, then a comma and milliseconds. Used for the log timestamp
        /// in ShowMessageDialog.
        /// </summary>
        private static readonly string DateFormat = "yyyy-MM-dd HH:mm:ss,fff";

        /// <summary>
        /// Class code placed right after the error level in the generated error ID.
        /// </summary>
        private static readonly string CLASS_CODE = "100";
        #endregion getter/setter


        /// <summary>
        /// NEW_COMMAND 保持している情報から内容を取り出しグラフィック表示する<br/>
        /// </summary>
        /// <param name="argThrowable">発生した例外</param>
        public virtual void ShowMessageDialog(Exception argThrowable)
        {
            // Parameter type list that identifies this overload to methodCodeFactory.
            Type[] type = { typeof(Exception) };
            string methodName = "ShowMessageDialog";

            DateTime date1 = DateTime.Now;
            string date1str = date1.ToString(DateFormat);

            StringBuilder sb = new StringBuilder();
            AppsRuntimeException outException;
            // An AppsRuntimeException produces its error ID in brackets, a line break and its
            // message. The dialog appears only when GetShowFlag is true, but the text is logged
            // either way.
            if ((outException = argThrowable as AppsRuntimeException) != null)
            {
                sb.Append("[");
                sb.Append(outException.GetErrorID());
                sb.Append("]");
                sb.Append("\n");
                sb.Append(outException.Message);
                if (outException.GetShowFlag())
                {
                    ErrorMessage(sb.ToString());
                }
            }
            else
            {
                // Any other exception gets a built ID. With level L and method code M, the header
                // reads [APP-L-100M01-19999], and the dialog is always shown.
                sb.Append("[");
                sb.Append("APP");
                sb.Append("-");
                sb.Append(AppsExceptionFactory.ErrorLevelCritical);
                sb.Append("-");
                sb.Append(CLASS_CODE);
                sb.Append(methodCodeFactory.GetCode(methodName, type));
                sb.Append("01");
                sb.Append("-");
                sb.Append("19999");
                sb.Append("]");
                sb.Append("\n");
                sb.Append("予期せぬエラーが発生しました。");
                // エラー表示ダイアログを開く
                ErrorMessage(sb.ToString());
            }

            // Both branches log the timestamp with the text, then the exception's stack trace.
            CoreRelay.logger.Error(date1str + " - " + sb.ToString());
            CoreRelay.logger.Error(argThrowable.StackTrace);
        }

        /// <summary>
        /// NEW_COMMAND 認証局アクセスウィンドウを表示する。<br/>
        /// </summary>
        public void OpenIcCardAccessWindow()
        {
            // Each call creates a new PleaseWait, and only the newest one stays referenced by
            // pleaseWait.
            if (DialogFlag)
            {
                pleaseWait = new PleaseWait();
                pleaseWait.Visible = true;
                pleaseWait.TopMost = true;
                pleaseWait.Refresh();
            }
        }

        /// <summary>
        /// NEW_COMMAND 認証局アクセスウィンドウを閉じる。<br/>
        /// </summary>
        public void CloseIcCardAccessWindow()
        {
            // Hides only the most recently opened window. It does nothing when DialogFlag is false
            // or no window was opened.
            if (DialogFlag && pleaseWait != null)
            {
                pleaseWait.Visible = false;
            }
        }

        /// <summary>
        /// NEW_COMMAND エラーメッセージの表示 NEW_COMMAND<br/>
        /// </summary>
        /// <remarks>
        /// パラメータで入力したメッセージを<br/>
        /// アラートで表示する。<br/>
        /// </remarks>
        /// <param name="argMessage">エラーメッセージ</param>
        public void ErrorMessage(string argMessage)
        {

            // Modal OK box with the hand icon on the default desktop. It blocks the caller until
            // the user closes it.
            System.Windows.Forms.MessageBox.Show(
argMessage, "電子入札補助アプリ", System.Windows.Forms.MessageBoxButtons.OK,
System.Windows.Forms.MessageBoxIcon.Hand,
System.Windows.Forms.MessageBoxDefaultButton.Button1,
System.Windows.Forms.MessageBoxOptions.DefaultDesktopOnly);
        }

        /// <summary>
        /// NEW_COMMAND 引数で受けたCodeBaseを返す。 NEW_COMMAND<br/>
        /// 他で値が使われる可能性があるのでDecodeを取得し、新たにメソッドを作っている
        /// </summary>
        /// <returns>codebase</returns>
        public string GetCodeBase()
        {
            // Returns the stored value unchanged, with no decoding.
            return CodeBase;
        }

        /// <summary>
        /// NEW_COMMAND 引数で受けたCodeBaseを返す。 NEW_COMMAND<br/>
        /// </summary>
        /// <returns>codebase</returns>
        public string GetCodeBaseDecoded()
        {
            // A missing CodeBase stays null.
            if (CodeBase == null)
            {
                return null;
            }
            // Each "+" becomes "%" before URL decoding, so it is not turned into a space. For
            // example, "a+20b" becomes "a%20b", which decodes to "a b".
            return HttpUtility.UrlDecode(CodeBase.Replace("+", "%"));
        }
        /// <summary>
        /// ラッパーのバージョン検証
        /// 使えないラッパーの場合はExceptionを投げる
        /// </summary>
        /// <exception cref="EbEncryptionDeviceException"></exception>
        public void ValidateEncryptionUtils()
        {
            // Any failure is caught and logged, including a null UsefulEncryption. In that case
            // wrapperVersion keeps its earlier value.
            try
            {
                wrapperVersion = UsefulEncryption.GetEncryptionUtils().GetVersion();
            }
            catch (Exception ex)
            {
                CoreRelay.logger.Info(ex.Message, ex);
            }
            // A version below RequiredVersion only logs. The rejection that follows throws only
            // when USE_MIC reads "false" in any case, which is also the default when it is absent,
            // and the version is exactly 90003. appsResourceBundleDataAccess must be assigned
            // before this call, because this class never sets it.
            if (this.wrapperVersion < RequiredVersion)
            {
                CoreRelay.logger.Info("認証局ラッパが準拠する技術仕様のバージョン(" + this.wrapperVersion + ") は、要求するバージョン(" + RequiredVersion + ") を満たしていません。");
            }
            // プロパティのUSE_MIC設定とラッパのバージョンにより最終的な検証
            if (this.appsResourceBundleDataAccess.GetEnvironment("USE_MIC", "false").ToLower() == "false"
                && this.wrapperVersion == this.RequiredVersion + 90000)
            {
                // 使用してはならないラッパ
                throw new EbEncryptionDeviceException("このラッパーは使用できません");
            }
        }
     
    }
}
