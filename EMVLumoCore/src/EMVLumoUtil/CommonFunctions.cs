using System;
using System.Collections.Generic;
using System.Collections;

namespace fi.zenleren.EMVLumoUtil
{
    /// <summary>
    /// General functions, mostly for easier C# string handling.
    /// </summary>
    public static class CommonFunctions
    {
        /// <summary>
        /// Try to parse string to int.
        /// </summary>
        /// <param name="s">String</param>
        /// <param name="result">Parsed integer.</param>
        /// <returns>true or false</returns>
        public static bool Int32TryParse(string s, out int result)
        {
            // int.Parse failures (null, non-digits, overflow) are caught here, so callers only
            // ever get false with result 0.
            try
            {
                result = int.Parse(s);
                return true;
            }
            catch (Exception exc)
            {
                Debugging.BreakHere("CommonFunctions", "Int32TryParse3()", exc.Message);
            }
            // Reached only when parsing threw; the out parameter still has to be assigned before
            // returning.
            result = 0;
            return false;
        }

        /// <summary>
        /// Special chars converted to 7 bit ASCII.
        /// </summary>
        /// <param name="Value"></param>
        /// <returns></returns>
        public static string ConvertToASCII7(string Value)  // ÄÖÅäöå
        {
            // Only these six letters are replaced and everything else passes through unchanged,
            // e.g. "Åbo" becomes "]bo".
            Value = Value.Replace('Ä', '[');
            Value = Value.Replace('Ö', '\\');
            Value = Value.Replace('Å', ']');
            Value = Value.Replace('ä', '{');
            Value = Value.Replace('ö', '|');
            Value = Value.Replace('å', '}');
            return Value;
        }

        /// <summary>
        /// Reverse the order of characters in a string.
        /// </summary>
        /// <param name="s">the string</param>
        /// <returns>reversed string</returns>
        public static string Reverse(string s)
        {
            // This reverses UTF-16 code units, so surrogate pairs and combining marks also end up
            // reversed.
            char[] charArray = s.ToCharArray();
            Array.Reverse(charArray);

            return new string(charArray);
        }

        /// <summary>
        /// Split string with an known char value to string[].
        /// </summary>
        /// <param name="DataToSplit">Input string.</param>
        /// <param name="Splitter">Character to use as a splitter.</param>
        /// <param name="RemoveThis">Remove unwanted character(s).</param>
        /// <returns>Splitted string.</returns>
        public static string[] StringSplit(string DataToSplit, char Splitter, char RemoveThis)
        {
            // Removal runs before trimming, so a removed character next to an outer splitter does
            // not stop the trim. Example: (";a; b;", ';', ' ') gives ["a","b"]. Inner empty
            // entries stay, so "a;;b" gives ["a","","b"], and empty input gives one empty string.
            DataToSplit = DataToSplit.Replace(RemoveThis.ToString(), string.Empty);
            DataToSplit = DataToSplit.TrimStart(Splitter);
            DataToSplit = DataToSplit.TrimEnd(Splitter);
            return DataToSplit.Split(Splitter);
        }

        /// <summary>
        /// There is no trimming or removal, so a leading or trailing separator gives an empty first
        /// or last entry.
        /// </summary>
        public static string[] StringSplit(string DataToSplit, char[] Splitter)
        {
            return DataToSplit.Split(Splitter);
        }

        /// <summary>
        /// Simple check if string contains a string, case-sensitive.
        /// </summary>
        /// <param name="CompareTo">String to search from.</param>
        /// <param name="Find">String to search for.</param>
        /// <returns></returns>
        public static bool StringContains(string CompareTo, string Find)
        {
            bool retVal = false;
            // An empty Find always matches, because IndexOf returns 0 for it.
            if (CompareTo.IndexOf(Find) > -1)
                retVal = true;
            return retVal;
        }

        /// <summary>
        /// The line is trimmed, then padded right and left in turn until it reaches length. An odd
        /// pad puts the extra space on the right, e.g. ("ab", 5) gives " ab  ". Lines already
        /// longer come back trimmed but not cut.
        /// </summary>
        public static string CenterizeString(string line, int length)
        {
            line = line.Trim();
            bool blnStart = true;

            while (line.Length < length)
            {
                if (blnStart)
                {
                    line = line + " ";
                    blnStart = false;
                }
                else
                {
                    line = " " + line;
                    blnStart = true;
                }
            }

            return line;
        }

