using System;
using System.IO;
using System.Collections.Generic;
using System.Text;


using jp.@or.telredor.ebidfw.common.utility;
using jp.@or.telredor.ebidfw.common.exception;
using jp.@or.telredor.ebidfw.common.utility.xml;
using jp.@or.telredor.ebidfw.common.utility.crypto;
using jp.@or.telredor.ebidfw.relay.command.model;
using jp.@or.telredor.ebidfw.relay.util;
using jp.@or.telredor.ebidfw.relay.exception;
using jp.co.caltetix.ome.component.utility;

using Encoder = jp.@or.telredor.ebidfw.common.utility.Encoder;

namespace jp.@or.telredor.ebidfw.relay.command {

    /// <summary>
    /// 申請書作成を行うクラスです。
    /// </summary>
    public class EbShinseisyoCommand : EbZipCommand {

        // 署名のフォーマット
        private EbCryptoMessageSyntax syntax;

        private static readonly string ClassName = "EbShinseisyoCommand";

        private static readonly string Version = "2.00";

        private static readonly string ClassCode = "004";

        private MethodCodeFactroy methodCodeFactory = MethodCodeFactroy.GetInstance(typeof(EbShinseisyoCommand));

        private bool? isOmitShinseisyoAttach;
        private bool? isOmitShinseisyoAttachLarge;

        private readonly string EnvKeyOmitShinseisyoAttach = "OmitShinseisyoAttach";
        private readonly string EnvKeyOmitShinseisyoAttachLarge = "OmitShinseisyoAttachLarge";

        /// <summary>
        /// このConsoleが必要とする初期化
        /// </summary>
        /// <param name="argShareData"></param>
        public override void Init(ShareData argShareData) {
            // 親のInit
            base.Init(argShareData);

            DebugPrintln(ClassName + " Ver " + Version);
        }

        /// <summary>
        /// 申請書付添付資料を作成する
        /// </summary>
        /// <param name="argShareData"></param>
        /// <returns></returns>
        public StringValue Attach(ShareData argShareData) {
            ///// argsパラメータの取得と設定 /////
            // 対象メソッド
            Type[] paramObj = new Type[] { typeof(ShareData) };
            string targetMethod = "Attach";

            // パラメータチェック
            if(argShareData.Req.GetArgs() == null) {
                //例外処理
                AppsExceptionFactory exception = new AppsExceptionFactory();
                exception.SetClassCode(ClassCode);
                exception.SetMethodCode(methodCodeFactory.GetCode(targetMethod, paramObj));
                exception.SetPointCode("01");
                exception.SetCauseCode(AppsExceptionFactory.ErrorCodeParameterIsNull);
                throw exception.CreateAppsRuntimeException();
            }

            // 添付ファイル(VE提案書)が存在するか
            bool isVeFile = false;

            // 非暗号化添付ファイルが存在するか
            bool isLargeFile = false;

            // 引数の数チェック
            if (argShareData.Req.GetArgs().Length != 5) {
                if (argShareData.Req.GetArgs().Length != 6) {
                    //例外処理
                    AppsExceptionFactory exception = new AppsExceptionFactory();
                    exception.SetClassCode(ClassCode);
                    exception.SetMethodCode(methodCodeFactory.GetCode(targetMethod, paramObj));
                    exception.SetPointCode("02");
                    exception.SetCauseCode(AppsExceptionFactory.ErrorCodeWrongParameterNumber);
                    throw exception.CreateAppsRuntimeException();
                }
                isVeFile = true;
                DebugPrintln("VE提案書の添付資料が選択されました。");
            }

            // パラメータの取得
            string[] parameters = this.GetParameter(argShareData.Req.GetArgs(), isVeFile, isLargeFile);

            // 申請書作成処理
            StringValue result = AttachAll(parameters, argShareData, isLargeFile);

            result.SetArgs(argShareData.Req.GetArgs());
            result.SetCallback(argShareData.Req.callback);
            return result;
        }

        
        /// <summary>
        /// 申請書付非暗号化添付ファイルを作成する
        /// </summary>
        /// <param name="argShareData"></param>
        /// <returns></returns>
        public StringValue AttachLarge(ShareData argShareData) {
            // 対象メソッド
            Type[] paramObj = new Type[] { typeof(ShareData) };
            string targetMethod = "AttachLarge";

            // パラメータチェック
            if (argShareData.Req.GetArgs() == null) {
                //例外処理
                AppsExceptionFactory exception = new AppsExceptionFactory();
                exception.SetClassCode(ClassCode);
                exception.SetMethodCode(methodCodeFactory.GetCode(targetMethod, paramObj));
                exception.SetPointCode("01");
                exception.SetCauseCode(AppsExceptionFactory.ErrorCodeParameterIsNull);
                throw exception.CreateAppsRuntimeException();
            }

            // 添付ファイル(VE提案書)が存在するか
            bool isVeFile = false;

            // 非暗号化添付ファイルが存在するか
            bool isLargeFile = true;

            // 引数の数チェック
            if (argShareData.Req.GetArgs().Length != 6) {
                if (argShareData.Req.GetArgs().Length != 7) {
                    //例外処理
                    AppsExceptionFactory exception = new AppsExceptionFactory();
                    exception.SetClassCode(ClassCode);
                    exception.SetMethodCode(methodCodeFactory.GetCode(targetMethod, paramObj));
                    exception.SetPointCode("02");
                    exception.SetCauseCode(AppsExceptionFactory.ErrorCodeWrongParameterNumber);
                    throw exception.CreateAppsRuntimeException();
                }

                isVeFile = true;
                DebugPrintln("VE提案書の添付資料が選択されました。");
            }

            // パラメータの取得
            string[] parameters = this.GetParameter(argShareData.Req.GetArgs(), isVeFile, isLargeFile);

            // 申請書作成処理
            StringValue result = AttachAll(parameters, argShareData, isLargeFile);

            result.SetArgs(argShareData.Req.GetArgs());
            result.SetCallback(argShareData.Req.callback);
            return result;
        }

