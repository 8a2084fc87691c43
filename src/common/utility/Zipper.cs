using System.IO;
using System.IO.Compression;
using System.Text;

namespace jp.or.telredor.ebidfw.common.utility
{
    /// <summary>
    /// ZIP 形式でデータを圧縮し、指定した出力先に書き込むクラス<br/>
    /// </summary>
    /// <remarks>
    /// Packing でエントリを追加し、OutputFinish で ZIP を完成させ、Close で出力先を閉じる。<br/>
    /// エントリ名は UTF-8 で格納する。出力先はシーク可能であること（MemoryStream など）。<br/>
    /// </remarks>
    public class Zipper
    {
        /// <summary>出力先</summary>
        private readonly Stream outputStream;

        /// <summary>ZIP 書庫（OutputFinish 後は null）</summary>
        private ZipArchive archive;

        public Zipper(Stream argOutputStream)
        {
            outputStream = argOutputStream;
            archive = new ZipArchive(argOutputStream, ZipArchiveMode.Create, true, Encoding.UTF8);
        }

        /// <summary>
        /// データを1エントリとして圧縮して書き込む
        /// </summary>
        /// <param name="argName">エントリ名</param>
        /// <param name="argData">データ</param>
        /// <returns>このエントリで出力に書き込んだバイト数（ローカルヘッダと圧縮データ）</returns>
        public long Packing(string argName, byte[] argData)
        {
            long before = outputStream.Position;
            ZipArchiveEntry entry = archive.CreateEntry(argName, CompressionLevel.Optimal);
            using (Stream entryStream = entry.Open())
            {
                entryStream.Write(argData, 0, argData.Length);
            }
            return outputStream.Position - before;
        }

        /// <summary>
        /// 中央ディレクトリを書き込み、ZIP を完成させる（出力先は閉じない）
        /// </summary>
        public void OutputFinish()
        {
            if (archive != null)
            {
                archive.Dispose();
                archive = null;
            }
        }

        /// <summary>
        /// ZIP を完成させ、出力先を閉じる
        /// </summary>
        public void Close()
        {
            OutputFinish();
            outputStream.Close();
        }
    }
}
