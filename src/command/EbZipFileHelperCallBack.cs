/*
 * Declares two callbacks through which an implementer supplies the file name and the bytes used
 * when packing files.
 */
namespace jp.or.telredor.ebidfw.relay.command {
	public interface EbZipFileHelperCallBack {
		string GetPackingFileName(string argCallBackId, string argFileName, object argObject);
		byte[] GetPackingBytes(string argCallBackId, byte[] argPackingBytes, string argPackingFileName, object argObject);
	}
}
