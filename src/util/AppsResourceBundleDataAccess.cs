/*
 * Loads key/value settings at construction from an embedded "apps" text resource and a "myApps"
 * resource bundle into one dictionary, and answers lookups from that dictionary. Values from
 * myApps win, and apps entries fill in only the keys myApps lacks. If reading myApps throws, the
 * apps entries are used alone.
 */
using jp.or.telredor.ebidfw.common.utility.environment;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace jp.or.telredor.ebidfw.relay.util
{
    public class AppsResourceBundleDataAccess : EnvironmentDataAccess
    {
        private Dictionary<String, String> MyAppsDic;

        /// <summary>
        /// The embedded text is decoded as UTF-8 and split on CRLF, dropping empty lines, before
        /// AppsMake parses it.
        /// </summary>
        public AppsResourceBundleDataAccess()
        {
            // appsデフォルトプロパティを取得
            String[] lines = Encoding.UTF8.GetString(global::CoreRelay.Properties.Resources.apps).Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
            Dictionary<string, string> dicApps = AppsMake(lines);

            try
            {
                //myAppsプロパティを取得
                var resource = new ResourceBundle(MyAppsBaseName);
                var dicAll = new Dictionary<string, string>();
                foreach (var kv in resource.GetKeys())
                {
                    dicAll[kv.Key] = resource.GetString(kv.Key);
                }

                //dicAppsを上書き
                foreach (var kv in dicApps)
                {
                    // Apps entries are added only for keys myApps does not define, so myApps
                    // overrides them.
                    if (!dicAll.ContainsKey(kv.Key))
                    {
                        dicAll[kv.Key] = kv.Value;
                    }
                }
                MyAppsDic = dicAll;
            }
            catch (Exception)
            {
                // Any exception while reading myApps leaves only the apps defaults.
                MyAppsDic = dicApps;
            }
        }
        protected static readonly String AppsBaseName = "apps";

        protected static readonly String MyAppsBaseName = "myApps";

        public string GetEnvironment(string argKey)
        {
            return GetEnvironment(argKey, null);
        }

        /// <summary>
        /// A missing key returns argDefaultValue; the one-argument overload passes null.
        /// </summary>
        public string GetEnvironment(string argKey, string argDefaultValue)
        {
            if (MyAppsDic.ContainsKey(argKey))
            {
                return MyAppsDic[argKey];
            }
            else
            {
                return argDefaultValue;
            }
        }

        // apps作成ルール
        // テキストのすべてを、改行記号で分割して先頭から1行ごと（改行文字を含まない）つぎのルールで処理する。
        // ルール：
        //      環境情報のフォーマットを満たさない場合は無視する
        //      コメント行の場合は無視する
        //      最初の「=」で、Trimしたキー名と文字列に分割する
        //      文字列をTrimする
        //      前後が"または'のときは前後を削除する

        // 文字列をセットし、Keyをチェックし、Dictionaryに格納するメソッド
        // 引数　　　　alltext
        // 戻り値　　　Dictionary<String, String>
        private Dictionary<String, String> AppsMake(String[] alltext)
        {
            // A later line with the same key overwrites an earlier one.
            Dictionary<String, String> dic = new Dictionary<string, string>();

            foreach (var data in alltext)
            {
                // フォーマットに合わなければ無視するで〜
                if (!CheckFormat(data)) continue;

                // 入れ物作っとこ
                String key;
                String value;
                int index;

                // 格納してくで
                index = data.IndexOf('=');
                // Splits at the first '=' only, so "a = b=c" gives key "a" and value "b=c".
                key = data.Substring(0, index).Trim();
                value = data.Substring(index + 1).Trim();

                // 引用符を外すで
                if ((value.StartsWith("\"") && value.EndsWith("\"")) || (value.StartsWith("'") && value.EndsWith("'")))
                {
                    // Removes one matching pair of surrounding quotes, so 'x' becomes x;
                    // mismatched quotes are kept.
                    value = value.Substring(1, value.Length - 2);
                }

                dic[key] = value;
            }
            return dic;
        }

        // 引数は１レコード　戻り値はBOOL
        // 環境情報のフォーマットを満たさないもの
        // コメント行の場合は無視するフォーマット
        // Dictionaryに保存しなければいけないものの判定
        private bool CheckFormat(String data)
        {
            // !!コメント行を無視し、「＝」が含まれているものを
            if (String.IsNullOrEmpty(data) == false
                && data.StartsWith("!") != true
                && data.StartsWith("#") != true
                && data.Contains('='))
            {
                // A line starting with '!' or '#' is a comment, but the check applies only at the
                // very first character, so a leading space turns such a line into data.
                return true;
            }
            return false;
        }
    }
}
