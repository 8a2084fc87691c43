/*
 * Pairs a WebSocket server with its port and bases equality and hashing on the port alone. Two
 * stores with the same Port are equal whatever their Wss holds.
 */
using System;

using jp.or.telredor.ebidfw.relay;

namespace CoreRelay.jp.@or.telredor.ebidfw.relay
{
	public class WebSocketStore: IEquatable<WebSocketStore>
	{
		public WebSocketSecureServer Wss
		{
			get;
			set;
		}
		public int Port
		{
			get;
			set;
		}
		public WebSocketStore()
		{

		}
		public override string ToString()
		{
			return Port.ToString();
		}
		/// <summary>
		/// 基底クラスのメソッドをオーバーライドする
		/// </summary>
		public override bool Equals(object obj)
		{
			// A null argument or one of another type becomes null through as, and PortEquals then
			// returns false.
			var other = obj as WebSocketStore;

			return PortEquals(other);
		}
		/// <summary>
		/// オブジェクトのハッシュコードを返す
		/// </summary>
		public override int GetHashCode()
		{
			return Port;
		}
		public bool PortEquals(WebSocketStore other)
		{
			if (other == null)
			{
				return false;
			}

			return this.Port.Equals(other.Port);
		}

		#region IEquatable<WebSocketStore> メンバ
		public bool Equals(WebSocketStore other)
		{
			return this.PortEquals(other);
		}
		#endregion
	}
}