        public static byte[] HexStringToByteArray(string Hex)
        {
            // One byte per two hex digits. With an odd length the last digit is ignored, e.g.
            // "0A1" gives {0x0A}.
            byte[] retVal = new byte[Hex.Length / 2];
            int iter = 0;
            for (int byteIndex = 0; byteIndex < Hex.Length - 1; byteIndex++)
            {
                string tmpstr = Hex.Substring(byteIndex, 2);
                retVal[iter] = System.Convert.ToByte(tmpstr, 16);
                // The second increment makes the loop step two characters per byte, e.g. "0A1F"
                // gives {0x0A, 0x1F}.
                byteIndex++;
                iter++;
            }
            return retVal;
        }

        /// <summary>
        /// Convert hex char directly to string. Like 33 to 3.
        /// </summary>
        /// <param name="HexChars">Hex string.</param>
        /// <returns>Converted string.</returns>
        public static string HexCharToString(string HexChars)
        {
            // Each two hex digits become the character with that code, e.g. "3334" gives "34". The
            // input must have an even length, or the last Substring throws.
            string ReturnString = string.Empty;
            int val = 0;
            for (int n = 0; n < HexChars.Length; n++, n++)
            {
                val = Convert.ToInt32(HexChars.Substring(n,2), 16);
                ReturnString += (char)val;
            }
            return ReturnString;
        }

        public static string ConvertHexToBitString(string HexValue)
        {
            // Convert.ToInt32 accepts at most 8 hex digits. Padding to 4 bits per digit keeps
            // leading zeros, e.g. "1F" gives "00011111".
            return Convert.ToString(Convert.ToInt32(HexValue, 16), 2).PadLeft(HexValue.Length * 4, '0');
        }

        /// <summary>
        /// Converts a network data into local environment (Little/Big-endian) 
        /// and returns it's integer value. 
        /// </summary>
        /// <param name="buf">byte buffer</param>
        /// <param name="offset">position in buffer</param>
        /// <param name="bytes">number of bytes to pick, assumed to be 2 or 4.</param>
        /// <param name="MSBfirst">Most significant bit first or last.</param>
        /// <returns>int32</returns>
        public static int BytesToInt(ref byte[] buf, int offset, int bytes, bool MSBfirst)
        {
            // Reverses the bytes into host order before BitConverter reads them. With MSBfirst,
            // {0x01,0x02} gives 258. Two-byte values are sign-extended, so {0xFF,0xFE} gives -2.
            // Any count other than 2 or 4 returns -1.
            byte[] Tmp = new byte[bytes];
            int Value = -1;

			Array.Copy(buf, offset, Tmp, 0, bytes);

            if (BitConverter.IsLittleEndian)
            {
                if (MSBfirst) Array.Reverse( Tmp );
            }
            else
            {
                if (!MSBfirst)Array.Reverse(Tmp);
            }

            if (bytes == 2) Value = BitConverter.ToInt16(Tmp, 0);
            else if (bytes == 4) Value = BitConverter.ToInt32(Tmp, 0);

            return Value;
        }

        /// <summary>
        /// Converts a network data into local environment (Little/Big-endian) 
        /// and returns it's integer value. 
        /// </summary>
        /// <param name="buf">byte buffer</param>
        /// <param name="offset">position in buffer</param>
        /// <param name="bytes">number of bytes to pick, assumed to be 2 or 4.</param>
        /// <param name="MSBfirst">Most significant bit first or last.</param>
        /// <returns>int32</returns>
        public static int HexBytesToInt(ref byte[] buf, int offset, int bytes, bool MSBfirst)
        {
            // Same conversion as BytesToInt. Array.Copy throws if offset plus bytes runs past the
            // end of buf.
            byte[] Tmp = new byte[bytes];
            int Value = -1;

            Array.Copy(buf, offset, Tmp, 0, bytes);

            if (BitConverter.IsLittleEndian)
            {
                if (MSBfirst) Array.Reverse(Tmp);
            }
            else
            {
                if (!MSBfirst) Array.Reverse(Tmp);
            }

            if (bytes == 2) Value = BitConverter.ToInt16(Tmp, 0);
            else if (bytes == 4) Value = BitConverter.ToInt32(Tmp, 0);

            return Value;
        }

