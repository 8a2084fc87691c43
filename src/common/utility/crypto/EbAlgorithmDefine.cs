/*
 * Describes an algorithm by a short name and the URI that identifies it in XML signature and
 * encryption Algorithm attributes. The static instances cover the built-in digest and signature
 * algorithms. EbAlgorithmUtils also builds instances from algorithm.properties lines, and for an
 * unrecognised URI it uses the URI as both name and identifier.
 */
namespace jp.or.telredor.ebidfw.common.utility.crypto
{
    /// <summary>
    /// アルゴリズムの定義（名前と XML 署名・暗号での識別 URI）<br/>
    /// </summary>
    public class EbAlgorithmDefine
    {
        /// <summary>ダイジェスト SHA-256</summary>
        public static readonly EbAlgorithmDefine Sha256 = new EbAlgorithmDefine("SHA-256", "http://www.w3.org/2001/04/xmlenc#sha256");

        /// <summary>署名 SHA256withRSA</summary>
        public static readonly EbAlgorithmDefine Sha256WithRsa = new EbAlgorithmDefine("SHA256withRSA", "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256");

        /// <summary>署名 SHA1withRSA</summary>
        public static readonly EbAlgorithmDefine Sha1WithRsa = new EbAlgorithmDefine("SHA1withRSA", "http://www.w3.org/2000/09/xmldsig#rsa-sha1");

        private readonly string name;

        private readonly string xmlString;

        /// <summary>
        /// Public so definitions can be built at run time. EbAlgorithmUtils compares names ignoring
        /// case but matches URIs exactly.
        /// </summary>
        public EbAlgorithmDefine(string argName, string argXmlString)
        {
            name = argName;
            xmlString = argXmlString;
        }

        /// <summary>
        /// アルゴリズム名（例 SHA-256, SHA256withRSA）を取得する
        /// </summary>
        public string GetName()
        {
            return name;
        }

        /// <summary>
        /// XML での識別 URI（Algorithm 属性の値）を取得する
        /// </summary>
        public string GetXmlString()
        {
            return xmlString;
        }
    }
}