        /// <summary>
        /// 申請書付添付資料を作成する
        /// </summary>
        /// <param name="args"></param>
        /// <param name="argShareData"></param>
        /// <param name="argIsLarge"></param>
        /// <returns></returns>
        internal StringValue AttachAll(string[] args, ShareData argShareData, bool argIsLarge) {
            ///// argsパラメータの取得と設定 /////
            // 対象メソッド
            Type[] paramObj = new Type[] { typeof(string[]), typeof(ShareData), typeof(bool) };
            string targetMethod = "AttachAll";

            ///// 処理本体 //////
            encryption = argShareData.GetUsefulEncryption();
            // 初回実行だったら共通鍵新規取得フラグ = true
            bool isFirstCall = true;

            string attachedFileName = null;
            string attachedFileName2 = null;
            string unencryptedFileName = null;
            string xmlShinseisyo = null;
            string pubKeyBase64 = null;
            StringValue result = new StringValue();
            bool isDispFile = false;

            // 添付対象ファイル名（VE提案書付申請書作成CONSOLEと申請書作成CONSOLEのみ使用する）
            attachedFileName = args[0];
            if (attachedFileName != null && attachedFileName.Trim().Length == 0) {
                attachedFileName = null;
            }

            // 添付対象ファイル名（VE提案書）
            if (args[1] != null) {
                attachedFileName2 = args[1];
                if (attachedFileName2 != null && attachedFileName2.Trim().Length == 0) {
                    attachedFileName2 = null;
                }
            }

            // 非暗号化添付ファイルファイル名
            if (args[2] != null) {
                unencryptedFileName = args[2];
                if (unencryptedFileName != null && unencryptedFileName.Trim().Length == 0) {
                    unencryptedFileName = null;
                }
            }

            xmlShinseisyo = args[3];
            pubKeyBase64 = args[4];
            if (args[6].ToLower() == "true") {
                isDispFile = true;
            }

            try {
                string fileViewName = "申請書";
                if (attachedFileName2 != null) {
                    fileViewName = "VE提案書付の申請書";
                }

                OpenConsole(fileViewName + "作成を行います。");

                // コンソール表示
                PrintConsole(fileViewName + "作成開始", true);

                if (attachedFileName != null) {
                    DebugPrintln(ClassName + " 添付ファイル名[" + attachedFileName + "]");
                }
                if (attachedFileName2 != null) {
                    DebugPrintln(ClassName + " 添付ファイル名（VE提案書）[" + attachedFileName2 + "]");
                }
                if (unencryptedFileName != null) {
                    DebugPrintln(ClassName + " 添付ファイル名（非暗号化添付ファイル）[" + unencryptedFileName + "]");
                }
                DebugPrintln(ClassName + " 申請書DOCUMENT部[" + xmlShinseisyo + "]");
                DebugPrintln(ClassName + " 公開鍵[" + pubKeyBase64 + "]");

                byte[] pubKey = Encoder.Base64Decode(pubKeyBase64);
                syntax = encryption.GetCryptoMessageSyntax();

                byte[] largeFileHashElement = null;

                // 非暗号化添付ファイルのハッシュ値
                if (unencryptedFileName != null) {
                    EbMessageDigest md = GetFileHash(unencryptedFileName, isDispFile, argShareData);
                    EbAlgorithmDefine ad = md.GetAlgorithmDefine();
                    Dictionary<string, string> printInfo = null;
                    if (ad != null) {
                        printInfo = new Dictionary<string, string>();
                        printInfo.Add("Algorithm", ad.GetXmlString());
                    }

                    largeFileHashElement = Encoding.GetEncoding(DefaultEnc).GetBytes(
                        CombineXML("ebidUnencryptedFingerPrint",
                            Encoder.HexEncode(md.GetDigest())
                            , printInfo
                        )
                    );
                }

                // 添付資料生成１
                byte[] zippedDoc = null;
                if (attachedFileName != null) {
                    zippedDoc = CreateZipPart("eBidApplyAppedix", attachedFileName, pubKey, result, argShareData);
                    isFirstCall = false;
                    if (zippedDoc == null) {
                        return result;
                    }
                }

                // 添付資料生成２
                byte[] zippedDoc2 = null;
                if (attachedFileName2 != null) {
                    zippedDoc2 = CreateZipPart("eBidApplyAppedix2", attachedFileName2, pubKey, result, argShareData, isFirstCall);
                    if (zippedDoc2 == null) {
                        return result;
                    }
                }

                bool isAllFile = false;
                // 大容量添付ファイル付の申請書かつビッグファイルレス申請書添付ファイル出ない場合
                if (!argIsLarge && (!IsOmitShinseisyoAttach(argShareData))) {
                    isAllFile = true;
                    // ビッグファイルレス申請書かつビッグファイルレス申請書添付ファイルの場合
                } else if (argIsLarge && (!IsOmitShinseisyoAttachLarge(argShareData))) {
                    isAllFile = true;
                }
                if (isAllFile) {
                    if (zippedDoc == null && zippedDoc2 == null) {
                        // 添付ファイル名が空です
                        AppsExceptionFactory exception = new AppsExceptionFactory();
                        exception.SetClassCode(ClassCode);
                        exception.SetMethodCode(methodCodeFactory.GetCode(targetMethod, paramObj));
                        exception.SetPointCode("01");
                        exception.SetCauseCode(AppsExceptionFactory.ErrorCodeFileNameIsEmpty);
                        throw exception.CreateAppsRuntimeException();
                    }
                }
                if (argIsLarge && largeFileHashElement == null) {
                    // 添付ファイル名が空です
                    AppsExceptionFactory exception = new AppsExceptionFactory();
                    exception.SetClassCode(ClassCode);
                    exception.SetMethodCode(methodCodeFactory.GetCode(targetMethod, paramObj));
                    exception.SetPointCode("02");
                    exception.SetCauseCode(AppsExceptionFactory.ErrorCodeFileNameIsEmpty);
                    throw exception.CreateAppsRuntimeException();
                }

                // 添付資料(XML文書部)の生成
                List<byte[]> zippedDocument = new List<byte[]>();
                if (zippedDoc != null) {
                zippedDocument.Add(zippedDoc);
                }
                if (zippedDoc2 != null) {
                    zippedDocument.Add(zippedDoc2);
                }
                // 申請書文書を取り出す
                CreateShinseisyo(xmlShinseisyo, largeFileHashElement, zippedDocument, result, argShareData);


                // コンソールの表示
                PrintConsole(fileViewName + "作成完了", true);

                return result;
            }
            // 送信時にEbコントローラへスローされる例外では変換処理は行わず、そのまま再スローする。(commonと同じ)
            catch (AppsRuntimeException) {
                throw;
            }
            catch (ComponentException ce) {
                AppsExceptionFactory exception = new AppsExceptionFactory();
                exception.SetClassCode(ClassCode);
                exception.SetMethodCode(methodCodeFactory.GetCode(targetMethod, paramObj));
                exception.SetPointCode("03");
                exception.SetCause(ce);
                exception.SetMethodType(AppsExceptionFactory.TypeSign);
                throw exception.CreateAppsRuntimeException();
            }
            catch (Exception e) {
                AppsExceptionFactory exception = new AppsExceptionFactory();
                exception.SetClassCode(ClassCode);
                exception.SetMethodCode(methodCodeFactory.GetCode(targetMethod, paramObj));
                exception.SetPointCode("04");
                exception.SetCauseCode(AppsExceptionFactory.ErrorCodeUnknown);
                exception.SetCause(e);
                throw exception.CreateAppsRuntimeException();
            }
            finally {
                CloseConsole();
            }
        }