        /// <summary>
        /// Convert hex pair to integer. 4+4 bits.
        /// </summary>
        /// <param name="buffer">Buffer.</param>
        /// <param name="offset">Hex pair at offset.</param>
        /// <returns>Value.</returns>
        public static int HexPairToChar(byte[] buffer, int offset)
        {
            // Reads two ASCII hex digit bytes and returns 0..255, e.g. bytes "4F" give 79. On a
            // non-hex byte it stops and returns what has built up so far: 0 if the first byte is
            // bad, the high nibble shifted if the second is.
            int retVal = 0;
            byte b = 0;
            int halfByteCount = 2;

            while (halfByteCount > 0)
            {
                halfByteCount--;
                b = buffer[offset];

                // Bytes 0x3A-0x3F end up above 9 after subtraction and stop the loop.
                if ((b & 0x30) == 0x30)
                {
                    b -= 0x30;
                    if (b > 9) halfByteCount = -1;
                }
                else if ((b & 0x40) == 0x40)
                {
                    b -= 0x40;
                    // Clearing 0x20 folds 'a'-'f' onto 'A'-'F'.
                    if ((b & 0x20) == 0x20) b -= 0x20;
                    if ((b == 0) || (b > 6)) halfByteCount = -1;
                    else b += 9;
                }
                else halfByteCount = -1;

                if (halfByteCount == -1)
                {
                    break;
                }

                // The first digit read becomes the high nibble and the second is added as the low
                // nibble.
                if ((halfByteCount & 0x1) == 0x1) retVal = b << 4;
                else retVal += b;
                offset++;
            }
            return retVal;
        }

        /// <summary>
        /// Parses BerTLV formatted data into List where tag name is key and data partition is the value.
        /// </summary>
        /// <param name="BerTLVData">Input data in string form.</param>
        /// <returns>List of tags and data partitions.</returns>
        /// <remarks>Tested only with one set of data.</remarks>
        public static SortedList BerTLVTags(string BerTLVData)
        {
            // Works on hex text, two characters per byte, e.g. "5A0412345678" gives key "5A" with
            // value "12345678". Any error, including a duplicate tag, ends parsing, and the
            // entries parsed so far are returned.
            SortedList BerTLVTags = new SortedList();
            try
            {
                // Table 16: VISA_AEF Data Object Organization
                // http://cdn.intechopen.com/pdfs/18215/InTech-Practical_guide_for_chip_card_development.pdf

                int Position = 0;
                do
                {
                    int TagLength = 2;
                    int DataLength = 2;
                    int DataValue = 0;
                    string TagID = BerTLVData.Substring(Position, TagLength);
                    string BitString = ConvertHexToBitString(TagID);
                    // A first tag byte with its low five bits all set means a two-byte tag, e.g.
                    // "9F02".
                    if (BitString.EndsWith("11111")) TagLength += 2;
                    BitString = BerTLVData.Substring(Position + TagLength, 2);
                    BitString = ConvertHexToBitString(BitString);
                    // In the long form the low seven bits of the first length byte count the
                    // length bytes that follow, e.g. "8180" means 128 bytes.
                    int LengthStart = Position + TagLength;
                    if (BitString.StartsWith("1"))
                    {
                        DataLength += Convert.ToInt32(BitString.Substring(1), 2) * 2;
                        LengthStart += 2;
                    }
                    // The length counts bytes, so it is doubled to count hex characters.
                    DataValue = Convert.ToInt32(BerTLVData.Substring(LengthStart, Position + TagLength + DataLength - LengthStart), 16) * 2;
                    BerTLVTags.Add(BerTLVData.Substring(Position, TagLength), BerTLVData.Substring((Position + TagLength + DataLength), DataValue));
                    Position += (TagLength + DataLength + DataValue);
                }
                while (Position < BerTLVData.Length);
            }
            catch (Exception exc)
            {
                Debugging.BreakHere("CommonFunctions", "BerTLVTags", exc.Message);
            }
            return BerTLVTags;
        }

