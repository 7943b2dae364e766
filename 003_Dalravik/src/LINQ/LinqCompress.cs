/*
 * Extension methods gzip and un-gzip byte arrays and strings, carrying strings as Base64 text, and
 * round-trip objects to bytes with BinaryFormatter. Both byte methods first test the two gzip
 * magic bytes, so zipping compressed data returns it unchanged and unzipping plain data passes it
 * through.
 */
using Spring.Data.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using System.IO;
using System.Xml.Serialization;
using Spring.Web.Support;
using System.Management;
using System.IO.Compression;
using System.Security.Cryptography;
using MongoDB.Bson;
using Newtonsoft.Json;
using System.Linq.Expressions;

namespace Dalravik.LINQ
{
    public static class LinqCompress
    {
        /// <summary>
        /// Compress bytes
        /// </summary>
        /// <param name="bufsizeKb">Capacity in KB</param>
        public static byte[] zip(this byte[] source, int bufsizeKb = 4)
        {
            if (GZipHeader(source))
                return source;
            // The size only sets the starting capacity; the stream grows past it.
            using (var o = new MemoryStream(bufsizeKb * 1024))
            {
                // The GZipStream must be disposed before ToArray so it writes its final block and
                // trailer; reading earlier yields truncated gzip data.
                using (var zip = new GZipStream(o, CompressionMode.Compress))
                    zip.Write(source, 0, source.Length);
                // Disposing the GZipStream also closes this MemoryStream, but ToArray still works
                // on a closed MemoryStream.
                return o.ToArray();
            }
        }
        /// <summary>
        /// Decompress bytes
        /// </summary>
        public static byte[] unzip(this byte[] source, int bufsizeKb = 4)
        {
            if (!GZipHeader(source))
                return source;
            using (var o = new MemoryStream(source))
                using (var zip = new GZipStream(o, CompressionMode.Decompress))
                    using (var buf = new MemoryStream(bufsizeKb * 1024))
                    {
                        zip.CopyTo(buf);
                        return buf.ToArray();
                    }
        }

        public static string zip(this string source, int bufsizeKb = 1)
        {
            byte[] b = source.bytesOf(Encoding.UTF8.CodePage);
            return LinqArray.toBase64(b.zip(bufsizeKb));
        }
        public static string unzip(this string source)
        {
            if (source.emptyNull(false))
                return string.Empty;
            // Base64 of the gzip magic bytes starts with these two characters, so any other text
            // is treated as never zipped and returned as is.
            if (!source.StartsWith("H4"))
                return source;
            byte[] b = Convert.FromBase64String(source);
            using (var m = new MemoryStream(b))
                using (var zip = new GZipStream(m, CompressionMode.Decompress))
                    using (var sr = new StreamReader(zip))
                    return sr.ReadToEnd();
        }

        /// <summary>
        /// Needs at least two bytes; an empty or one-byte array counts as not gzip.
        /// </summary>
        private static bool GZipHeader(params byte[] bb)
        {
            return bb.Length >= 2 && bb[0] == 0x1F && bb[1] == 0x8B;
        }

        public static byte[] serialize(this object source)
        {
            using (var m = new MemoryStream(1024))
            {                
                var bf = new BinaryFormatter();
                bf.Serialize(m, source);
                return m.ToArray();
            }
        }
        /// <summary>
        /// Works only on bytes produced by serialize, not on zipped output.
        /// </summary>
        public static object deserialize(this byte[] source)
        {
            using(var m = new MemoryStream(source))
                return new BinaryFormatter().Deserialize(m);
        }
    }
}
