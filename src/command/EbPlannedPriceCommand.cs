/*
 * Handles price requests for the relay. Two check methods run a digit-count test on a single price
 * argument, EncryptPrice turns planned-price data into a signed, encrypted envelope, and
 * DecryptPrice turns that data back into a CSV line. Each public method checks the argument count,
 * fills a StringValue with the request args, and wraps its work in OpenConsole/CloseConsole so the
 * console is closed on every exit path. EncryptPrice builds a DOCUMENT fragment whose element
 * names DecryptPrice reads back with SearchVal, so both must keep the same tag names. Failures are
 * rethrown as AppsRuntimeException with class code 006 and a point code marking the failing stage.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml;
using jp.or.telredor.ebidfw.common.exception;
using jp.or.telredor.ebidfw.common.utility;
using jp.or.telredor.ebidfw.common.utility.crypto;
using jp.or.telredor.ebidfw.common.utility.xml;
using jp.or.telredor.ebidfw.relay.command.model;
using jp.or.telredor.ebidfw.relay.exception;
using jp.or.telredor.ebidfw.relay.util;
using log4net;
using jp.co.caltetix.ome.component.utility;
using Encoder = jp.or.telredor.ebidfw.common.utility.Encoder;


namespace jp.or.telredor.ebidfw.relay.command
{
    /// <summary>
    /// 予定価格コマンドクラス
    /// </summary>
	public class EbPlannedPriceCommand : EbDefaultCommand
	{
		///   <summary> クラス名</summary>
		private static readonly string ClassName = "EbPlannedPriceCommand";

        ///   <summary> バージョン</summary>
        private static readonly string Version = "1.5";

        /// <summary> クラスコード </summary>
		private static readonly string ClassCode = "006";

        /// <summary>  メソッドCodeファクトリー	</summary>
        private MethodCodeFactroy methodCodeFactory = MethodCodeFactroy.GetInstance( typeof( EbPlannedPriceCommand ));

        /// <summary>
        /// Setting key passed to IsCorrectDigitNumber by CheckYoteiKakaku; CheckChosaKijunKakaku
        /// uses the key below instead.
        /// </summary>
        private readonly string EnvKeyPlannedPriceDigitNumber = "EbPlannedPriceCommand.PLANNED_PRICE_DIGIT_NUMBER";

		/// <summary>
		/// Setting key passed to IsCorrectDigitNumber by CheckChosaKijunKakaku.
		/// </summary>
		private readonly string EnvKeyStandardPriceDigitNumber = "EbPlannedPriceCommand.STANDARD_PRICE_DIGIT_NUMBER";

		///   <summary>
		/// 初期化
		///   </summary>
        ///   <param name="argShareData">クライアント共通データ
		///   </param>
        public override void Init(ShareData argShareData)
        {
            // Base initialisation runs first, so the debug flag behind DebugPrintln is in place
            // before the version line is logged.
            base.Init(argShareData);
            DebugPrintln(ClassName + " Ver " + Version);
        }

		///   <summary>
		/// 予定価格のチェックを行う
		///   </summary>
        ///   <param name="argShareData">クライアント共通データ
		///   </param>
        ///   <returns>戻り結果値
		///   </returns>
        public StringValue CheckYoteiKakaku(ShareData argShareData)
        {
            // Only the name and this single-parameter signature are used, to look up the method
            // code for error reports.
            Type[] argsTypes = new Type[] { typeof(ShareData) };
            string methodName = "CheckYoteiKakaku";

            // 引数の有無のチェック
            if (argShareData.Req.GetArgs() == null || argShareData.Req.GetArgs().Length != 2)
            {
                // 要求パラメータの数が正しくありません。
                AppsExceptionFactory exBuilder = new AppsExceptionFactory();
                // Exactly two args are required, the price at index 0 and a script name at index 1
                // that is only logged. A null array or any other count fails at point 01.
                exBuilder.SetClassCode(EbPlannedPriceCommand.ClassCode);
                exBuilder.SetMethodCode(methodCodeFactory.GetCode(methodName, argsTypes));
                exBuilder.SetPointCode("01");
                exBuilder.SetCauseCode(AppsExceptionFactory.ErrorCodeWrongParameterNumber);
                throw exBuilder.CreateAppsRuntimeException();
            }

            StringValue ret = new StringValue();
            // RetErr stays the return value only if an exception interrupts the try; a normal run
            // always overwrites it with "0" or "-1".
            ret.SetRet(RetErr);
            ret.SetArgs(argShareData.Req.GetArgs());
            ret.SetCallback(argShareData.Req.GetCallback());

            try
            {
                OpenConsole("予定価格チェック処理を行います。");
                PrintConsole("予定価格チェック処理開始");

                // 引数の取得
                string sYoteiKakaku = argShareData.Req.GetArgs()[0];
                // The price value is masked in the log, and only the script name is written in
                // clear.
                DebugPrintln(EbPlannedPriceCommand.ClassName + " 予定価格[******]");
                DebugPrintln(EbPlannedPriceCommand.ClassName + " スクリプト名[" + argShareData.Req.GetArgs()[1] + "]");

                // Starts as failure, so a price that fails the digit check yields "-1". Example: a
                // passing "1200000" gives "0", and a failing value leaves "-1".
                int iRetCode = -1;
                if (null != sYoteiKakaku)
                {
                    // 予定価格テキスト情報のチェック
                    if (IsCorrectDigitNumber(sYoteiKakaku, EnvKeyPlannedPriceDigitNumber, argShareData))
                    {
                        DebugPrintln(EbPlannedPriceCommand.ClassName + " 桁数チェックOK");

                        iRetCode = 0;
                    }
                }
                else
                {
                    // A null price is not checked at all and counts as success, "0".
                    iRetCode = 0;
                }

                ret.SetRet("" + iRetCode);
                PrintConsole("予定価格チェック処理完了");
            }
            catch (AppsRuntimeException e)
            {
                // Exceptions already in the application format, such as those raised by
                // IsCorrectDigitNumber, pass through unchanged so their codes survive; every other
                // exception is wrapped at point 02.
                throw;
            }
            catch (Exception ex)
            {
                // 予定価格チェック処理中に、処理に失敗しました。
                AppsExceptionFactory exBuilder = new AppsExceptionFactory();
                exBuilder.SetClassCode(EbPlannedPriceCommand.ClassCode);
                exBuilder.SetMethodCode(methodCodeFactory.GetCode(methodName, argsTypes));
                exBuilder.SetPointCode("02");
                exBuilder.SetCauseCode(AppsExceptionFactory.ErrorCodeUnknown);
                exBuilder.SetCause(ex);
                throw exBuilder.CreateAppsRuntimeException();
            }
            finally
            {
                // Runs on every exit, including thrown exceptions, so each OpenConsole above is
                // matched by one close.
                CloseConsole();
            }

            return ret;
        }

		///   <summary>
		/// 調査基準価格のチェックを行う
		///   </summary>
        ///   <param name="argShareData">クライアント共通データ
		///   </param>
        ///   <returns>戻り結果値
		///   </returns>
        public StringValue CheckChosaKijunKakaku(ShareData argShareData)
        {
            Type[] argsTypes = new Type[] { typeof(ShareData) };
            string methodName = "CheckChosaKijunKakaku";

            // 引数の有無のチェック
            if (argShareData.Req.GetArgs() == null || argShareData.Req.GetArgs().Length != 2)
            {
                // 要求パラメータの数が正しくありません。
                AppsExceptionFactory exBuilder = new AppsExceptionFactory();
                exBuilder.SetClassCode(EbPlannedPriceCommand.ClassCode);
                exBuilder.SetMethodCode(methodCodeFactory.GetCode(methodName, argsTypes));
                exBuilder.SetPointCode("01");
                exBuilder.SetCauseCode(AppsExceptionFactory.ErrorCodeWrongParameterNumber);
                throw exBuilder.CreateAppsRuntimeException();
            }

            StringValue ret = new StringValue();
            ret.SetRet(RetErr);
            ret.SetArgs(argShareData.Req.GetArgs());
            ret.SetCallback(argShareData.Req.GetCallback());

            try
            {
                OpenConsole("調査基準価格チェック処理を行います。");
                PrintConsole("調査基準価格チェック処理開始");

                // 引数の取得
                string sTyousakKijunKakaku = argShareData.Req.GetArgs()[0];
                DebugPrintln(EbPlannedPriceCommand.ClassName + " 調査基準価格[******]");
                DebugPrintln(EbPlannedPriceCommand.ClassName + " スクリプト名[" + argShareData.Req.GetArgs()[1] + "]");

                // Same outcome rule as the planned-price check: "0" on a pass or a null value,
                // "-1" on a failed digit check, with the standard-price setting key.
                int iRetCode = -1;
                if (null != sTyousakKijunKakaku)
                {
                    // 調査基準価格テキスト情報のチェック
                    if (IsCorrectDigitNumber(sTyousakKijunKakaku, EnvKeyStandardPriceDigitNumber, argShareData))
                    {
                        DebugPrintln(EbPlannedPriceCommand.ClassName + " 桁数チェックOK");
                        iRetCode = 0;
                    }
                }
                else
                {
                    iRetCode = 0;
                }

                ret.SetRet("" + iRetCode);
                PrintConsole("調査基準価格チェック処理完了");
            }
            catch (AppsRuntimeException e)
            {
                // Application exceptions pass through with their codes, and anything else becomes
                // ErrorCodeUnknown at point 02.
                throw;
            }
            catch (Exception ex)
            {
                // 調査基準価格チェック処理中に、処理に失敗しました。
                AppsExceptionFactory exBuilder = new AppsExceptionFactory();
                exBuilder.SetClassCode(EbPlannedPriceCommand.ClassCode);
                exBuilder.SetMethodCode(methodCodeFactory.GetCode(methodName, argsTypes));
                exBuilder.SetPointCode("02");
                exBuilder.SetCauseCode(AppsExceptionFactory.ErrorCodeUnknown);
                exBuilder.SetCause(ex);
                throw exBuilder.CreateAppsRuntimeException();
            }
            finally
            {
                CloseConsole();
            }

            return ret;
        }


        ///   <summary>
        ///   予定価格を復号化する
        ///   <para>
        ///   予定価格 CSV形式：
        ///   (0)予定価格,(1)調査基準価格,(2)調査基準価格区分,(3)総合評価加点ポイント
        ///   </para>
        ///   </summary>
        ///   <param name="argShareData">クライアント共通データ</param>
        ///   <returns>戻り値</returns>
        public StringValue DecryptPrice(ShareData argShareData)
        {
            Type[] argsTypes = new Type[] { typeof(ShareData) };
            string methodName = "DecryptPrice";

            // 引数の有無のチェック
            if (argShareData.Req.GetArgs() == null || argShareData.Req.GetArgs().Length != 3)
            {
                // 要求パラメータの数が正しくありません。
                AppsExceptionFactory exBuilder = new AppsExceptionFactory();
                exBuilder.SetClassCode(EbPlannedPriceCommand.ClassCode);
                exBuilder.SetMethodCode(methodCodeFactory.GetCode(methodName, argsTypes));
                exBuilder.SetPointCode("01");
                exBuilder.SetCauseCode(AppsExceptionFactory.ErrorCodeWrongParameterNumber);
                throw exBuilder.CreateAppsRuntimeException();
            }

            StringValue ret = new StringValue();
            // An empty return value here means nothing was decrypted; it is what the early return
            // for a missing price sends back.
            ret.SetRet("");
            ret.SetArgs(argShareData.Req.GetArgs());
            ret.SetCallback(argShareData.Req.GetCallback());

            try
            {
                OpenConsole("予定価格の復号を行います。");
                PrintConsole("予定価格復号開始");

                // パラメータ取得
                string encKey = argShareData.Req.GetArgs()[0];
                string encPrice = argShareData.Req.GetArgs()[1];

                StringBuilder sb = new StringBuilder();

                if (null == encPrice || encPrice.Length == 0)
                {
                    DebugPrintln(ClassName + " 予定価格未設定のため復号処理は必要ありません。");
                    // Returning from inside the try still runs the finally block, so the console
                    // opened above is closed.
                    return ret;
                }

                //暗号アルゴリズムを決定する
                string algorithm = null;
                // The decoded key blob's length picks the cipher: 24 bytes selects three-key
                // DES-EDE3, and any other length, for example 16 or 32, selects AES. This is
                // measured on encKey before RestoreSymmetricKey unwraps it.
                if (Encoder.Base64Decode(encKey).Length == 24)
                {
                    algorithm = "DES-EDE3";
                }
                else
                {
                    algorithm = "AES";
                }

                // The inherited encryption object is fetched from ShareData only once and reused
                // by later calls on this instance.
                if (encryption == null)
                {
                    encryption = argShareData.GetUsefulEncryption();
                }

                // 共通鍵暗号
                CommonKey ckey = new CommonKey(encryption.RestoreSymmetricKey(Encoder.Base64Decode(encKey)), algorithm);

                // EncryptedDataの取得とXMLデータ化
                XmlElement encDataElem = XmlUtils.SeekElementByTagName(XmlUtils.CreateDocument(Encoder.Base64Decode(encPrice)), "EncryptedData");
                // The encrypted price is a Base64 XML document whose EncryptedData element is
                // reserialised in DefaultEnc and decrypted with the common key; the plaintext is
                // parsed again as XML.
                XmlDocument priceDoc = XmlUtils.CreateDocument(encryption.GetCryptoMessageSyntax()
                    .RestoreEncryptedData(XmlUtils.SerializeXml(encDataElem, DefaultEnc, false), ckey));

                DebugPrintln(ClassName + " 予定価格ＸＭＬ：******");

                // 予定価格
                sb.Append(XmlUtils.SearchVal(priceDoc, "DOCUMENT", "plannedPrice"));
                sb.Append(",");
                // 調査基準価格
                sb.Append(XmlUtils.SearchVal(priceDoc, "DOCUMENT", "standardPrice"));
                sb.Append(",");
                // 調査基準価格区分
                sb.Append(XmlUtils.SearchVal(priceDoc, "DOCUMENT", "standardPriceType"));
                sb.Append(",");
                // 総合評価加点ポイント
                sb.Append(XmlUtils.SearchVal(priceDoc, "DOCUMENT", "fiducialValue"));

                string dcryptPriceString = sb.ToString();
                DebugPrintln(ClassName + " 予定価格ＣＳＶ：******");
                ret.SetRet(dcryptPriceString);

                PrintConsole(ClassName + " 予定価格の復号完了");
            }
            catch (AppsRuntimeException e)
            {
                throw;
            }
            catch (ComponentException e)
            {
                AppsExceptionFactory exBuilder = new AppsExceptionFactory();
                exBuilder.SetClassCode(EbPlannedPriceCommand.ClassCode);
                exBuilder.SetMethodCode(methodCodeFactory.GetCode(methodName, argsTypes));
                exBuilder.SetPointCode("02");
                exBuilder.SetCause(e);
                // Component failures get the verify method type at point 02 instead of a cause
                // code; any other non-application exception becomes ErrorCodeUnknown at point 03.
                exBuilder.SetMethodType(AppsExceptionFactory.TypeVerify);
                throw exBuilder.CreateAppsRuntimeException();
            }
            catch (Exception ex)
            {
                //復号処理中に処理に失敗しました。
                AppsExceptionFactory exBuilder = new AppsExceptionFactory();
                exBuilder.SetClassCode(EbPlannedPriceCommand.ClassCode);
                exBuilder.SetMethodCode(methodCodeFactory.GetCode(methodName, argsTypes));
                exBuilder.SetPointCode("03");
                exBuilder.SetCauseCode(AppsExceptionFactory.ErrorCodeUnknown);
                exBuilder.SetCause(ex);
                throw exBuilder.CreateAppsRuntimeException();
            }
            finally
            {
                CloseConsole();
            }
            return ret;
        }

        ///   <summary>
        ///   予定価格を暗号化する
        ///   </summary>
        public StringValue EncryptPrice(ShareData argShareData)
        {
            Type[] argsTypes = new Type[] { typeof(ShareData) };
            string methodName = "EncryptPrice";

            // 引数の有無のチェック
            if (argShareData.Req.GetArgs() == null)
            {
                AppsExceptionFactory exBuilder = new AppsExceptionFactory();
                exBuilder.SetClassCode(EbPlannedPriceCommand.ClassCode);
                exBuilder.SetMethodCode(methodCodeFactory.GetCode(methodName, argsTypes));
                exBuilder.SetPointCode("01");
                exBuilder.SetCauseCode(AppsExceptionFactory.ErrorCodeParameterIsNull);
                throw exBuilder.CreateAppsRuntimeException();
            }

            string strCallbackParam = null;
            StringValue ret = new StringValue();
            ret.SetRet("");
            ret.SetArgs(argShareData.Req.GetArgs());

            try
            {
                string strTokkaParam = "";

                // Five args means no bonus-point value, so fiducialValue stays empty and index 4
                // is the callback parameter. Six args puts the bonus points at index 4 and the
                // callback parameter at index 5. Any other count fails at point 02 inside the try;
                // the application-exception catch rethrows it unchanged.
                switch (argShareData.Req.GetArgs().Length)
                {
                    case 5:
                        strCallbackParam = argShareData.Req.GetArgs()[4];
                        break;
                    case 6:
                        strTokkaParam = argShareData.Req.GetArgs()[4];
                        strCallbackParam = argShareData.Req.GetArgs()[5];
                        break;
                    default:
                        // 要求パラメータの数が正しくありません。
                        AppsExceptionFactory exBuilder = new AppsExceptionFactory();
                        exBuilder.SetClassCode(EbPlannedPriceCommand.ClassCode);
                        exBuilder.SetMethodCode(methodCodeFactory.GetCode(methodName, argsTypes));
                        exBuilder.SetPointCode("02");
                        exBuilder.SetCauseCode(AppsExceptionFactory.ErrorCodeWrongParameterNumber);
                        throw exBuilder.CreateAppsRuntimeException();
                }

                // The callback set on the reply comes from the request, not from the positional
                // callback parameter, which is only logged.
                ret.SetCallback(argShareData.Req.GetCallback());

                OpenConsole("予定価格入力送信処理を行います。");

                // 送信ボタン起動
                PrintConsole("予定価格送信処理開始");

                // 結果出力変数
                byte[] ret_byte = null;

                // 引数の取得
                string pubkey = argShareData.Req.GetArgs()[0];
                string sYoteiKakaku = argShareData.Req.GetArgs()[1];
                string sTyousakKijunKakaku = argShareData.Req.GetArgs()[2];
                string sChotatsuKubun = argShareData.Req.GetArgs()[3];

                DebugPrintln(EbPlannedPriceCommand.ClassName + " 公開鍵 " + pubkey);
                DebugPrintln(EbPlannedPriceCommand.ClassName + " 予定価格 ******");
                DebugPrintln(EbPlannedPriceCommand.ClassName + " 基準調査価格 ******");
                DebugPrintln(EbPlannedPriceCommand.ClassName + " 調査基準価格区分 ******");
                DebugPrintln(EbPlannedPriceCommand.ClassName + " 総合評価ポイント ******");
                DebugPrintln(EbPlannedPriceCommand.ClassName + " コールバック " + strCallbackParam);

                // 判定
                if (String.IsNullOrEmpty(sYoteiKakaku) && String.IsNullOrEmpty(sTyousakKijunKakaku))
                {
                    PrintConsole("予定価格送信処理完了（対象データなし）");
                    return ret;
                }

                // 予定価格XMLデータ
                // <予定価格>-<調査基準価格>-<調査基準価格区分>-<総合評価加点ポイント>
                StringBuilder strBuilder = new StringBuilder();
                // The ?. operator lets a null field through to CombineXML as null instead of
                // failing on Trim; the element names must match what DecryptPrice searches for
                // under DOCUMENT.
                strBuilder.Append(CombineXML("plannedPrice", sYoteiKakaku?.Trim()));
                strBuilder.Append(CombineXML("standardPrice", sTyousakKijunKakaku?.Trim()));
                strBuilder.Append(CombineXML("standardPriceType", sChotatsuKubun?.Trim()));
                strBuilder.Append(CombineXML("fiducialValue", strTokkaParam?.Trim()));

                string strDoc = CombineXML("DOCUMENT", strBuilder.ToString());
                DebugPrintln(EbPlannedPriceCommand.ClassName + " strDoc=[******]");

                // Reuses the inherited encryption object if an earlier call already obtained it;
                // otherwise it is fetched from ShareData and kept.
                if (encryption == null)
                {
                    encryption = argShareData.GetUsefulEncryption();
                }

                // (1)XMLデータを共通鍵で暗号化 - SEC暗号化
                encryption.GetCryptoMessageSyntax().InitEncrypt(Encoding.GetEncoding(DefaultEnc).GetBytes(strDoc), Encoder.Base64Decode(pubkey));

                // EncryptedDataのバイト配列
                byte[] encData = encryption.GetCryptoMessageSyntax().GetEncryptedData();
                // EncryptedKeyInfoのバイト配列
                byte[] encKeyInfo = encryption.GetCryptoMessageSyntax().GetEncryptedKeyInfo();

                // (2)XMLデータに署名する
                byte[] sourceXML = CombineXML("eBidDocument", CombineXML("eBidEncryptedDocument", encData));
                // A null signature result ends the method with an empty return value and no
                // exception; the key-signing step below behaves the same way.
                byte[] sdocByte = Sign(sourceXML, argShareData, SignTypeXml);
                if (sdocByte == null)
                {
                    return ret;
                }
                // The header is trimmed from the signed bytes before they are nested inside
                // eBidDocumentPart.
                byte[] sdocPartByte = CombineXML("eBidDocumentPart", TrimXmlHeader(sdocByte));

                // (3)暗号化共通鍵に署名する
                byte[] keyXML = CombineXML("eBidSymmKey", encKeyInfo);
                // The encrypted common key is signed separately from the document, and this result
                // becomes the second part of the envelope.
                byte[] keyByte = Sign(keyXML, argShareData, SignTypeXml);
                if (keyByte == null)
                {
                    return ret;
                }
                byte[] keyPartByte = CombineXML("eBidSymmKeyPart", TrimXmlHeader(keyByte));

                // Document part first, key part second; the combined bytes are Base64-encoded into
                // the reply's return value.
                ret_byte = CombineXML("eBidDocuments", sdocPartByte, keyPartByte);
                if (ret_byte == null)
                {
                    DebugPrintln("最終結果＝[null]");
                }
                else
                {
                    DebugPrintln("最終結果＝[not null] length=" + ret_byte.Length);
                }

                ret.SetRet(Encoder.Base64EncodeAsString(ret_byte));
                PrintConsole("予定価格入力処理完了");
            }
            catch (AppsRuntimeException ae)
            {
                // Setting RetErr does not reach the caller, because the exception is rethrown;
                // application exceptions keep their own codes.
                ret.SetRet(RetErr);
                throw;
            }
            catch (ComponentException ce)
            {
                // Component failures during signing or encryption are reported at point 04 with
                // the sign method type, and all other exceptions at point 05 as ErrorCodeUnknown.
                ret.SetRet(RetErr);
                AppsExceptionFactory exBuilder = new AppsExceptionFactory();
                exBuilder.SetClassCode(EbPlannedPriceCommand.ClassCode);
                exBuilder.SetMethodCode(methodCodeFactory.GetCode(methodName, argsTypes));
                exBuilder.SetPointCode("04");
                exBuilder.SetCause(ce);
                exBuilder.SetMethodType(AppsExceptionFactory.TypeSign);
                throw exBuilder.CreateAppsRuntimeException();
            }
            catch (Exception ex)
            {
                ret.SetRet(RetErr);
                //予定価格入力，署名処理中に処理に失敗しました。
                AppsExceptionFactory exBuilder = new AppsExceptionFactory();
                exBuilder.SetClassCode(EbPlannedPriceCommand.ClassCode);
                exBuilder.SetMethodCode(methodCodeFactory.GetCode(methodName, argsTypes));
                exBuilder.SetPointCode("05");
                exBuilder.SetCauseCode(AppsExceptionFactory.ErrorCodeUnknown);
                exBuilder.SetCause(ex);
                throw exBuilder.CreateAppsRuntimeException();
            }
            finally 
            {
                CloseConsole();
            }

            return ret;
        }
	}
}
