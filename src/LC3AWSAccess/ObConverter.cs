/*
 * Turns a string into a hex text form and back. Encode compresses the UTF-8 bytes with GZip, drops
 * the two-byte gzip magic header, and writes each remaining byte as two uppercase hex digits.
 * Decode puts the header back, parses the hex pairs and decompresses them to UTF-8 text.
 */
using System;
using System.IO;

namespace LC3AWSAccess
{
    class ObConverter{

        // ObEncode
        public static String Encode(string src){

            String dst = "";

            using(MemoryStream ms = new MemoryStream()){
                using(var gzip = new System.IO.Compression.GZipStream(ms, System.IO.Compression.CompressionMode.Compress, true)){
                    byte[] src_bytes = System.Text.Encoding.GetEncoding("UTF-8").GetBytes(src);
                    gzip.Write (src_bytes, 0, src_bytes.Length);
                }

                // Skips the first two bytes of the stream, the gzip magic 1F 8B, which every gzip
                // stream begins with.
                ms.Position = 0;
                ms.ReadByte();
                ms.ReadByte();

                while(true){
                    int b = ms.ReadByte();
                    if(b < 0){ break; }
                    dst += b.ToString("X2");
                }
            }

            return dst;
        }


        // ObDecode
        public static String Decode(string src){

            String dst = "";

            using(MemoryStream ms = new MemoryStream()){
                // Restores the two header bytes that Encode removed. The input must have an even
                // length for the two-character parsing below.
                String en = "1F8B" + src;
                for(int i = 0; i < en.Length; i += 2) {
                    ms.WriteByte((byte)Convert.ToInt32(en.Substring(i, 2), 16));
                }

                ms.Position = 0;
                using( MemoryStream destream = new MemoryStream() ) {
                    using(var gzip = new System.IO.Compression.GZipStream(ms, System.IO.Compression.CompressionMode.Decompress, true)){
                        while(true){
                            int b = gzip.ReadByte();
                            if( b < 0 ){ break; }
                            destream.WriteByte((byte)b);
                        }
                    }
                    dst = System.Text.Encoding.UTF8.GetString(destream.ToArray());
                }
            }

            return dst;
        }
    }
}
