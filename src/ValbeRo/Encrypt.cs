/*
 * Computes MD5 checksums and renders bytes as hexadecimal text. Strings are hashed over their
 * UTF-8 bytes and byte sequences in memory. Files are streamed in 1 MB blocks so large files need
 * not fit in memory. The checksum strings are 32 uppercase hex characters.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace ValbeRo
{
    static class Encrypt
    {
        public static string ToMD5(this string str)
        {
            return Encoding.UTF8.GetBytes(str).ToMD5();
        }
        /// <summary>
        /// ByteToHexStr separates bytes with spaces, which are removed here: bytes 0x0A and 0xFF
        /// give "0A FF" and then "0AFF".
        /// </summary>
        public static string ToMD5(this IEnumerable<byte> bytes)
        {
            return ByteToHexStr(bytes.ToMD5Bytes()).Replace(" ", "");
        }
        /// <summary>
        /// 快速md5
        /// </summary>
        /// <param name="filepath"></param>
        /// <returns></returns>
        public static string GetFileMD5(String filepath)
        {
            // Blocks go to TransformBlock until the one that reaches the file length, which goes
            // to TransformFinalBlock. A 2.5 MB file reads 1 MB, 1 MB and a final 0.5 MB; an
            // exactly 2 MB file makes its second block final, and an empty file has one empty
            // final block. Any exception, such as a missing or locked file, returns an empty string.
            try
            {
                FileStream file = new FileStream(filepath, FileMode.Open, FileAccess.Read, FileShare.Read);
                int bufferSize = 1048576;//缓冲区1M
                byte[] readBuffer = new byte[bufferSize];
                using (MD5CryptoServiceProvider algo = new MD5CryptoServiceProvider())
                {
                    algo.Initialize();
                    long offset = 0;//偏移量定义
                    do
                    {
                        long readSize = bufferSize;
                        if (offset + readSize > file.Length)//说明接近文件尾了
                            readSize = file.Length - offset;
                        file.Read(readBuffer, 0, Convert.ToInt32(readSize));
                        if (offset + readSize < file.Length)//不是尾块
                            algo.TransformBlock(readBuffer, 0, Convert.ToInt32(readSize), readBuffer, 0);
                        else//尾块
                            algo.TransformFinalBlock(readBuffer, 0, Convert.ToInt32(readSize));

                        // The offset advances by the full buffer size even after the short last
                        // block, so after the loop it is at least the file length.
                        offset += bufferSize;
                    } while (offset < file.Length);
                    //到最后offset>file.Length 如果相等则说明循环正常完成；file.Length%bufferSize==0 则在读取正常之后会执行这里超出范围的读取计算，但是正常的。这样也完美。如果是不等于 file.Length 则是异常退出了。
                    if (offset >= file.Length)
                    {
                        file.Close();
                        byte[] resultHash = algo.Hash;
                        algo.Clear();
                        // Each of the 16 hash bytes becomes two uppercase hex digits, matching the
                        // form ToMD5 returns.
                        StringBuilder sb = new StringBuilder(32);
                        for (int i = 0; i < resultHash.Length; i++)
                        {
                            sb.Append(resultHash[i].ToString("X2"));
                        }
                        return sb.ToString();//接受成功返回；
                    }
                    else
                    {
                        //异常退出;返回失败
                        file.Close();
                        return null;
                    }

                }
            }
            catch (Exception)
            {
            }
            return "";
        }


        public static byte[] ToMD5Bytes(this string str)
        {
            return Encoding.UTF8.GetBytes(str).ToMD5Bytes();
        }
        /// <summary>
        /// The whole sequence is copied to an array and hashed in one call, so it must fit in
        /// memory.
        /// </summary>
        public static byte[] ToMD5Bytes(this IEnumerable<byte> bytes)
        {
            using (var md5 = new MD5CryptoServiceProvider())
            {

                return md5.ComputeHash(bytes.ToArray(), 0, bytes.Count());
            }
        }

        /// <summary>
        /// stopIndex is exclusive and capped at the sequence length: for five bytes, startIndex 1
        /// and stopIndex 3 yield bytes 1 and 2. A startIndex past the end yields an empty string.
        /// Bytes are joined with single spaces and the trailing space is trimmed; a null source
        /// returns null.
        /// </summary>
        public static string ByteToHexStr(this IEnumerable<byte> source, int startIndex = 0, int stopIndex = int.MaxValue)
        {
            if (source == null) return null;
            string hexStr = "";
            source.Skip(startIndex).Take(Math.Min(source.Count(), stopIndex) - startIndex).ToList().ForEach(t =>
            {
                hexStr += t.ToString("X2");
                hexStr += " ";
            });
            return hexStr.Trim();
        }


    }
}