        /// <summary>
        /// Matches TagID only where an item starts, entering constructed items, and returns null
        /// when it is absent, e.g. ("5A", "5A0412345678") gives "12345678".
        /// </summary>
        public static string BerTLVTag(string TagID, string Data)
        {
            string ReturnData = null;
            try
            {
                if (StringContains(Data, TagID))
                {
                    // Items are walked from the start, so the same digits inside a value or across
                    // two bytes are passed over. A constructed item (bit 0x20 of its first tag
                    // byte) is entered, any other is skipped whole.
                    int Position = 0;
                    while (ReturnData == null && Position < Data.Length)
                    {
                        string TagBits = ConvertHexToBitString(Data.Substring(Position, 2));
                        int TagLength = TagBits.EndsWith("11111") ? 4 : 2;
                        bool Found = Data.Substring(Position, TagLength) == TagID;
                        Position += TagLength;

                        string BitString = Data.Substring(Position, 2);
                        BitString = ConvertHexToBitString(BitString);
                        // When the first length byte has its top bit set it is skipped, and its low
                        // seven bits count the length bytes that follow, e.g. "8105" means 5 bytes.
                        int LengthDigits = 2;
                        if (BitString.StartsWith("1"))
                        {
                            Position += 2;
                            LengthDigits = Convert.ToInt32(BitString.Substring(1), 2) * 2;
                        }
                        int	DataValue = 0;
                        DataValue = Convert.ToInt32(Data.Substring(Position, LengthDigits), 16) * 2;
                        if (Found) ReturnData = Data.Substring(Position + LengthDigits, DataValue);
                        else Position += LengthDigits + (TagBits.Substring(2, 1) == "1" ? 0 : DataValue);
                    }
                }
            }
            catch (Exception exc)
            {
                Debugging.BreakHere("CommonFunctions", "BerTLVTag", exc.Message);
                throw exc;
            }
            return ReturnData;
        }

        /// <summary>
        /// Parse ISO8583 header into a list of presented fields.
        /// </summary>
        /// <param name="Message">ISO8583 message.</param>
        /// <returns>List where KEY is a field seen in the header and VALUE is the position.</returns>
        public static SortedList PresentFieldValues(string Message)
        {
            SortedList FieldVal = new SortedList();

            // If the first bit of the first bitmap digit is set, a secondary bitmap follows and
            // the bitmap is taken as 32 hex characters, otherwise as 16. Field data starts right
            // after the 4-character message type and the bitmap.
            string BitString = ConvertHexToBitString(Message.Substring(4, 1));
            int Offset = 32;
            if (BitString.Substring(0, 1) != "1") Offset = 16;

            SortedList PList = PresentFields(Message, Offset);

            string Data = Message.Substring(4 + Offset);
            Offset = 0;
            int FieldLength = 0;
            int DataLength = 0;
            foreach (DictionaryEntry de in PList)
            {
                switch (de.Value.ToString())
                {
                    case "DataSpecific":
                    case "MESSAGE AUTHENTICATION CODE 2":
                    case "MESSAGE AUTHENTICATION CODE":
                        FieldLength = 3;
                        // Three decimal digits give a byte count, doubled to hex characters, e.g.
                        // "004" takes 8 characters.
                        DataLength = Convert.ToInt32(Data.Substring(Offset, FieldLength)) * 2;
                        FieldVal.Add(de.Key, Data.Substring(Offset + FieldLength, DataLength));
                        Offset += FieldLength + DataLength;
                        break;
                    case "MASTERCARD DIGITAL TOKEN DATA":
                        FieldLength = 3;
                        // Here the three-digit length is used as a character count and is not
                        // doubled.
                        DataLength = Convert.ToInt32(Data.Substring(Offset, FieldLength));
                        FieldVal.Add(de.Key, Data.Substring(Offset + FieldLength, DataLength));
                        Offset += FieldLength + DataLength;
                        break;
                    case "CARD ISSUER REFERENCE DATA":
                        FieldLength = 3;
                        DataLength = Convert.ToInt32(Data.Substring(Offset, FieldLength)) * 2;
                        FieldVal.Add(de.Key, Data.Substring(Offset + FieldLength, DataLength));
                        Offset += FieldLength + DataLength;
                        break;
                    case "EXTERNAL PROFILE ID":
                    case "AUTHENTICATION DATA":
                    case "ACQUIRER DATA":
                    case "PROCESSING DATA":
                        FieldLength = 2;
                        // Two decimal digits give the length in characters.
                        DataLength = Convert.ToInt32(Data.Substring(Offset, FieldLength));
                        FieldVal.Add(de.Key, Data.Substring(Offset + FieldLength, DataLength));
                        Offset += FieldLength + DataLength;
                        break;
                    case "TRANSACTION-TYPE-IDENTIFIER":
                        FieldLength = 2;
                        FieldVal.Add(de.Key, Data.Substring(Offset, FieldLength));
                        Offset += FieldLength;
                        break;
                    case "RETRIEVAL REFERENCE NUMBER":
                        FieldLength = 12;
                        // Fixed width of 12 characters with no length prefix. A value not listed
                        // in this switch leaves Offset where it is.
                        FieldVal.Add(de.Key, Data.Substring(Offset, FieldLength));
                        Offset += FieldLength;
                        break;
                }
            }

            return FieldVal;
        }

