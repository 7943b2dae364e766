/*
 * Extension methods that gzip-compress and decompress byte arrays and strings, and turn objects
 * into bytes and back with BinaryFormatter. The byte-array pair uses the two-byte header check in
 * GZipHeader to make each call idempotent: compressed input passes straight through zip, and plain
 * input passes straight through unzip. The string pair wraps the byte path in Base64 text, so
 * unzip on a string reverses zip on a string. Serialization can be chained with compression, as
 * obj.serialize().zip() and later unzip().deserialize().
 */
namespace Dalravik.LINQ
{

    using System;
    using System.IO;
    using System.IO.Compression;



    public static class CompressExt  //  GZip compress / decompress
    {

        // ---------------------------------------------------------------------

        public static byte[] zip(this byte[] source, int bufsizeKb = 4)  // gzip
        {
            if (GZipHeader(source)) return source;  // 重疊 zip
            // bufsizeKb only sets the starting capacity of the output stream (4 gives 4096 bytes);
            // it grows as needed.
            using (var ms = new MemoryStream(bufsizeKb * 1024))
            {
                using (var zstream = new GZipStream(ms, CompressionMode.Compress))
                    zstream.Write(source, 0, source.Length);
                // ToArray runs after the inner using has disposed the GZipStream, which writes the
                // final block and footer; a closed MemoryStream still allows ToArray.
                return ms.ToArray();
            }
        }
        public static byte[] unzip(this byte[] source, int bufsizeKb = 4)  // gzip
        {
            if (!GZipHeader(source)) return source;  // 重疊 unzip
            using (var ms = new MemoryStream(source))
            using (var zstream = new GZipStream(ms, CompressionMode.Decompress))
            using (var rs = new MemoryStream(bufsizeKb * 1024))
            {
                zstream.CopyTo(rs);  // .NET 4.0
                return rs.ToArray();
            }
        }
        public static string zip(this string source, int bufsizeKb = 1)  // base64
        {
            return source.bytesOf().zip(bufsizeKb).toBase64();
        }
        public static string unzip(this string source)  // base64
        {
            if (source.empty()) return string.Empty;
            // Text without this prefix is treated as never zipped and returned unchanged.
            if (!source.StartsWith("H4")) return source;

            using (var ms = new MemoryStream(Convert.FromBase64String(source)))
            using (var zstream = new GZipStream(ms, CompressionMode.Decompress, false))
            using (var reader = new StreamReader(zstream))
            {
                return reader.ReadToEnd();
            }
        }
        /// <summary>
        /// Arrays shorter than two bytes, including empty ones, count as not compressed.
        /// </summary>
        static bool GZipHeader(params byte[] bb) => bb.Length >= 2 && bb[0] == 0x1F && bb[1] == 0x8B;

        // ---------------------------------------------------------------------

        public static byte[] serialize(this object source)
        {
            using (var ms = new MemoryStream(1024))
            {
                var fr = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
                fr.Serialize(ms, source);
                return ms.ToArray();
            }
        }
        public static object deserialize(this byte[] source)
        {
            using (var ms = new MemoryStream(source))
            {
                var fr = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
                return fr.Deserialize(ms);
            }
        }

    }  // end-of-CompressExt

}  // end-of-namespace
