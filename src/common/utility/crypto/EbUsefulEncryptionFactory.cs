/*
 * Loads the wrapper assembly from a path held in the resources, expanding environment variables in
 * it. It then creates the type named by ShareData.UsefulEncryptionName as an EbUsefulEncryption.
 */
using System;
using System.Reflection;
using jp.or.telredor.ebidfw.relay;

namespace jp.or.telredor.ebidfw.common.utility.crypto
{
    /// <summary>
    /// 公開鍵基盤機能パッケージのインスタンスを生成するクラス<br/>
    /// </summary>
    public class EbUsefulEncryptionFactory
    {
        /// <summary>
        /// 認証局ラッパのDLLを読み込み、ShareData.UsefulEncryptionName のクラスを生成する
        /// </summary>
        /// <exception cref="EbEncryptionDeviceException">ラッパが読み込めない場合</exception>
        public static EbUsefulEncryption GetInstance()
        {
            try
            {
                Assembly assembly = Assembly.LoadFrom(Environment.ExpandEnvironmentVariables(global::CoreRelay.Properties.Resources.WrapperLib));
                EbUsefulEncryption encryption = assembly.CreateInstance(ShareData.UsefulEncryptionName, false) as EbUsefulEncryption;
                // A type that is missing, or that is not an EbUsefulEncryption, gives null and
                // falls through to the same exception as a load failure.
                if (encryption != null)
                {
                    return encryption;
                }
            }
            catch (Exception e)
            {
                // The cause is only logged; the exception thrown below carries no inner exception.
                jp.or.telredor.ebidfw.relay.CoreRelay.logger.Error("認証局ラッパの読み込みに失敗しました。", e);
            }
            throw new EbEncryptionDeviceException("認証局ラッパの読み込みに失敗しました。");
        }
    }
}