        /// <summary>
        /// Get present fields of header.
        /// </summary>
        /// <param name="Message">ISO8583 message.</param>
        /// <param name="BitMapLength">Length of header.</param>
        /// <returns>List where KEY is a field seen in the header and VALUE is the position.</returns>
        private static SortedList PresentFields(string Message, int BitMapLength)
        {
            SortedList fields = new SortedList();

            //	Byte	1		2		3		4		5		6		7		8
            //		A		1		2		3		4		5		6		7		8
            //		B		9		10		11		12		13		14		15		16
            //		C		17		18		19		20		21		22		23		24
            //		D		25		26		27		28		29		30		31		32

            //		MTI		|	bitmap	      |

            string MessageType = Message.Substring(0, 4);
            // Each hex digit expands to four bits. Bit i (counted from 1) set gives the key
            // message type + "BIT" + i in three digits with value i, so "BIT002" sorts before
            // "BIT010" and the fields come in bit order.
            string BitString = ConvertHexToBitString(Message.Substring(4, 1));
            int MaxBytes = BitMapLength;
            // When the first bit is clear, only the 16 digits of the primary bitmap are read.
            if (BitString.Substring(0, 1) != "1") MaxBytes = 16;

            string FixedBitString = string.Empty;
            for (int n = 0; n < MaxBytes; n++)
            {
                BitString = ConvertHexToBitString(Message.Substring(n + 4, 1));
                FixedBitString += BitString;
            }

            for (int i = 0; i < FixedBitString.Length; i++)
            {
                if (FixedBitString.Substring(i, 1) == "1")
                    fields.Add(MessageType + "BIT" + (i + 1).ToString("000"), i + 1);
            }

            return fields;
        }

        /// <summary>
        /// TLVs of 2-byte fields.
        /// </summary>
        /// <param name="Data">Data.</param>
        /// <param name="Prefix">Prefix for keys.</param>
        /// <returns></returns>
        public static SortedList TLVTagsByString(string Data, string Prefix)
        {
            SortedList returnValue = new SortedList();

            // Spaces are removed first. Each record is a 4-character tag, a 4-hex-digit length
            // counted in characters, then the value, e.g. "00010003ABC" with prefix "P" gives
            // "P-0001" = "ABC".
            Data = Data.Replace(" ", "");

            int n = 0;
            int count = 1;

            try
            {
                do
                {
                    int iLength = 0;
                    string Tag = string.Empty;
                    string Length = string.Empty;

                    Tag = Data.Substring(n, 4);
                    Length = Data.Substring(n + 4, 4);

                    iLength = Convert.ToInt32(Length, 16);
                    Length = Data.Substring(n + 8, iLength);

                    n += 8 + iLength;
                    try
                    {
                        // A repeated key makes Add throw. That error is swallowed, so the first
                        // value is kept and parsing goes on. Other errors are rethrown.
                        returnValue.Add(Prefix + "-" + Tag, Length);
                    }
                    catch (Exception exc)
                    {
                        Debugging.BreakHere("CommonFunctions", "TLVTagsByString()", exc.Message);
                        Console.WriteLine("Error: " + exc.Message);
                    }
                    count++;
                } while (n < Data.Length);
            }
            catch (Exception exc)
            {
                Debugging.BreakHere("CommonFunctions", "TLVTagsByString()", exc.Message);
                Console.WriteLine(exc.Message);
                throw;
            }
            return returnValue;

        }

