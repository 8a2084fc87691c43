/*
 * Builds the command table from the "command" resource bundle. Each key with a non-empty value
 * becomes a CommandInfo stored under that key. Commands that name the same class share one
 * instance, which is created and initialised only for the first of them. CheckDefinition tests a
 * single definition line.
 */
using System.Collections.Generic;
using jp.or.telredor.ebidfw.common.utility.environment;
using jp.or.telredor.ebidfw.relay;
using jp.or.telredor.ebidfw.relay.ui;

namespace jp.or.telredor.ebidfw.relay
{
	public class CommandProp
	{
		public Dictionary<string, CommandInfo> GetCommandDictionary(ShareData shareData)
		{
			Dictionary<string, CommandInfo> ret = new Dictionary<string, CommandInfo>();
			Dictionary<string, object> dictionaryOfClassObject = new Dictionary<string, object>();

			ResourceBundle rb = new ResourceBundle("command");
			var keyValueList = rb.GetKeys();
			foreach (var keyValuePair in keyValueList)
			{
				string definitionKey = keyValuePair.Key;
				string defitionValue = keyValuePair.Value;

				if (defitionValue != null && defitionValue != "")
				{
					CommandInfo commandInfo = new CommandInfo(definitionKey, defitionValue);
					object commandObject = null;

					// TryGetValue leaves commandObject null for a class not seen yet, so
					// InitializeCommandObject creates a new instance and calls Init on it.
					dictionaryOfClassObject.TryGetValue(commandInfo.ClassName, out commandObject);
					commandInfo.InitializeCommandObject(commandObject, shareData);
					dictionaryOfClassObject[commandInfo.ClassName] = commandInfo.ClassReal;
					// Add throws on a repeated key.
					ret.Add(commandInfo.DefinitionKey, commandInfo);
				}
			}
			return ret;
		}
		/// <summary>
		/// 定義ファイルの内容(文字列)の正否判定
		/// </summary>
		/// <param name="definition">対象となる定義文字列</param>
		private bool CheckDefinition(string definition)
		{
			// Requires exactly one '='. For example, "a=b=c" counts 2 and fails.
			if (CountChar(definition, '=') != 1)
			{
				return false;
			}

			if (definition.StartsWith("#"))
			{
				return false;
			}

			return true;
		}
		/// <summary>
		/// 対象の文字列(target)に検索する文字(search)が何文字あるか調べるメソッド
		/// </summary>
		private int CountChar(string target, char search)
		{
			// Counts by length difference: "a=b=c" is 5 characters long and 3 without '=', giving
			// 2.
			return target.Length - target.Replace(search.ToString(), "").Length;
		}
	}
}
