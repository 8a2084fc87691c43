/*
 * Serializable message holding a result string, a callback string and string arguments; DataMember
 * on the private fields lets the data contract serializer read and write them.
 */
using System.Runtime.Serialization;

namespace jp.or.telredor.ebidfw.relay.command.model {
	[DataContract]
	public class StringValue : WebSocketMessageBase {

		[DataMember]
		private string ret;

		[DataMember]
		private string callback;

		[DataMember]
		private string[] args;

		/// <summary>
		/// Returns the stored ret string as is, not a boolean.
		/// </summary>
		public string IsRet() {
			return this.ret;
		}

		public void SetRet(string ret) {
			this.ret = ret;
		}

		public string GetCallback() {
			return this.callback;
		}

		public void SetCallback(string callback) {
			this.callback = callback;
		}

		public string[] GetArgs() {
			return this.args;
		}

		public void SetArgs(string[] args) {
			this.args = args;
		}
	}
}
