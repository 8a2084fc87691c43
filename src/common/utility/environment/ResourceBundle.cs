/*
 * Reads a key=value properties file named after a base name. It uses the copy in the current
 * thread's code-base cache folder when that file exists, and otherwise the copy in the
 * configuration folder. Entries are kept in file order, and GetString finds a key by scanning
 * them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Resources;
using System.Text;

namespace jp.or.telredor.ebidfw.common.utility.environment
{
    /// <summary>
    /// プロパティファイル（&lt;名前&gt;.properties）を読み込むクラス<br/>
    /// </summary>
    /// <remarks>
    /// 実行中のコードベースのキャッシュフォルダにあるファイルを優先し、<br/>
    /// 無い場合はプロパティ配置フォルダのファイルを読み込む。<br/>
    /// </remarks>
    public class ResourceBundle
    {
        /// <summary>キーと値（記述順）</summary>
        private readonly List<KeyValuePair<string, string>> entries = new List<KeyValuePair<string, string>>();

        public ResourceBundle(string argBaseName)
        {
            string fileName = argBaseName + ".properties";
            string path = Path.Combine(Environment.ExpandEnvironmentVariables(global::CoreRelay.Properties.Resources.ConfigDir), fileName);
            // CacheCodeBase is thread-static, so the file chosen depends on the thread that
            // constructs the bundle. Null or empty skips the cache lookup.
            string codeBase = ThreadStaticDataAccess.CacheCodeBase;
            if (!string.IsNullOrEmpty(codeBase))
            {
                string cachePath = Environment.ExpandEnvironmentVariables(global::CoreRelay.Properties.Resources.CacheDir) + "\\" + codeBase + "\\" + fileName;
                if (File.Exists(cachePath))
                {
                    path = cachePath;
                }
            }
            if (!File.Exists(path))
            {
                throw new MissingManifestResourceException(fileName + " が見つかりません。");
            }
            foreach (string line in File.ReadAllLines(path, Encoding.UTF8))
            {
                string data = line.Trim();
                int index = data.IndexOf('=');
                // Blank lines, lines starting with # or !, and lines without = are skipped.
                // Example: "  a.b = x=y " splits at the first = into key "a.b" and value "x=y".
                if (data.Length == 0 || data.StartsWith("#") || data.StartsWith("!") || index < 0)
                {
                    continue;
                }
                entries.Add(new KeyValuePair<string, string>(data.Substring(0, index).Trim(), data.Substring(index + 1).Trim()));
            }
        }

        /// <summary>
        /// 値を取得する。キーが無い場合は MissingManifestResourceException
        /// </summary>
        public string GetString(string argKey)
        {
            string value = null;
            foreach (var kv in entries)
            {
                // The loop does not stop at the first match, so when a key is duplicated the last
                // one in the file wins.
                if (kv.Key == argKey)
                {
                    value = kv.Value;
                }
            }
            if (value == null)
            {
                throw new MissingManifestResourceException(argKey + " が定義されていません。");
            }
            return value;
        }

        /// <summary>
        /// すべてのキーと値を取得する
        /// </summary>
        public List<KeyValuePair<string, string>> GetKeys()
        {
            // This returns the internal list itself, so changes made by callers affect later
            // GetString results.
            return entries;
        }
    }
}
