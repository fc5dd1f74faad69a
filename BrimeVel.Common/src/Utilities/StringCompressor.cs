using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace BrimeVel.Common.Utilities {
    /// <summary>
    /// Compresses and decompresses strings using GZIP and Base64 encoding.
    /// </summary>
    public class StringCompressor {

        /// <summary>
        /// Compresses a string using GZIP.
        /// </summary>
        /// <param name="s">
        ///     The string to compress.
        /// </param>
        /// <returns>
        ///     The compressed string, encoded in Base64 upon return.
        /// </returns>
        public static string Compress(string s) {
            // UTF-16 bytes are compressed, so Decompress must decode with the same encoding or the
            // text comes back garbled.
            using (var inputPayload = new MemoryStream(Encoding.Unicode.GetBytes(s)))
            using (var outputPayload = new MemoryStream()) {
                // Compress...
                using (var gzipStream = new GZipStream(outputPayload, CompressionMode.Compress)) {
                    // The GZip stream must be disposed before outputPayload is read, because the
                    // final compressed block is only written on dispose.
                    inputPayload.CopyTo(gzipStream);
                }

                // ... then encode the compressed bytes in Base64 format.
                return Convert.ToBase64String(outputPayload.ToArray());
            }
        }

        /// <summary>
        /// Decompresses a string originally compressed using the 
        /// <see cref="Compress(string)"/> method.
        /// </summary>
        /// <param name="s">
        ///     The string to decompress.
        /// </param>
        /// <returns>
        ///     The decompressed string.
        /// </returns>
        public static string Decompress(string s) {
            // Input that is not valid Base64 throws FormatException here, before any decompression
            // is attempted.
            using (var inputPayload = new MemoryStream(Convert.FromBase64String(s)))
            using (var outputPayload = new MemoryStream()) {
                // Decompress...
                using (var gzipStream = new GZipStream(inputPayload, CompressionMode.Decompress)) {
                    // The GZip stream is disposed before ToArray so that every decompressed byte
                    // has been copied to outputPayload first.
                    gzipStream.CopyTo(outputPayload);
                }
                
                // ... then return the string from the raw bytes.
                return Encoding.Unicode.GetString(outputPayload.ToArray());
            }
        }
    }
}
