/*
 * Describes one command from a definition value of the form Namespace.Class.Method with an
 * optional |path suffix. Parse splits the value when the object is built, and
 * InitializeCommandObject later resolves the type, creates or reuses the target object and looks
 * up the method to invoke.
 */
using System.Reflection;
using jp.or.telredor.ebidfw.common.utility.environment;
using jp.or.telredor.ebidfw.relay;

namespace jp.or.telredor.ebidfw.relay
{
	public class CommandInfo
	{
		public string ClassName;
		public string MethodName;
		public object ClassReal;
		public MethodInfo MethodReal;
		public string DllPath;
		public string DefinitionKey;

		public CommandInfo(string definitionKey, string definitionValue)
		{
			Parse(definitionKey, definitionValue);
		}
		/// <summary>
		/// メソッドを実行するインスタンスを作る。
		/// クラスオブジェクトが渡されなければ新たに作る
		/// </summary>
		public void InitializeCommandObject(object classObject, ShareData shareData)
		{
			System.Type classType;
			System.Reflection.Assembly assm;
			// With a DLL path the type is loaded from that assembly file; otherwise the class name
			// must resolve through Type.GetType.
			if (DllPath != "" && DllPath != null)
			{
				assm = System.Reflection.Assembly.LoadFile(DllPath);
				classType = assm.GetType(ClassName);
			}
			else
			{
				classType = System.Type.GetType(ClassName);
				assm = classType.Assembly;
			}
			if (classObject == null)
			{
				// Only a newly created object gets its public Init method called with shareData. A
				// reused object is used as it is.
				ClassReal = assm.CreateInstance(ClassName);
				classType.GetMethod("Init").Invoke(ClassReal, new object[] { shareData });
			}
			else
			{
				ClassReal = classObject;
			}
			MethodReal = classType.GetMethod(MethodName);
		}
		private void Parse(string definitionKey, string definitionValue)
		{
			DefinitionKey = definitionKey;
			string[] Commands = definitionValue.Split('|');

			// For "a.b.C.Run|x.dll" this gives MethodName "Run", ClassName "a.b.C" and DllPath
			// "x.dll". A value with no period makes the class substring length negative, which
			// throws.
			int last_index_of_period = Commands[0].LastIndexOf('.');
			MethodName = Commands[0].Substring(last_index_of_period + 1);
			ClassName = Commands[0].Substring(0, Commands[0].Length - MethodName.Length - 1);

			// With three or more parts, DllPath stays null.
			if (Commands.Length == 2)
			{
				DllPath = Commands[1];
			}
		}
	}
}