        internal byte[] CreateZipPart(string argTagName, string argFileNames, byte[] argPublicKey, StringValue argResult, ShareData argShareData) {
            return CreateZipPart(argTagName, argFileNames, argPublicKey, argResult, argShareData, true);
        }

        internal byte[] CreateZipPart(string argTagName, string argFileNames, byte[] argPublicKey, StringValue argResult, ShareData argShareData, bool argIsFirstCall) {
            PrintConsole("添付資料（" + argTagName + "）の XML 文書を作成しています。");
            PrintConsole("共通鍵の新規取得 : " + argIsFirstCall.ToString());
            EbZipFileHelper fileHelper = this.Zip("Attach", argFileNames, argResult, argShareData);

            if (fileHelper == null) {
                return null;
            }
            
            // ファイル暗号化
            PrintConsole("添付資料（" + argTagName + "）を暗号化しています。");
            syntax.InitEncrypt(fileHelper.GetZipBytes(), argPublicKey, argIsFirstCall);
            byte[] encryptedFile = syntax.GetEncryptedData();

            // 添付資料のXML文書部
            // <APPENDIX> <APPTEXT>
            //           <VIEW></VIEW>
            //           <DATA>
            //               暗号化された添付ファイル
            //            </DATA>
            //   </APPTEXT>
            // </APPENDIX>
            MemoryStream appendixStream = null;
            try {
                appendixStream = new MemoryStream();
                byte[] startPart = Encoding.GetEncoding(DefaultEnc).GetBytes("<APPENDIX><APPTEXT><VIEW></VIEW><DATA>");
                byte[] endPart = Encoding.GetEncoding(DefaultEnc).GetBytes("</DATA></APPTEXT></APPENDIX>");
                appendixStream.Write(startPart, 0, startPart.Length);
                appendixStream.Write(encryptedFile, 0, encryptedFile.Length);
                appendixStream.Write(endPart, 0, endPart.Length);

                return CombineXML(argTagName, appendixStream.ToArray());
            } finally {
                try {
                    if (appendixStream != null) {
                        appendixStream.Close();
                    }
                } catch (IOException) {
                }
            }
        }

