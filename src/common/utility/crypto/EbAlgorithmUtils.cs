/*
 * Checks signature algorithms and key lengths against a date-based policy read from the algorithm
 * resource bundle. Each public instance method first calls Load, which rebuilds algorithmRules and
 * keyLengthRules from scratch, so no policy carries over between calls. ValidateSign and
 * ValidateVerify both use ValidateAlgorithm: it checks the algorithm's period, then the key length
 * for the key type named after "with". ValidatePublicDecrypt checks only the key length.
 * GetKeyLength is static and needs no policy.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Resources;
using System.Security.Cryptography;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.X509;
using jp.or.telredor.ebidfw.common.utility.environment;

namespace jp.or.telredor.ebidfw.common.utility.crypto
{
    /// <summary>
    /// アルゴリズムケーパビリティ情報<br/>
    /// </summary>
    /// <remarks>
    /// 署名アルゴリズムと鍵長の使用可能期間の方針を algorithm.properties から読み、<br/>
    /// 署名・検証に使うアルゴリズムと鍵長がその方針に合うかを調べる。<br/>
    /// algorithm.properties は EbInitializeCommand.CreateProperties がコードベースのキャッシュフォルダに<br/>
    /// 保存したものを、無ければプロパティ配置フォルダのものを読む（ResourceBundle("algorithm")）。<br/>
    /// 方針は呼ばれるたびに読み直すので、あとから保存されたファイルもすぐに効く。<br/>
    /// <br/>
    /// algorithm.properties の形式（キー=値、1行1項目、# で始まる行は注釈、日付は yyyy-MM-dd または yyyy/MM/dd）<br/>
    /// <code>
    /// # 署名アルゴリズム: algorithm.名前=XML署名の SignatureMethod の Algorithm URI,使用開始日,使用終了日
    /// algorithm.SHA256withRSA=http://www.w3.org/2001/04/xmldsig-more#rsa-sha256,,
    /// algorithm.SHA1withRSA=http://www.w3.org/2000/09/xmldsig#rsa-sha1,,2030-12-31
    /// # 鍵長: keyLength.鍵の種類.最小鍵長=使用開始日,使用終了日
    /// keyLength.RSA.1024=,2030-12-31
    /// keyLength.RSA.2048=,
    /// </code>
    /// 開始日・終了日は省略（空）なら制限なし。終了日はその日の終わりまで使用可能。<br/>
    /// 鍵の種類は署名アルゴリズム名の "with" の後（SHA256withRSA なら RSA）。<br/>
    /// 鍵長 L は、最小鍵長が L 以下の行のどれかの期間内なら使用可能。該当する行が無い（L が短すぎる）か、<br/>
    /// 該当する行の期間がすべて過ぎていれば EbKeyLengthExpiredException、まだ始まっていない行があれば<br/>
    /// EbKeyLengthNotYetValidException。アルゴリズムの期間外は EbAlgorithmExpiredException /<br/>
    /// EbAlgorithmNotYetValidException。方針に無いアルゴリズム・鍵の種類は CryptographicException。<br/>
    /// ファイルが無い、または algorithm.* の行が無ければ、アルゴリズムは既定値（SHA256withRSA, SHA1withRSA、<br/>
    /// 期間の制限なし）。keyLength.* の行が無ければ、鍵長は既定値（RSA 1024 ビット以上、期間の制限なし）。<br/>
    /// </remarks>
    public class EbAlgorithmUtils
    {
        /// <summary>プロパティファイルの名前</summary>
        private static readonly string BundleName = "algorithm";

        /// <summary>
        /// Keys with this prefix define a signature algorithm, and the rest of the key is its name,
        /// so algorithm.SHA1withRSA gives SHA1withRSA.
        /// </summary>
        private static readonly string AlgorithmPrefix = "algorithm.";

        /// <summary>
        /// Keys with this prefix have the form keyLength.&lt;key type&gt;.&lt;minimum bits&gt;.
        /// </summary>
        private static readonly string KeyLengthPrefix = "keyLength.";

        /// <summary>署名アルゴリズムが指定されていない場合のアルゴリズム名</summary>
        private static readonly string DefaultAlgorithm = "SHA256withRSA";

        /// <summary>
        /// MM and dd require two digits when parsed exactly, so months or days without a leading
        /// zero are rejected.
        /// </summary>
        private static readonly string[] DateFormats = { "yyyy-MM-dd", "yyyy/MM/dd" };

        /// <summary>
        /// 署名アルゴリズムの方針 1 行
        /// </summary>
        private class AlgorithmRule
        {
            public EbAlgorithmDefine Define;
            public DateTime? NotBefore;
            public DateTime? NotAfter;
        }

        /// <summary>
        /// 鍵長の方針 1 行
        /// </summary>
        private class KeyLengthRule
        {
            public string KeyType;
            /// <summary>
            /// The rule covers keys of at least this many bits.
            /// </summary>
            public int MinLength;
            public DateTime? NotBefore;
            public DateTime? NotAfter;
        }

        /// <summary>
        /// Valid only after Load within the same call, because every Load replaces it.
        /// </summary>
        private List<AlgorithmRule> algorithmRules;

        private List<KeyLengthRule> keyLengthRules;

        /// <summary>
        /// 証明書の公開鍵の鍵長（ビット）を取得する。RSA 以外の鍵は 0
        /// </summary>
        public static int GetKeyLength(System.Security.Cryptography.X509Certificates.X509Certificate argCertificate)
        {
            // Re-parses the .NET certificate's DER bytes with Bouncy Castle to reach the public
            // key parameters.
            X509Certificate cert = new X509CertificateParser().ReadCertificate(argCertificate.GetRawCertData());
            RsaKeyParameters rsaKey = cert.GetPublicKey() as RsaKeyParameters;
            // The key length is the bit length of the RSA modulus, so a 2048-bit key gives 2048.
            // Any other key type fails the cast and gives 0.
            return rsaKey == null ? 0 : rsaKey.Modulus.BitLength;
        }

        /// <summary>
        /// XML署名の SignatureMethod の Algorithm URI から署名アルゴリズムを決める。
        /// URI が空ならば既定（SHA256withRSA）、方針に無い URI ならば URI そのものを名前とする
        /// </summary>
        public EbAlgorithm GetAlgorithmByXmlString(string argXmlString, int argKeyLength)
        {
            Load();
            // A null or empty URI selects the SHA256withRSA rule. If the policy has no such rule,
            // a definition with that name and an empty URI is made instead.
            if (string.IsNullOrEmpty(argXmlString))
            {
                AlgorithmRule rule = FindAlgorithm(DefaultAlgorithm);
                return new EbAlgorithm(rule != null ? rule.Define : new EbAlgorithmDefine(DefaultAlgorithm, ""), argKeyLength);
            }
            // The first rule whose URI matches exactly, case-sensitively, wins.
            foreach (AlgorithmRule rule in algorithmRules)
            {
                if (rule.Define.GetXmlString() == argXmlString)
                {
                    return new EbAlgorithm(rule.Define, argKeyLength);
                }
            }
            // An unknown URI is not rejected here. It becomes the name, so a later validation by
            // that name finds no rule unless a rule happens to carry exactly that name.
            return new EbAlgorithm(new EbAlgorithmDefine(argXmlString, argXmlString), argKeyLength);
        }

        /// <summary>
        /// 署名の検証に、このアルゴリズムとこの鍵長が使えるか調べる
        /// </summary>
        public void ValidateVerify(string argAlgorithm, int argKeyLength)
        {
            ValidateAlgorithm(argAlgorithm, argKeyLength);
        }

        /// <summary>
        /// 署名に、このアルゴリズムとこの鍵長が使えるか調べる
        /// </summary>
        public void ValidateSign(string argAlgorithm, int argKeyLength)
        {
            // Identical to ValidateVerify: both run the algorithm-period and key-length checks
            // against today's date.
            ValidateAlgorithm(argAlgorithm, argKeyLength);
        }

        /// <summary>
        /// 公開鍵での復号（署名値の検証）に、この種類（例 RSA）の鍵のこの鍵長が使えるか調べる
        /// </summary>
        public void ValidatePublicDecrypt(string argKeyType, int argKeyLength)
        {
            // Load is required here because ValidateKeyLength reads keyLengthRules directly and
            // never loads them itself.
            Load();
            ValidateKeyLength(argKeyType, argKeyLength);
        }

        /// <summary>
        /// アルゴリズムの期間と、その鍵の種類の鍵長を調べる
        /// </summary>
        private void ValidateAlgorithm(string argAlgorithm, int argKeyLength)
        {
            Load();
            // The name is matched ignoring case, so sha256withrsa finds the SHA256withRSA rule.
            AlgorithmRule rule = FindAlgorithm(argAlgorithm);
            if (rule == null)
            {
                throw new CryptographicException("署名アルゴリズム " + argAlgorithm + " は使用できません。");
            }
            // DateTime.Today has a midnight time, as do dates parsed from the file. Both bounds
            // are therefore inclusive by whole days, and the end day can be used until it is over.
            DateTime today = DateTime.Today;
            if (rule.NotBefore.HasValue && today < rule.NotBefore.Value)
            {
                throw new EbAlgorithmNotYetValidException("署名アルゴリズム " + argAlgorithm + " はまだ使用可能ではありません。");
            }
            if (rule.NotAfter.HasValue && today > rule.NotAfter.Value)
            {
                throw new EbAlgorithmExpiredException("署名アルゴリズム " + argAlgorithm + " の使用可能期間が過ぎています。");
            }
            // The key type is the text after the first "with", matched ignoring case, so
            // SHA256withRSA gives RSA. A name without "with" is used whole as the key type.
            int index = argAlgorithm.IndexOf("with", StringComparison.OrdinalIgnoreCase);
            ValidateKeyLength(index < 0 ? argAlgorithm : argAlgorithm.Substring(index + 4), argKeyLength);
        }

        /// <summary>
        /// 鍵の種類と鍵長を調べる
        /// </summary>
        private void ValidateKeyLength(string argKeyType, int argKeyLength)
        {
            DateTime today = DateTime.Today;
            bool known = false;
            // known means some rule exists for this key type. applicable means one of those rules
            // has a minimum at or below the key length. notYetValid means an applicable rule
            // starts after today.
            bool applicable = false;
            bool notYetValid = false;
            foreach (KeyLengthRule rule in keyLengthRules)
            {
                if (!string.Equals(rule.KeyType, argKeyType, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                known = true;
                if (argKeyLength < rule.MinLength)
                {
                    continue;
                }
                applicable = true;
                // One applicable rule whose period covers today is enough, whatever the rule
                // order. For example, with the rules RSA.1024 expired and RSA.2048 unlimited, a
                // 2048-bit key passes through the 2048 rule, while a 1536-bit key meets only the
                // expired 1024 rule.
                if (rule.NotBefore.HasValue && today < rule.NotBefore.Value)
                {
                    notYetValid = true;
                }
                else if (!rule.NotAfter.HasValue || today <= rule.NotAfter.Value)
                {
                    return;
                }
            }
            // Failures are reported in a fixed order: unknown key type, then too short, then a
            // rule not yet started, and only then expired. A key with one expired and one future
            // rule therefore gets NotYetValid.
            if (!known)
            {
                throw new CryptographicException("鍵の種類 " + argKeyType + " は使用できません。");
            }
            if (!applicable)
            {
                throw new EbKeyLengthExpiredException("鍵長 " + argKeyLength + " ビットは短すぎます。");
            }
            if (notYetValid)
            {
                throw new EbKeyLengthNotYetValidException("鍵長 " + argKeyLength + " ビットはまだ使用可能ではありません。");
            }
            // Reached only when every applicable rule has ended.
            throw new EbKeyLengthExpiredException("鍵長 " + argKeyLength + " ビットの使用可能期間が過ぎています。");
        }

        private AlgorithmRule FindAlgorithm(string argAlgorithm)
        {
            foreach (AlgorithmRule rule in algorithmRules)
            {
                if (string.Equals(rule.Define.GetName(), argAlgorithm, StringComparison.OrdinalIgnoreCase))
                {
                    return rule;
                }
            }
            return null;
        }

        /// <summary>
        /// algorithm.properties を読む。無い場合や該当する行が無い場合は既定値
        /// </summary>
        private void Load()
        {
            // Both lists are replaced rather than cleared, so rules never pile up across calls.
            algorithmRules = new List<AlgorithmRule>();
            keyLengthRules = new List<KeyLengthRule>();
            List<KeyValuePair<string, string>> entries;
            try
            {
                entries = new ResourceBundle(BundleName).GetKeys();
            }
            catch (MissingManifestResourceException)
            {
                // A missing bundle counts as an empty file, which leads to the defaults below. Any
                // other error from reading it propagates.
                entries = new List<KeyValuePair<string, string>>();
            }
            foreach (KeyValuePair<string, string> entry in entries)
            {
                // Values are comma-separated. Trailing fields may be left out, and ParseDate reads
                // them as no limit.
                string[] values = entry.Value.Split(',');
                // The prefix test is case-sensitive, and keys matching neither prefix are ignored.
                if (entry.Key.StartsWith(AlgorithmPrefix))
                {
                    AlgorithmRule rule = new AlgorithmRule();
                    // The URI is the first value. An empty URI is never matched by
                    // GetAlgorithmByXmlString, because empty input returns before that loop.
                    rule.Define = new EbAlgorithmDefine(entry.Key.Substring(AlgorithmPrefix.Length), values[0].Trim());
                    rule.NotBefore = ParseDate(values, 1, entry.Key);
                    rule.NotAfter = ParseDate(values, 2, entry.Key);
                    algorithmRules.Add(rule);
                }
                else if (entry.Key.StartsWith(KeyLengthPrefix))
                {
                    // keyLength.RSA.2048 splits into RSA and 2048. Any other number of
                    // dot-separated parts, or a non-numeric length, makes the whole Load fail.
                    string[] names = entry.Key.Substring(KeyLengthPrefix.Length).Split('.');
                    int minLength;
                    if (names.Length != 2 || !int.TryParse(names[1], out minLength))
                    {
                        throw new FormatException("algorithm.properties の " + entry.Key + " の形式が正しくありません。");
                    }
                    KeyLengthRule rule = new KeyLengthRule();
                    rule.KeyType = names[0];
                    rule.MinLength = minLength;
                    // Key-length values carry no URI, so their dates sit at positions 0 and 1, one
                    // earlier than in algorithm lines.
                    rule.NotBefore = ParseDate(values, 0, entry.Key);
                    rule.NotAfter = ParseDate(values, 1, entry.Key);
                    keyLengthRules.Add(rule);
                }
            }
            // Defaults apply to each list separately. A file with only keyLength lines still gets
            // the two default algorithms, with no date limits.
            if (algorithmRules.Count == 0)
            {
                algorithmRules.Add(new AlgorithmRule { Define = EbAlgorithmDefine.Sha256WithRsa });
                algorithmRules.Add(new AlgorithmRule { Define = EbAlgorithmDefine.Sha1WithRsa });
            }
            if (keyLengthRules.Count == 0)
            {
                // The default accepts RSA keys of 1024 bits or more at any date. Any other key
                // type is then unknown and raises CryptographicException.
                keyLengthRules.Add(new KeyLengthRule { KeyType = "RSA", MinLength = 1024 });
            }
        }

        /// <summary>
        /// 日付を読む。省略・空は null（制限なし）
        /// </summary>
        private static DateTime? ParseDate(string[] argValues, int argIndex, string argKey)
        {
            // A missing field or blank text means no limit on that side.
            if (argIndex >= argValues.Length || argValues[argIndex].Trim().Length == 0)
            {
                return null;
            }
            DateTime date;
            // Any text that is not an exact date in one of DateFormats aborts Load with a
            // FormatException naming the key.
            if (!DateTime.TryParseExact(argValues[argIndex].Trim(), DateFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
            {
                throw new FormatException("algorithm.properties の " + argKey + " の日付が正しくありません。");
            }
            return date;
        }
    }
}
