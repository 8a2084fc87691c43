namespace jp.or.telredor.ebidfw.common.utility.environment
{
    /// <summary>
    /// 環境情報データアクセスインタフェース<br/>
    /// </summary>
    public interface EnvironmentDataAccess
    {
        /// <summary>
        /// 環境情報を取得する。無い場合はnull
        /// </summary>
        string GetEnvironment(string argKey);

        /// <summary>
        /// 環境情報を取得する。無い場合はargDefaultValue
        /// </summary>
        string GetEnvironment(string argKey, string argDefaultValue);
    }
}
