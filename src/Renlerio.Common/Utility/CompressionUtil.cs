/*
 * Converts text to gzip-compressed UTF-8 encoded as Base64, and back again. Compression reports
 * failure as CompressionResult.Failure and logs it. Gzip decompression reports failure as false
 * and logs nothing, while the deflate reader lets exceptions reach the caller. Both readers share
 * one private UTF-8 stream reader.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace Renlerio.Common.Utility
{
    public static class CompressionUtil
    {
        public static CompressionResult CompressToBase64(string text, out string base64)
        {
            // The out value stays null on failure.
            base64 = null;
            try
            {
                using (var output = new MemoryStream())
                {
                    using (var gzip = new GZipStream(output, CompressionMode.Compress))
                    {
                        var bytes = Encoding.UTF8.GetBytes(text);
                        gzip.Write(bytes, 0, bytes.Length);
                    }
                    // ToArray runs only after the gzip stream is disposed, because disposal writes
                    // the final block and footer. The closed MemoryStream still allows ToArray.
                    base64 = Convert.ToBase64String(output.ToArray());
                }
                return CompressionResult.Success;
            }
            catch (Exception ex)
            {
                Log.WriteException(ex, "Unable to compress the text.");
                return CompressionResult.Failure;
            }
        }

        public static bool DecompressFromBase64(string base64, out string text)
        {
            text = null;
            try
            {
                var bytes = Convert.FromBase64String(base64);
                // 0x1f 0x8b is the gzip magic header; input without it, such as raw deflate data,
                // returns false before any decoding.
                if (bytes.Length < 2 || bytes[0] != 0x1f || bytes[1] != 0x8b) return false;
                text = decompress(new GZipStream(new MemoryStream(bytes), CompressionMode.Decompress));
                return true;
            }
            catch (Exception)
            {
                // Bad Base64, corrupt data and null input all end here as false, with text left
                // null.
                return false;
            }
        }

        public static string Decompress_Deprecated(string base64)
        {
            var bytes = Convert.FromBase64String(base64);
            // Reads raw deflate data, which has no gzip header; invalid Base64 or data throws to
            // the caller.
            return decompress(new DeflateStream(new MemoryStream(bytes), CompressionMode.Decompress));
        }

        private static string decompress(Stream stream)
        {
            // Disposing the reader also disposes the decompression stream it wraps.
            using (var reader = new StreamReader(stream, Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
