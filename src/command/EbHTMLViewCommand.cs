using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using jp.or.telredor.ebidfw.relay;
using System.Windows.Forms;
using jp.or.telredor.ebidfw.relay.exception;
using jp.or.telredor.ebidfw.relay.util;
using jp.or.telredor.ebidfw.relay.command.model;
using jp.co.caltetix.ome.component.utility;

namespace jp.or.telredor.ebidfw.relay.command
{
	public class EbHTMLViewCommand:EbDefaultCommand
	{
		private static readonly string ClassName = "EbHTMLViewCommand";
		private static readonly string Version = "1.5";
		private static readonly string ClassCode = "008";

		internal static readonly int MaxLoopCount = 100;
		internal static readonly string VerifyTypeNo = "0";
		internal static readonly string VerifyTypeSimple = "1";
		internal static readonly string VerifyTypeFull = "2";

		private MethodCodeFactroy methodCodeFactory = MethodCodeFactroy.GetInstance(typeof(jp.or.telredor.ebidfw.relay.command.EbHTMLViewCommand
			));

		public override void Init(ShareData argShareData)
		{
			base.Init(argShareData);
			DebugPrintln(ClassName + " Ver " + Version);
		}

		public StringValue ShowHTML(ShareData argShareData)
		{
			Type[] paramTypes = new Type[] { typeof(ShareData) };
			string methodName = "ShowHTML";
			if (argShareData.Req.GetArgs() == null || (argShareData.Req.GetArgs().Length != 2 
				&& argShareData.Req.GetArgs().Length != 5))
			{
				AppsExceptionFactory eBuilder = new AppsExceptionFactory();
				eBuilder.SetClassCode(ClassCode);
				eBuilder.SetMethodCode(methodCodeFactory.GetCode(methodName, paramTypes));
				eBuilder.SetPointCode("01");
				eBuilder.SetCauseCode(AppsExceptionFactory.ErrorCodeWrongParameterNumber);
				throw eBuilder.CreateAppsRuntimeException();
			}
			StringValue retObject = new StringValue();
			retObject.SetRet("");
			try
			{
				OpenConsole("印刷用ウィンドウ");
				PrintConsole("印刷用ウィンドウ生成開始");
				string keys = null;
				string vals = null;
				string sep = null;
				if (argShareData.Req.GetArgs().Length == 5)
				{
					keys = argShareData.Req.GetArgs()[1];
					vals = argShareData.Req.GetArgs()[2];
					sep = argShareData.Req.GetArgs()[3];
				}
				//印刷用HTML
				string encodedHTML = null;
				try
				{
					encodedHTML = argShareData.Req.GetArgs()[0];
				}
				catch (Exception e)
				{
					AppsExceptionFactory eBuilder = new AppsExceptionFactory();
					eBuilder.SetClassCode(ClassCode);
					eBuilder.SetMethodCode(methodCodeFactory.GetCode(methodName, paramTypes));
					eBuilder.SetPointCode("02");
					eBuilder.SetCauseCode(AppsExceptionFactory.ErrorCodeFailedGetParameter);
					eBuilder.SetCause(e);
					throw eBuilder.CreateAppsRuntimeException();
				}
				byte[] data = Decode(encodedHTML);
				DebugPrintln("印刷用HTMLのデコード開始");
				string buff = Encoding.GetEncoding(EbDefaultCommand.DefaultEnc).GetString(data);
				switch (argShareData.Req.GetArgs().Length)
				{
					case 2:
					{
						retObject.SetRet(buff);
						break;
					}

					case 5:
					{
						retObject.SetRet(ReplaceWord(buff, sep, keys, vals));
						break;
					}
				}
				DebugPrintln("印刷用HTMLのデコード完了");
				PrintConsole("印刷用ウィンドウ生成完了");
			}
			catch (AppsRuntimeException)
			{
				throw;
			}
			catch (Exception e)
			{
				AppsExceptionFactory eBuilder = new AppsExceptionFactory();
				eBuilder.SetClassCode(ClassCode);
				eBuilder.SetMethodCode(methodCodeFactory.GetCode(methodName, paramTypes));
				eBuilder.SetPointCode("03");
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

		public StringValue ShowLocalDocument(ShareData argShareData)
		{
			Type[] paramTypes = new Type[] { typeof(ShareData) };
			string methodName = "ShowLocalDocument";
			if (argShareData.Req.GetArgs() == null || argShareData.Req.GetArgs().Length != 4)
			{
				AppsExceptionFactory eBuilder = new AppsExceptionFactory();
				eBuilder.SetClassCode(ClassCode);
				eBuilder.SetMethodCode(methodCodeFactory.GetCode(methodName, paramTypes));
				eBuilder.SetPointCode("01");
				eBuilder.SetCauseCode(AppsExceptionFactory.ErrorCodeWrongParameterNumber);
				throw eBuilder.CreateAppsRuntimeException();
			}
			StringValue retObject = new StringValue();
			retObject.SetRet("");
			try
			{
				OpenConsole("保存データのHTML生成");
				PrintConsole("保存データのHTML生成開始");
				string sep = argShareData.Req.GetArgs()[3];
				EbLocalDocument localDoc = null;
				try
				{
					localDoc = new EbLocalDocument(argShareData.Req.GetArgs()[0]);
				}
				catch (Exception e)
				{
					string errorCode = null;
					if (e.GetType().Equals(typeof(System.IO.FileNotFoundException)))
					{
						errorCode = AppsExceptionFactory.ErrorCodeLocalFileNotFoundForGetHtml;
					}
					else
					{
						errorCode = AppsExceptionFactory.ErrorCodeFailedToGetLocalFileForGetHtml;
					}
					AppsExceptionFactory eBuilder = new AppsExceptionFactory();
					eBuilder.SetClassCode(ClassCode);
					eBuilder.SetMethodCode(methodCodeFactory.GetCode(methodName, paramTypes));
					eBuilder.SetPointCode("02");
					eBuilder.SetCauseCode(errorCode);
					eBuilder.SetCause(e);
					throw eBuilder.CreateAppsRuntimeException();
				}
				byte[] xmlDocument = null;
				try
				{
					xmlDocument = localDoc.GetSignedDocument();
					xmlDocument = AppendXmlHeader(xmlDocument);
				}
				catch (AppsRuntimeException)
				{
					throw;
				}
				catch (Exception e)
				{
					AppsExceptionFactory eBuilder = new AppsExceptionFactory();
					eBuilder.SetClassCode(ClassCode);
					eBuilder.SetMethodCode(methodCodeFactory.GetCode(methodName, paramTypes));
					eBuilder.SetPointCode("03");
					eBuilder.SetCauseCode(AppsExceptionFactory.ErrorCodeFailedToGetXmlDocumentForGetHtml
						);
					eBuilder.SetCause(e);
					throw eBuilder.CreateAppsRuntimeException();
				}
				bool verifyResult;
				string verifyType = argShareData.Req.GetArgs()[1];
				if (verifyType.Equals(VerifyTypeNo))
				{
					verifyResult = true;
				}
				else
				{
					if (verifyType.Equals(VerifyTypeSimple))
					{
						verifyResult = Verify(xmlDocument, argShareData, false, sep);
					}
					else
					{
						if (verifyType.Equals(VerifyTypeFull))
						{
							verifyResult = Verify(xmlDocument, argShareData, true, sep);
						}
						else
						{
							AppsExceptionFactory eBuilder = new AppsExceptionFactory();
							eBuilder.SetClassCode(ClassCode);
							eBuilder.SetMethodCode(methodCodeFactory.GetCode(methodName, paramTypes));
							eBuilder.SetPointCode("04");
							eBuilder.SetCauseCode(AppsExceptionFactory.ErrorCodeFailedToSetVerifyOption);
							throw eBuilder.CreateAppsRuntimeException();
						}
					}
				}
				if (!verifyResult)
				{
					AppsExceptionFactory eBuilder = new AppsExceptionFactory();
					eBuilder.SetClassCode(ClassCode);
					eBuilder.SetMethodCode(methodCodeFactory.GetCode(methodName, paramTypes));
					eBuilder.SetPointCode("05");
					eBuilder.SetCauseCode(AppsExceptionFactory.ErrorCodeFailedVerifyForGetHtml);
					throw eBuilder.CreateAppsRuntimeException();
				}
				string buff = null;
				try
				{
					buff = localDoc.Transform();
				}
				catch (Exception e)
				{
					AppsExceptionFactory eBuilder = new AppsExceptionFactory();
					eBuilder.SetClassCode(ClassCode);
					eBuilder.SetMethodCode(methodCodeFactory.GetCode(methodName, paramTypes));
					eBuilder.SetPointCode("06");
					eBuilder.SetCauseCode(AppsExceptionFactory.ErrorCodeFailedToGetHtml);
					eBuilder.SetCause(e);
					throw eBuilder.CreateAppsRuntimeException();
				}
				retObject.SetRet(buff);
				PrintConsole("保存データのHTML生成完了");
			}
			catch (AppsRuntimeException)
			{
				throw;
			}
			catch (Exception e)
			{
				AppsExceptionFactory eBuilder = new AppsExceptionFactory();
				eBuilder.SetClassCode(ClassCode);
				eBuilder.SetMethodCode(methodCodeFactory.GetCode(methodName, paramTypes));
				eBuilder.SetPointCode("07");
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

		internal string ReplaceWord(string argHtml, string argSeparator, string argKeys
			, string argValues)
		{
			Type[] paramTypes = new Type[] { typeof(string), typeof(string), typeof(string), 
				typeof(string) };
			string methodName = "ReplaceWord";
			if (argHtml == null || argSeparator == null || argKeys == null || argValues
				 == null)
			{
				AppsExceptionFactory eBuilder = new AppsExceptionFactory();
				eBuilder.SetClassCode(ClassCode);
				eBuilder.SetMethodCode(methodCodeFactory.GetCode(methodName, paramTypes));
				eBuilder.SetPointCode("01");
				eBuilder.SetCauseCode(AppsExceptionFactory.ErrorCodeParameterIsNull);
				throw eBuilder.CreateAppsRuntimeException();
			}
			string[] keys = argKeys.Split(new string[] { argSeparator }, System.StringSplitOptions.None);
			string[] vals = argValues.Split(new string[] { argSeparator }, System.StringSplitOptions.None);
			if (keys == null || vals == null)
			{
				AppsExceptionFactory eBuilder = new AppsExceptionFactory();
				eBuilder.SetClassCode(ClassCode);
				eBuilder.SetMethodCode(methodCodeFactory.GetCode(methodName, paramTypes));
				eBuilder.SetPointCode("02");
				eBuilder.SetCauseCode(AppsExceptionFactory.ErrorCodeFailedToDivideKeyOrValue);
				throw eBuilder.CreateAppsRuntimeException();
			}
			DebugPrintln("Key Token Count = " + keys.Length);
			DebugPrintln("Val Token Count = " + vals.Length);
			if (keys.Length != vals.Length)
			{
				DebugPrintln("Key Vector Size = " + keys.Length);
				DebugPrintln("Val Vector Size = " + vals.Length);
				AppsExceptionFactory eBuilder = new AppsExceptionFactory();
				eBuilder.SetClassCode(ClassCode);
				eBuilder.SetMethodCode(methodCodeFactory.GetCode(methodName, paramTypes));
				eBuilder.SetPointCode("03");
				eBuilder.SetCauseCode(AppsExceptionFactory.ErrorCodeWrongCountOfKeyOrValue);
				throw eBuilder.CreateAppsRuntimeException();
			}
			Dictionary<string, string> dict = new Dictionary<string, string>();
			for (int i = 0; i < keys.Length; i++)
			{
				dict.Add(keys[i], vals[i]);
			}
			string baseHTML = argHtml;
			for (int i = 0; i < dict.Count; i++)
			{
				KeyValuePair<string, string> kvp = dict.ElementAt(i);
				// 値の中にキーが含まれているようなキーはindexOfで削らない
				if (kvp.Value.IndexOf(kvp.Key) == -1)
				{
					baseHTML = baseHTML.Replace(kvp.Key, kvp.Value);
				}
			}
			return baseHTML;
		}

	}
}
