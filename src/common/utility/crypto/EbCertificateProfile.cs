/*
 * Reads the issuer and subject distinguished names of an X.509 certificate by re-parsing its DER
 * bytes with Bouncy Castle. It exposes single attribute values or lists of them. IsMojCertificate
 * inspects the issuer's O, OU and CN values to decide whether the certificate comes from the
 * Ministry of Justice commercial registration authority. Every lookup goes through GetValues, and
 * GetFirst takes the first element of that list.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.X509;

namespace jp.or.telredor.ebidfw.common.utility.crypto
{
    /// <summary>
    /// 証明書の発行者と所有者の名前<br/>
    /// </summary>
    /// <remarks>
    /// 発行者は C（国）、O（認証局会社名）、OU（認証局情報）、所有者は C、O（組織名）、OU、CN（職名 or 個人名）。<br/>
    /// 同じ属性が複数ある場合、単数を返すメソッドは最初の値を、一覧を返すメソッドは証明書の並び順に返す。<br/>
    /// </remarks>
    public class EbCertificateProfile
    {
        /// <summary>
        /// 法務省（商業登記認証局）の証明書とみなす発行者名の語（発行者の O, OU, CN のいずれかに含まれる）
        /// </summary>
        private static readonly string[] MojIssuerWords = { "法務省", "Ministry of Justice", "商業登記" };

        /// <summary>
        /// 法務省の証明書とみなす発行者の O, OU, CN の値（大文字小文字を区別しない完全一致）
        /// </summary>
        private static readonly string MojIssuerName = "MOJ";

        private readonly X509Name issuer;

        private readonly X509Name subject;

        private EbCertificateProfile(System.Security.Cryptography.X509Certificates.X509Certificate argCertificate)
        {
            // Only the two names are kept, and the parsed certificate itself is not retained.
            X509Certificate cert = new X509CertificateParser().ReadCertificate(argCertificate.GetRawCertData());
            issuer = cert.IssuerDN;
            subject = cert.SubjectDN;
        }

        /// <summary>
        /// 証明書の名前を読む
        /// </summary>
        public static EbCertificateProfile GetInstance(System.Security.Cryptography.X509Certificates.X509Certificate argCertificate)
        {
            return new EbCertificateProfile(argCertificate);
        }

        /// <summary>
        /// 法務省の商業登記認証局が発行した証明書か。
        /// 発行者の O, OU, CN のいずれかが「法務省」「Ministry of Justice」「商業登記」を含むか、"MOJ" である場合に true
        /// </summary>
        public static bool IsMojCertificate(System.Security.Cryptography.X509Certificates.X509Certificate argCertificate)
        {
            // Builds a fresh profile on each call rather than taking an existing instance.
            EbCertificateProfile profile = GetInstance(argCertificate);
            List<string> names = new List<string>();
            // Values are collected O, then OU, then CN. The order does not affect the result,
            // because any single match returns true.
            names.AddRange(GetValues(profile.issuer, X509Name.O));
            names.AddRange(GetValues(profile.issuer, X509Name.OU));
            names.AddRange(GetValues(profile.issuer, X509Name.CN));
            foreach (string name in names)
            {
                // Whole-value test after trimming, ignoring case. "moj" and " MOJ " match, but a
                // value that merely contains MOJ does not.
                if (string.Equals(name.Trim(), MojIssuerName, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
                foreach (string word in MojIssuerWords)
                {
                    // Substring test ignoring case, so a value that has any of the words plus
                    // other text still matches.
                    if (name.IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        return true;
                    }
                }
            }
            // No O, OU or CN value matched, which includes an issuer that has none of these
            // attributes.
            return false;
        }

        /// <summary>発行者の国（C）。無ければ null</summary>
        public string GetCountryName()
        {
            return GetFirst(issuer, X509Name.C);
        }

        /// <summary>発行者の組織名（O）。無ければ null</summary>
        public string GetOrganizationName()
        {
            return GetFirst(issuer, X509Name.O);
        }

        /// <summary>発行者の部門名（OU）の一覧</summary>
        public List<string> GetOrganizationalUnitNameList()
        {
            return GetValues(issuer, X509Name.OU);
        }

        /// <summary>所有者の国（C）。無ければ null</summary>
        public string GetSubjectCountryName()
        {
            return GetFirst(subject, X509Name.C);
        }

        /// <summary>所有者の組織名（O）。無ければ null</summary>
        public string GetSubjectCorporateName()
        {
            return GetFirst(subject, X509Name.O);
        }

        /// <summary>所有者の部門名（OU）の一覧</summary>
        public List<string> GetSubjectCorporateUnitNameList()
        {
            return GetValues(subject, X509Name.OU);
        }

        /// <summary>所有者の名前（CN）。無ければ null</summary>
        public string GetSubjectCommonName()
        {
            return GetFirst(subject, X509Name.CN);
        }

        private static string GetFirst(X509Name argName, DerObjectIdentifier argOid)
        {
            List<string> values = GetValues(argName, argOid);
            // Returns null rather than an empty string when the attribute is absent. With several
            // values, the first in certificate order is returned.
            return values.Count == 0 ? null : values[0];
        }

        private static List<string> GetValues(X509Name argName, DerObjectIdentifier argOid)
        {
            List<string> result = new List<string>();
            // Collects every value of the given attribute identifier from the name, in the name's
            // own order.
            foreach (object value in argName.GetValueList(argOid))
            {
                // Each value is converted to its string form. The list is new on every call, so
                // callers may modify it without affecting the profile.
                result.Add(value.ToString());
            }
            return result;
        }
    }
}