        /// <summary>
        /// 添付ファイルを Zip にまとめる
        /// </summary>
        internal override EbZipFileHelper Zip(string argMethod, string argFileNames, StringValue argResult, ShareData argShareData) {
            return this.Zip(argMethod, argFileNames, (!IsOmitShinseisyoAttach(argShareData)), argResult, argShareData);
        }

        /// <summary>
        /// 申請書ファイルへ添付資料を付加して申請書作成を行う
        /// </summary>
        internal StringValue CreateShinseisyo(string argXmlShinseisyo,
            byte[] argLargeFileHashElement,
            List<byte[]> argXmlByteList, StringValue argResult, ShareData argShareData) {
            PrintConsole("申請書XML文書を作成しています。");

            // 申請書の XML 文書部を生成し、署名。
            byte[] xmlShinseisyo = XmlUtils.SerializeXml(
                XmlUtils.CreateDocument(Decode(argXmlShinseisyo)), DefaultEnc, false);
            PrintConsole("申請書XML文書に署名しています。");
            xmlShinseisyo = Sign(xmlShinseisyo, argShareData, (int)EbCommandLauncher.SignType.PinNo);

            xmlShinseisyo = TrimXmlHeader(xmlShinseisyo);

            xmlShinseisyo = CombineXML("eBidApplyDocument", xmlShinseisyo);

            // 申請書の(更改子なし) XML 文書を組み立て、署名
            List<byte[]> xmlShinseisyo2Part = new List<byte[]>();
            xmlShinseisyo2Part.Add(xmlShinseisyo);
            if (argLargeFileHashElement != null) {
                xmlShinseisyo2Part.Add(argLargeFileHashElement);
            }
            xmlShinseisyo2Part.AddRange(argXmlByteList);
            byte[] xmlShinseisyo2 = CombineXML("eBidApplyDocuments", xmlShinseisyo2Part);
            PrintConsole("添付資料のXML文書に署名しています。");
            xmlShinseisyo2 = Sign(xmlShinseisyo2, argShareData, (int)EbCommandLauncher.SignType.PinNo);
            if (xmlShinseisyo2 == null) {
                return argResult;
            }

            xmlShinseisyo2 = TrimXmlHeader(xmlShinseisyo2);

            xmlShinseisyo2 = CombineXML("eBidDocumentPart", xmlShinseisyo2);

            byte[] ret = null;
            if (argXmlByteList.Count != 0) {

                PrintConsole("共通鍵を公開鍵で暗号化しています。");
                byte[] encryptedKeyInfo = syntax.GetEncryptedKeyInfo();
                encryptedKeyInfo = CombineXML("eBidSymmKey", encryptedKeyInfo);
                PrintConsole("共通鍵のXML文書に署名しています。");
                encryptedKeyInfo = Sign(encryptedKeyInfo, argShareData, (int)EbCommandLauncher.SignType.PinNo);
                encryptedKeyInfo = TrimXmlHeader(encryptedKeyInfo);

                encryptedKeyInfo = CombineXML("eBidSymmKeyPart", encryptedKeyInfo);

                ret = CombineXML("eBidDocuments", xmlShinseisyo2, encryptedKeyInfo);
            } else {
                ret = CombineXML("eBidDocuments", xmlShinseisyo2);
            }

            argResult.SetRet(Encode(ret));
            return argResult;
        }

