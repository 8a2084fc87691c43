using System;

namespace jp.or.telredor.ebidfw.common.utility.environment
{
    /// <summary>
    /// スレッドごとに保持するデータ<br/>
    /// </summary>
    public static class ThreadStaticDataAccess
    {
        /// <summary>
        /// 実行中のセッションのコードベース（キャッシュフォルダ名）
        /// </summary>
        [ThreadStatic]
        public static string CacheCodeBase;
    }
}