        /// <summary>
        /// Parses TLV where keys begin after 4 bytes and data length is also coded in 4 bytes.
        /// </summary>
        /// <param name="Data">Data.</param>
        /// <returns></returns>
        public static Hashtable TLVTags(byte[] Data)
        {
            // Each record is a 4-byte tag (key text like "01-02-03-04"), a 4-byte big-endian
            // length, then the value. A repeated tag keeps the last value. Any error returns what
            // was parsed so far without throwing, so empty input gives an empty table.
            Hashtable TLVList = new Hashtable();
            int n = 0;
            try
            {
                do
                {
                    int iLength = 0;
                    string Tag = string.Empty;
                    byte[] TagTmp = new byte[4];
                    byte[] Value = null;

                    // TagID
                    Array.Copy(Data, n, TagTmp, 0, 4);
                    Tag = BitConverter.ToString(TagTmp);

                    // Length
                    if (BitConverter.IsLittleEndian)
                    {
                        byte[] Tmp = new byte[4];
                        Tmp[0] = Data[n + 7];
                        Tmp[1] = Data[n + 6];
                        Tmp[2] = Data[n + 5];
                        Tmp[3] = Data[n + 4];
                        iLength = BitConverter.ToInt32(Tmp, 0);
                    }
                    else
                    {
                        iLength = BitConverter.ToInt32(Data, n + 4);
                    }

                    // Value
                    Value = new byte[iLength];
                    Array.Copy(Data, n + 8, Value, 0, iLength);
                    n += iLength + 8;

                    if (TLVList.Contains(Tag))
                    {
                        TLVList[Tag] = Value;
                    }
                    else
                    {
                        TLVList.Add(Tag, Value);
                    }
                } while (n < Data.Length);
            }
            catch (Exception exc)
            {
                Debugging.BreakHere("CommonFunctions", "TLVTags", exc.Message);
            }
            return TLVList;
        }

        /// <summary>
        /// Parses TLV where keys begin after 4 bytes and length is coded either 2 or 4 bytes.
        /// </summary>
        /// <param name="Data">Data.</param>
        /// <param name="DoubleByteLengthInfo">Whether length info is encoded with 2 or 4 bytes.</param>
        /// <returns></returns>
        public static SortedList TLVTags(byte[] Data, bool DoubleByteLengthInfo)
        {
            SortedList TLVList = new SortedList();
            int n = 0;
            try
            {
                do
                {
                    int iLength = 0;
                    string Tag = string.Empty;
                    byte[] TagTmp = new byte[4];
                    byte[] Value = null;

                    // TagID
                    Array.Copy(Data, n, TagTmp, 0, 4);
                    Tag = BitConverter.ToString(TagTmp);

                    // true reads a 4-byte length (8-byte header) and false a 2-byte length (6-byte
                    // header). A repeated tag keeps the first value. Other errors are rethrown.
                    if (DoubleByteLengthInfo)
                    {
                        // Length
                        if (BitConverter.IsLittleEndian)
                        {
                            byte[] Tmp = new byte[4];
                            Tmp[0] = Data[n + 7];
                            Tmp[1] = Data[n + 6];
                            Tmp[2] = Data[n + 5];
                            Tmp[3] = Data[n + 4];
                            iLength = BitConverter.ToInt32(Tmp, 0);
                        }
                        else
                        {
                            iLength = BitConverter.ToInt32(Data, n + 4);
                        }

                        // Value
                        Value = new byte[iLength];
                        Array.Copy(Data, n + 8, Value, 0, iLength);
                        n += iLength + 8;
                    }
                    else
                    {
                        // Length
                        if (BitConverter.IsLittleEndian)
                        {
                            byte[] Tmp = new byte[2];
                            Tmp[0] = Data[n + 5];
                            Tmp[1] = Data[n + 4];
                            // Two-byte lengths of 0x8000 or more come out negative, and the
                            // allocation below then throws.
                            iLength = BitConverter.ToInt16(Tmp, 0);
                        }
                        else
                        {
                            iLength = BitConverter.ToInt16(Data, n + 4);
                        }

                        // Value
                        Value = new byte[iLength];
                        Array.Copy(Data, n + 6, Value, 0, iLength);
                        n += iLength + 6;
                    }

                    try
                    {
                        TLVList.Add(Tag, Value);
                    }
                    catch (Exception exc)
                    {
                        Debugging.BreakHere("CommonFunctions", "TLVTags", exc.Message);
                    }
                } while (n < Data.Length);
            }
            catch (Exception exc)
            {
                Debugging.BreakHere("CommonFunctions", "TLVTags", exc.Message);
                throw;
            }
            return TLVList;
        }
        
