using System.Net;

namespace jp.or.telredor.ebidfw.relay.util {
	/// <summary>
	/// HttpWebRequest生成インターフェース
	/// </summary>
	public interface IHttpWebRequestFactory {

		/// <summary>
		/// HttpWebRequestを生成します。
		/// </summary>
		/// <returns>引数uriの情報を有するHttpWebRequestインスタンス</returns>
		HttpWebRequest Create(System.Uri uri);
	}
}
