using System;
using System.Text;

namespace jp.or.telredor.ebidfw.common.utility
{
    /// <summary>
    /// Base64 と16進数の符号化・復号を行うクラス<br/>
    /// </summary>
    public class Encoder
    {
        /// <summary>
        /// Base64 で符号化し、ASCII のバイト配列で返す
        /// </summary>
        /// <param name="argData">元のデータ</param>
        /// <returns>Base64 文字列の ASCII バイト配列（改行なし）</returns>
        /// <exception cref="EncoderException">データが null の場合</exception>
        public static byte[] Base64Encode(byte[] argData)
        {
            return Encoding.ASCII.GetBytes(Base64EncodeAsString(argData));
        }

        /// <summary>
        /// Base64 で符号化し、文字列で返す
        /// </summary>
        /// <param name="argData">元のデータ</param>
        /// <returns>Base64 文字列（改行なし）</returns>
        /// <exception cref="EncoderException">データが null の場合</exception>
        public static string Base64EncodeAsString(byte[] argData)
        {
            if (argData == null)
            {
                throw new EncoderException("符号化するデータがありません。");
            }
            return Convert.ToBase64String(argData);
        }

        /// <summary>
        /// Base64 文字列を復号する（空白・改行は無視する）
        /// </summary>
        /// <param name="argData">Base64 文字列</param>
        /// <returns>復号したデータ</returns>
        /// <exception cref="EncoderException">null または Base64 として不正な場合</exception>
        public static byte[] Base64Decode(string argData)
        {
            if (argData == null)
            {
                throw new EncoderException("復号するデータがありません。");
            }
            try
            {
                return Convert.FromBase64String(argData);
            }
            catch (FormatException e)
            {
                throw new EncoderException("Base64 の復号に失敗しました。", e);
            }
        }

        /// <summary>
        /// 16進数文字列（小文字）に符号化する
        /// </summary>
        /// <param name="argData">元のデータ</param>
        /// <returns>1バイトを2文字で表した文字列</returns>
        /// <exception cref="EncoderException">データが null の場合</exception>
        public static string HexEncode(byte[] argData)
        {
            if (argData == null)
            {
                throw new EncoderException("符号化するデータがありません。");
            }
            StringBuilder result = new StringBuilder(argData.Length * 2);
            foreach (byte b in argData)
            {
                result.Append(b.ToString("x2"));
            }
            return result.ToString();
        }
    }
}