        /// <summary>
        /// Parses TLV data either when tag and length info is hex- or binary-encoded.
        /// </summary>
        /// <param name="Data">Data in string presentation.</param>
        /// <param name="Prefix">Trace prefix.</param>
        /// <param name="LengthInfoLength">TLV length in characters.</param>
        /// <param name="TagIDLength">Tag length in characters.
        /// <returns></returns>
        public static SortedList TLVTags(string Data, string Prefix, int LengthInfoLength, int TagIDLength)
        {
            SortedList TLVList = new SortedList();
            // Tag and length widths are in characters. The hex length also counts characters, e.g.
            // widths 4/4 and "FF080002AB" give "FF08-0" = "AB".
            Data = Data.Replace(" ", "");

            int n = 0;
            int TagCount = 0;
            string CurrentCommon = string.Empty;
            try
            {
                do
                {
                    int iLength = 0;
                    string Tag = string.Empty;
                    string Length = string.Empty;

                    Tag = Data.Substring(n, TagIDLength);
                    Length = Data.Substring(n + TagIDLength, LengthInfoLength);

                    iLength = Convert.ToInt32(Length, 16);
                    Length = Data.Substring(n + TagIDLength + LengthInfoLength, iLength);

                    n += TagIDLength + LengthInfoLength + iLength;

                    try
                    {
                        // Only when tags are 4 characters wide do FF08 records get a running
                        // suffix (FF08-0, FF08-1, ...), so repeats do not collide in the list.
                        string SkipFF08 = "FF08";
                        if (TagIDLength != 4)
                            SkipFF08 = string.Empty;

                        if (StringContains(SkipFF08, Tag))
                        {
                            if (CurrentCommon != Tag)
                                TagCount = 0;

                            CurrentCommon = Tag;
                            Tag = Tag + "-" + TagCount.ToString();
                            TagCount++;
                        }
                        // An empty prefix stores the bare tag.
                        if (Prefix.Length > 0)
                        {
                            TLVList.Add(Prefix + "-" + Tag, Length);
                        }
                        else
                        {
                            TLVList.Add(Tag, Length);
                        }

                    }
                    catch (Exception exc)
                    {
                        // Duplicate keys are swallowed here, so the first value wins.
                        Debugging.BreakHere("CommonFunctions", "TLVTags", exc.Message);
                        Console.WriteLine("Error: " + exc.Message);
                    }
                } while (n < Data.Length);
            }
            catch (Exception exc)
            {
                Debugging.BreakHere("CommonFunctions", "TLVTags", exc.Message);
                throw;
            }

            return TLVList;
        }

        /// <summary>
        /// Convert Western chars from from ASCII7 to ASCII8.
        /// </summary>
        /// <param name="Data">Data.</param>
        /// <returns></returns>
        public static string ConvertASCII(string Data)
        {
            char a = System.Convert.ToChar(0x5d);
            Data.ToCharArray();
            a = System.Convert.ToChar(0x3f);
            // Every '?' (0x3F) becomes 'ä'. Nothing else changes.
            Data = Data.Replace(a, 'ä');

            return Data;
        }
    }
}
