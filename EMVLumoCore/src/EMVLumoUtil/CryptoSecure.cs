/*
 * Computes SHA-1 and MD5 digests of byte arrays, hex text, UTF-8 text or a file's contents, and
 * draws random bytes. Every hash method passes its digest through ByteArrayToString, so results
 * come back as lowercase hex: 40 characters for SHA-1 and 32 for MD5. The class keeps no state,
 * and each call creates its own provider.
 */
using System;
using System.Text;
using System.Security;
using System.Security.Cryptography;
using System.Security.Permissions;
using System.IO;

namespace fi.zenleren.EMVLumoUtil
{
    /// <summary>
    /// Encryption and hash creation.
    /// </summary>
    public static class CryptoSecure
    {
        /// <summary>
        /// Hashes the bytes as given, with no encoding step in between.
        /// </summary>
        public static string GetSHA1Hash(byte[] SourceBuf)
        {
            string targetHash = string.Empty;

			SHA1CryptoServiceProvider SHA1Hasher = new SHA1CryptoServiceProvider();

			byte[] bufTargetHash = SHA1Hasher.ComputeHash(SourceBuf);

			targetHash = ByteArrayToString(bufTargetHash);

            return targetHash;
        }

        /// <summary>
        /// HexText is read as pairs of hex digits and the decoded bytes are hashed, not the
        /// characters themselves; a pair that is not hex makes Convert.ToByte throw.
        /// </summary>
        public static string GetSHA1Hash(string HexText)
        {
            string targetHash = string.Empty;

            SHA1CryptoServiceProvider SHA1Hasher = new SHA1CryptoServiceProvider();

            // Hex text
            byte[] SourceBuf = new byte[HexText.Length / 2];

            int pos = 0;
            // With an odd length the last digit is dropped: "ABC" gives a one-byte buffer holding
            // 0xAB, since pos 2 is not below 2.
            while (pos < HexText.Length - 1)
            {
                SourceBuf[pos / 2] = System.Convert.ToByte(HexText.Substring(pos, 2), 16);
                pos += 2;
            }

            // Create hash
            byte[] bufTargetHash = SHA1Hasher.ComputeHash(SourceBuf);

            // Convert to manageable form
            targetHash = ByteArrayToString(bufTargetHash);

            SHA1Hasher = null;

            return targetHash;
        }

        /// <summary>
        /// Calculates MD5 from string.
        /// </summary>
        /// <param name="SourceText"></param>
        /// <returns></returns>
        public static string GetMD5Hash(string SourceText)
        {
            string targetHash = string.Empty;
            MD5CryptoServiceProvider md5hasher = new MD5CryptoServiceProvider();
            UTF8Encoding ptUTF8 = new UTF8Encoding();
            // The text is UTF-8 encoded before hashing, so a character such as 'ä' adds two bytes
            // to the input.
            byte[] SourceBuf = ptUTF8.GetBytes(SourceText);
            byte[] bufTargetHash = md5hasher.ComputeHash(SourceBuf);
            targetHash = ByteArrayToString(bufTargetHash);

            md5hasher = null;
            ptUTF8 = null;

            return targetHash;
        }

        /// <summary>
        /// Calculates MD5 from byte array.
        /// </summary>
        /// <param name="SourceBuf"></param>
        /// <returns></returns>
        public static string GetMD5Hash(byte[] SourceBuf)
        {
            string targetHash = string.Empty;
            MD5CryptoServiceProvider md5hasher = new MD5CryptoServiceProvider();
            byte[] bufTargetHash = md5hasher.ComputeHash(SourceBuf);

            targetHash = ByteArrayToString(bufTargetHash);

            md5hasher = null;

            return targetHash;
        }

        public static string GetMD5HashFromFile(string SourceFile)
        {
            string retVal = string.Empty;
            // A missing file gives an empty string rather than an exception.
            if (File.Exists(SourceFile) == true)
            {
                MD5CryptoServiceProvider md5hasher = new MD5CryptoServiceProvider();

                // FileShare.ReadWrite lets the file be hashed while other handles still have it
                // open for writing.
                FileStream hashFile = new FileStream(SourceFile, FileMode.Open,
                                    FileAccess.Read, FileShare.ReadWrite);

                    byte[] bufTargetHash;
                    try
                    {
                        bufTargetHash = md5hasher.ComputeHash(hashFile);
                    }
                    finally
                    {
                        // Closing in finally releases the file handle even when hashing throws.
                        hashFile.Close();
                    }

                retVal = ByteArrayToString(bufTargetHash);

                md5hasher = null;
                hashFile = null;
            }

            return retVal;
        }

        public static byte[] RandomNumber()
        {
            RNGCryptoServiceProvider rnd = new RNGCryptoServiceProvider();
            byte[] random4 = new byte[4];
            // GetNonZeroBytes fills all four bytes with values from 1 to 255, so no byte is zero.
            rnd.GetNonZeroBytes(random4);
            return random4;
        }

        public static byte[] RandomNumber(int RandomLength)
        {
            RNGCryptoServiceProvider rnd = new RNGCryptoServiceProvider();
            byte[] buf = new byte[RandomLength];
            // A RandomLength of zero gives an empty array, and a negative one throws when the
            // array is allocated.
            rnd.GetNonZeroBytes(buf);
            return buf;
        }

        private static string ByteArrayToString(byte[] InArray)
        {
            StringBuilder sOutput = new StringBuilder(InArray.Length);
            for (int i = 0; i <= InArray.Length - 1; i++)
            {
                // X2 writes each byte as two uppercase digits, which ToLower then turns lowercase,
                // e.g. 0x0A becomes "0a".
                sOutput.Append(InArray[i].ToString("X2"));
            }
            return sOutput.ToString().ToLower();
        }
    }
}
