using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace jp.or.telredor.ebidfw.relay
{
    ///-------------------------------------------------
    /// WebSocketを登録しているList(SynchronizedCollection)の
    /// 取得、削除、瀬の他の操作を行うクラス
    ///-------------------------------------------------

    public class WebSocketStoreTask
    {
        private ShareData shareData;
        /// <summary>
        /// Shared across threads; SynchronizedCollection locks each single call, so a count read
        /// followed by an add is not one atomic step.
        /// </summary>
        private SynchronizedCollection<global::CoreRelay.jp.or.telredor.ebidfw.relay.WebSocketStore> webSocketList = new SynchronizedCollection<global::CoreRelay.jp.or.telredor.ebidfw.relay.WebSocketStore>();

        public WebSocketStoreTask(ShareData shareData)
        {
            this.shareData = shareData;
        }

        public void SetWebSocketList(WebSocketSecureServer wss, int port)
        {
            try
            {
                // The add runs on a pool thread and is waited for, so the count read after this
                // method returns includes it and a failure reaches the catch below.
                Task.Run(() =>
                {
                    webSocketList.Add(new global::CoreRelay.jp.or.telredor.ebidfw.relay.WebSocketStore()
                    {
                        Wss = wss,
                        Port = port
                    });
                    CoreRelay.logger.Debug("WebSocketリストを追加しました port = " + port);
                    CoreRelay.logger.Debug("WebSocketリストの件数：" + webSocketList.Count);
                }).Wait();
            }
            catch (Exception e)
            {
                CoreRelay.logger.Error("WebSocketリストの追加でエラー：\n" + e.StackTrace);
            }
        }

        public void RemoveWebSocketList(WebSocketSecureServer wss, int port)
        {
            try
            {
                // Removal also runs on a pool thread and is waited for; IndexOf finds the entry
                // through the equality that WebSocketStore defines for Wss and Port, and an entry
                // that is not in the list (-1) is left alone.
                Task.Run(() =>
                {
                    //RemoveAtを使うためにIndexを先に取得
                    int index = webSocketList.IndexOf(new global::CoreRelay.jp.or.telredor.ebidfw.relay.WebSocketStore()
                    {
                        Wss = wss,
                        Port = port
                    });
                    if (index >= 0)
                    {
                        webSocketList.RemoveAt(index);
                    }
                    CoreRelay.logger.Debug("WebSocketリストから削除しました。 削除後の件数：" + webSocketList.Count);
                }).Wait();
            }
            catch (Exception e)
            {
                CoreRelay.logger.Error("WebSocketリストの削除でエラー：\n" + e.StackTrace);
            }
        }

        /// <summary>
        /// Reports full once the count reaches the limit, e.g. limit 3 with 3 stored gives true, so
        /// a limit of 0 always reports full.
        /// </summary>
        public bool isWebSocketLimit()
        {
            //WebSocketの上限値と各利用者が設定した制限値を照合する
            return (webSocketList.Count >= (shareData.WebSocketLimit));
        }

        public int getWebSocketCount()
        {
            return webSocketList.Count;
        }

        public void Clear()
        {
            webSocketList.Clear();
        }
    }
}
