using System;
using System.Linq;
using System.Text;
using jp.or.telredor.ebidfw.relay;
using jp.or.telredor.ebidfw.relay.exception;
using jp.or.telredor.ebidfw.relay.util;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using jp.or.telredor.ebidfw.relay.command.model;
using jp.co.caltetix.ome.component.utility;
using jp.or.telredor.ebidfw.common.exception;

namespace jp.or.telredor.ebidfw.relay.command
{
	public class EbLoginNameSignCommand:EbDefaultCommand
	{
		private static readonly string className = "EbLoginNameSignCommand";
		private static readonly string version = "1.5";
		private static readonly string classCode = "009";

		private MethodCodeFactroy methodCodeFactory = MethodCodeFactroy.GetInstance(typeof(EbLoginNameSignCommand
			));

		public override void Init(ShareData argShareData)
		{
			base.Init(argShareData);
			DebugPrintln(className + " Ver " + version);
		}

		public StringValue SignLoginName(ShareData argShareData)
		{
			Type[] paramTypes = new Type[] { typeof(ShareData) };
			string methodName = "SignLoginName";
			string[] args = argShareData.Req.GetArgs();
			if (args == null)
			{
				AppsExceptionFactory eBuilder = new AppsExceptionFactory();
				eBuilder.SetClassCode(classCode);
				eBuilder.SetMethodCode(methodCodeFactory.GetCode(methodName, paramTypes));
				eBuilder.SetPointCode("01");
				eBuilder.SetCauseCode(AppsExceptionFactory.ErrorCodeParameterIsNull);
				throw eBuilder.CreateAppsRuntimeException();
			}
			string loginName = null;
			StringValue retObject = new StringValue();
			try
			{
				switch (args.Length)
				{
					case 1:
					{
						if (argShareData.GetInformation().ContainsKey("name"))
						{
							loginName = argShareData.GetInformation()["name"];
						}
						break;
					}

					case 2:
					{
						loginName = args[0];
						break;
					}

					default:
					{
						AppsExceptionFactory eBuilder = new AppsExceptionFactory();
						eBuilder.SetClassCode(classCode);
						eBuilder.SetMethodCode(methodCodeFactory.GetCode(methodName, paramTypes));
						eBuilder.SetPointCode("02");
						eBuilder.SetCauseCode(AppsExceptionFactory.ErrorCodeWrongParameterNumber);
						throw eBuilder.CreateAppsRuntimeException();
					}
				}
				if (loginName == null)
				{
					DebugPrintln("ログイン名なし(空文字を設定)");
					loginName = "";
				}
				byte[] signedBytes = null;
				DebugPrintln("ログイン名に署名を行います");
				DebugPrintln("ログイン名署名開始");
				if (loginName.Equals(""))
				{
					DebugPrintln("ログイン名が空文字です。");
					signedBytes = Encoding.UTF8.GetBytes("");
				}
				else
				{
					StringBuilder sb = new StringBuilder();
					sb.Append("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
					sb.Append("<document>");
					sb.Append("<loginName>");
					sb.Append(loginName);
					sb.Append("</loginName>");
					sb.Append("</document>");
					DebugPrintln("ログイン名署名XML = " + sb.ToString());
					signedBytes = Sign(Encoding.UTF8.GetBytes(sb.ToString()), argShareData, SignTypeXml);
					if (signedBytes == null)
					{
						DebugPrintln(className + " signedBytes is null");
						AppsExceptionFactory eBuilder = new AppsExceptionFactory();
						eBuilder.SetClassCode(classCode);
						eBuilder.SetMethodCode(methodCodeFactory.GetCode(methodName, paramTypes));
						eBuilder.SetPointCode("03");
						eBuilder.SetCauseCode(GetStatus() == EbDefaultCommand.StatusPinDialogCancel ? AppsExceptionFactory
							.ErrorCodeCancelPinDialog : AppsExceptionFactory.ErrorCodeSignedbytesIsNull);
						throw eBuilder.CreateAppsRuntimeException();
					}
					DebugPrintln(className + " ログイン名署名値が正しく取得されました。");
					DebugPrintln(className + " signedBytes is not null");
					DebugPrintln(className + " signedBytes.Length = " + signedBytes.Length);
				}
				string encode = Encode(signedBytes);
				DebugPrintln("ログイン名署名値をページに設定");
				retObject.SetRet(encode);
				DebugPrintln("ログイン名署名完了");
			}
			catch (AppsRuntimeException)
			{
				throw;
			}
			catch (Exception e)
			{
				AppsExceptionFactory eBuilder = new AppsExceptionFactory();
				eBuilder.SetClassCode(classCode);
				eBuilder.SetMethodCode(methodCodeFactory.GetCode(methodName, paramTypes));
				eBuilder.SetPointCode("04");
				eBuilder.SetCauseCode(AppsExceptionFactory.ErrorCodeUnknown);
				eBuilder.SetCause(e);
				throw eBuilder.CreateAppsRuntimeException();
			}
			finally
			{
				CloseConsole();
			}
			retObject.SetArgs(argShareData.Req.GetArgs());
			retObject.SetCallback(argShareData.Req.GetCallback());
			return retObject;
		}

		/// <exception cref="jp.or.telredor.ebidfw.relay.exception.AppsRuntimeException"></exception>
		internal override byte[] Sign(byte[] argData, ShareData argShareData, int argSignType
			, string argId)
		{
			Type[] paramTypes = new Type[] { typeof(byte[]), typeof(ShareData), typeof(int), 
				typeof(string) };
			string methodName = "Sign";
			DebugPrintln(className + " Sign..........");

			byte[] signedData = null;
			try
			{
				base.encryption =
					argShareData.GetUsefulEncryption();
				if (!argShareData.IsPinNo())
				{
					AppsExceptionFactory eBuilder = new AppsExceptionFactory();
					eBuilder.SetClassCode(classCode);
					eBuilder.SetMethodCode(methodCodeFactory.GetCode(methodName, paramTypes));
					eBuilder.SetPointCode("01");
					eBuilder.SetCauseCode(AppsExceptionFactory.ErrorCodePinIsNotInput);
					throw eBuilder.CreateAppsRuntimeException();
				}
				switch(argSignType) {
                    case SignTypeNormal:
                        signedData = encryption.Sign(argData);
                        break;
                    case SignTypeXml:
						encryption.GetCryptoMessageSyntax().InitSign(argData);
						signedData = encryption.GetCryptoMessageSyntax().GetSignedData();
						break;
                    case SignTypeXmlOriginal:
						encryption.GetCryptoMessageSyntax().InitSign(argData);
						if (argId == null)
						{
							AppsExceptionFactory eBuilder = new AppsExceptionFactory();
							eBuilder.SetClassCode(classCode);
							eBuilder.SetMethodCode(methodCodeFactory.GetCode(methodName, paramTypes));
							eBuilder.SetPointCode("02");
							eBuilder.SetCauseCode(AppsExceptionFactory.ErrorCodeNotFoundSignTypeXmlOriginal);
							throw eBuilder.CreateAppsRuntimeException();
						}
						signedData = encryption.GetCryptoMessageSyntax().GetOriginalSignedData(argId);
						break;
                    case SignTypeXmlMulti:
						encryption.GetCryptoMessageSyntax().InitSign(argData);
						signedData = encryption.GetCryptoMessageSyntax().GetMultiSignedData();
						break;
					default:
					{
						AppsExceptionFactory eBuilder = new AppsExceptionFactory();
						eBuilder.SetClassCode(classCode);
						eBuilder.SetMethodCode(methodCodeFactory.GetCode(methodName, paramTypes));
						eBuilder.SetPointCode("03");
						eBuilder.SetCauseCode(AppsExceptionFactory.ErrorCodeFailedSpecifySignType);
						throw eBuilder.CreateAppsRuntimeException();
					}
				}
                argShareData.SaveCert(new X509Certificate2(encryption.GetCertificate()));
			}
			catch (AppsRuntimeException)
			{
				argShareData.ClearPinNo();
				throw;
			}
			catch (ComponentException e)
			{
				argShareData.ClearPinNo();
				AppsExceptionFactory eBuilder = new AppsExceptionFactory();
				eBuilder.SetClassCode(classCode);
				eBuilder.SetMethodCode(methodCodeFactory.GetCode(methodName, paramTypes));
				eBuilder.SetPointCode("04");
				eBuilder.SetCause(e);
				eBuilder.SetMethodType(AppsExceptionFactory.TypeSign);
				throw eBuilder.CreateAppsRuntimeException();
			}
			catch (Exception e)
			{
				argShareData.ClearPinNo();
				AppsExceptionFactory eBuilder = new AppsExceptionFactory();
				eBuilder.SetClassCode(classCode);
				eBuilder.SetMethodCode(methodCodeFactory.GetCode(methodName, paramTypes));
				eBuilder.SetPointCode("05");
				eBuilder.SetCauseCode(AppsExceptionFactory.ErrorCodeUnknown);
				eBuilder.SetCause(e);
				throw eBuilder.CreateAppsRuntimeException();
			}
			return signedData;
		}
	}
}