        internal bool IsOmitShinseisyoAttach(ShareData argShareData) {
            if(isOmitShinseisyoAttach == null) {
                isOmitShinseisyoAttach = this.GetAttachFileOmitFlag(EnvKeyOmitShinseisyoAttach, argShareData);
            }
            return (bool)isOmitShinseisyoAttach;
        }

        internal bool IsOmitShinseisyoAttachLarge(ShareData argShareData) {
            if (isOmitShinseisyoAttachLarge == null) {
                isOmitShinseisyoAttachLarge = this.GetAttachFileOmitFlag(EnvKeyOmitShinseisyoAttachLarge, argShareData);
            }
            return (bool)isOmitShinseisyoAttachLarge;
        }

        internal bool GetAttachFileOmitFlag(string argEnvKey, ShareData argShareData) {
            Type[] paramObj = new Type[] {typeof(string), typeof(ShareData)};
            string targetMethod = "GetAttachFileOmitFlag";

            // 環境設定の取得
            string omitAttachFileFlagStr = "false";
            try {
                omitAttachFileFlagStr = argShareData.GetEnvironmentDataAccess().GetEnvironment(argEnvKey, "false");
            } catch(NullReferenceException e) {
                AppsExceptionFactory exception = new AppsExceptionFactory();
                exception.SetClassCode(ClassCode);
                exception.SetMethodCode(methodCodeFactory.GetCode(targetMethod, paramObj));
                exception.SetPointCode("01");
                exception.SetCauseCode(AppsExceptionFactory.ErrorCodeFailedToGetAttachFileOmitFlag);
                exception.SetCause(e);
                throw exception.CreateAppsRuntimeException();
            }

            DebugPrintln(argEnvKey + "=" + omitAttachFileFlagStr);

            return bool.Parse(omitAttachFileFlagStr);
        }

        /// <summary>
        /// 渡ってきたパラメーターをVE提案書・非暗号化添付ファイルの有無に応じて整形する
        /// </summary>
        /// <param name="args"></param>
        /// <param name="argVeFileFlag"></param>
        /// <param name="argLargeFileFlag"></param>
        /// <returns></returns>
        internal string[] GetParameter(string[] args, bool argVeFileFlag, bool argLargeFileFlag) {
            string[] parameters = new string[7];
            int i = 0;
            for (int j = 0; j < parameters.Length; j++) {
                // ve申請書と大容量添付ファイルは相互に依存しない

                if (((j == 1) && !argVeFileFlag) || ((j == 2) && !argLargeFileFlag)) {
                    // args に該当する添付資料名が存在しない場合
                    parameters[j] = null;
                } else {
                    parameters[j] = args[i];
                    i++;
                }
            }

            return parameters;
        }
    }
}
