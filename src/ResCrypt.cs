/*
 * Prepares resource bytes for use. Encrypt and Decrypt make the same Pike.Codec call with the
 * fixed key. UnzipIfNeeded then inflates raw deflate data when the bytes carry a marker or do not
 * look like JSON.
 */
using System.IO;
using System.Text;

public class ResCrypt {
	public const uint key = 2147480353;
	
	public static void Encrypt(ref byte[] bytes) {
		Pike p = new Pike(key);
		p.Codec(ref bytes, 0);
	}
	
	public static void Decrypt(ref byte[] bytes) {
		Pike p = new Pike(key);
		p.Codec(ref bytes, 0);
    }

    /// <summary>
    /// Replaces bytes in place. A leading 'D','F' pair is skipped before inflating, and text that
    /// starts like a JSON object is left as it is.
    /// </summary>
    public static void UnzipIfNeeded(ref byte[] bytes)
    {
        // 大多数 .res 都是加密 + 压缩之后的数据,尝试对于无法解析的内容进行解压缩处理
        if (bytes[0] == 'D' && bytes[1] == 'F')
        {
            bytes = Unzip(bytes, 2);
        }
        else
        {

            // Any exception is swallowed and bytes stay unchanged. Examples are GetString on fewer
            // than ten bytes or a failed inflate.
            try
            {
                var startsWith = System.Text.Encoding.UTF8.GetString(bytes, 0, 10);
                if (startsWith != "{\"record\":" && startsWith != "{ \n   \"rec" && !startsWith.StartsWith("{ \n   \"") && !startsWith.StartsWith("{\""))
                {
                    bytes = Unzip(bytes, 0);
                }
            }
            catch (System.Exception)
            {
            }
        }
    }

    static byte[] Unzip(byte[] bytes, int offset)
    {
        // Reads only the slice after offset and copies the inflated output out in 4096-byte
        // chunks.
        MemoryStream ms = new MemoryStream(bytes, offset, bytes.Length - offset);
        Unity.IO.Compression.DeflateStream f = new Unity.IO.Compression.DeflateStream(ms, Unity.IO.Compression.CompressionMode.Decompress);
                
        MemoryStream msx = new MemoryStream();
        int size = 0;
        byte[] decompressBuffer = new byte[4096];
        while ((size = f.Read(decompressBuffer, 0, decompressBuffer.Length)) > 0)
        {
            msx.Write(decompressBuffer, 0, size);
        }
                
        msx.Flush();
        msx.Close();
                
        return msx.ToArray();
    }
}
