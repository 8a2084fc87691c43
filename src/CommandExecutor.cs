/*
 * Runs one requested command. Execute builds the key "class_method" from the request, finds the
 * matching CommandInfo in the shared dictionary, invokes its method by reflection with the same
 * ShareData, and stores the returned message in shareData.Ret. Any failure, including an unknown
 * key, goes to ErrorAction. ErrorAction replaces Ret with an Error that carries a cause code and,
 * except for the cancel-PIN cause, logs the failure and shows a message dialog.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;

using jp.or.telredor.ebidfw.relay.command.model;
using jp.or.telredor.ebidfw.relay.exception;
using jp.or.telredor.ebidfw.common.utility.environment;
using jp.or.telredor.ebidfw.relay.ui;
using jp.or.telredor.ebidfw.relay.util;

namespace jp.or.telredor.ebidfw.relay
{
	/// <summary>
	/// 実行処理
	/// </summary>
	class CommandExecutor
	{
		internal void Execute(ShareData shareData)
		{
			// Set before the invocation so that the command running on this thread reads this
			// ShareData's code base.
			jp.or.telredor.ebidfw.common.utility.environment.ThreadStaticDataAccess.CacheCodeBase = shareData.CodeBase;

			try
			{
				// For class "Foo" and method "Bar" the key is "Foo_Bar". A missing key is thrown
				// inside the try, so it reaches the catch below like any other failure.
				if (shareData.Commanddic.ContainsKey(shareData.Req.GetClassname() + "_" + (shareData.Req.GetMethod())) == false)
				{
					StringBuilder sb = new StringBuilder();
					sb.Append("[");
					sb.Append((shareData.Req.GetMethod()));
					sb.Append("]");
					sb.Append("メソッドは存在しません。");

					AppsExceptionFactory factory = new AppsExceptionFactory();
					factory.SetClassCode("000");
					factory.SetPointCode("01");
					factory.SetCauseCode(AppsExceptionFactory.ErrorCodeMethodNotFound);
					factory.SetErrorMessage(sb.ToString());
					throw factory.CreateAppsRuntimeException();
				}
				CommandInfo ci = shareData.Commanddic[shareData.Req.GetClassname() + "_" + (shareData.Req.GetMethod())];
				CoreRelay.logger.Info("コマンド実行:" + shareData.Req.GetClassname() + "_" + (shareData.Req.GetMethod()));
				shareData.Ret =
						(WebSocketMessageBase)ci.MethodReal.Invoke(ci.ClassReal, new object[] { shareData });

			}
			catch (Exception e)
			{
				// Reflection wraps exceptions from the invoked method in an outer exception. An
				// application exception is unwrapped here to keep its cause code, and anything
				// else is passed on as caught.
				if (e.InnerException is AppsRuntimeException)
				{
					ErrorAction(shareData, e.InnerException);
				}
				else
				{
					ErrorAction(shareData, e);
				}

			}

		}
		/// <summary>
		/// エラー時の処理
		/// </summary>
		private void ErrorAction(ShareData shareData, Exception ex)
		{
			//戻り値
			Error err = new Error();
			//デフォルトでスタックトレースを返す場合の対応
			err.SetCode(AppsExceptionFactory.ErrorCodeUnknown);

			if (ex is AppsRuntimeException apsEx)
			{
				err.SetCode(apsEx.GetCauseCode());

				if (apsEx.GetCauseCode() == AppsExceptionFactory.ErrorCodeCancelPinDialog)
				{
					err.SetStatus(Error.STATUS_CANCEL_PIN);
					CoreRelay.logger.Info("キャンセルされました。");
				}
				else
				{
					CoreRelay.logger.Error(apsEx.GetMessage(), apsEx);
					shareData.ShowMessageDialog(apsEx);
				}
			}
			else
			{
				CoreRelay.logger.Error(ex.Message, ex);
				shareData.ShowMessageDialog(ex);
			}
			shareData.Ret = err;
		}
	}
}
