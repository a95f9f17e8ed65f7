/*
 * Turns raw terminal frames into readable text for logs and display grids. Each frame is an
 * 11-byte header followed by its payload. The header holds a 2-byte command, a 2-byte sequence id,
 * a 2-byte block id, a signed status byte and a 4-byte payload length. RecognizeData builds one
 * string for every frame in the range, while RecognizeDataDT splits a frame into three ref strings
 * for a table row. Both send the payload to RecognizeReturnedTLVs when the command is 1 and to
 * RecognizeTLVList otherwise. CommandName must run before either decoder, because it sets the flag
 * that picks ASCII or hex for list values.
 */
using System;
using System.Text;
using fi.zenleren.EMVLumoErrors;

namespace fi.zenleren.EMVLumoUtil
{
    /// <summary>
    /// Decodes terminal frames into readable text for diagnostics. Every multi-byte field is
    /// big-endian on the wire, so on little-endian hosts the bytes are reversed before BitConverter
    /// reads them.
    /// </summary>
    public class SagemMessageRecognization
    {
        /// <summary>
        /// Set by the command-name lookup and read by the TLV-list decoder, so a command must be
        /// named before its payload is decoded.
        /// </summary>
        private bool mboolIsEncoded;

        /// <summary>
        /// Does no setup. The encoding flag starts false, so list values print as hex until a
        /// command is named.
        /// </summary>
        public SagemMessageRecognization()
        {
        }

        //routine RECOGNIZES HUGE AMOUNT OF DATA UNTIL REACHING BLOCK -SIZE
        public string RecognizeData(ref byte[] data, int offset, int length)
        {
            // loopidx walks absolute positions in data. offset and length mark the window of
            // frames to decode, not the whole array, so positions are never rebased to zero here.
            var loopidx = offset;
            // All frames are appended back to back. Nothing separates the end of one frame's text
            // from the next frame's "Command:" prefix.
            var text1 = string.Empty;
            try
            {
                // The loop runs until offset + length. A header cut short near the end reads past
                // that bound, or throws when it reaches the end of the array.
                while (loopidx < (offset + length))
                {
                    ushort command;
                    ushort sequenceId;
                    ushort blockId;
                    short status;
                    // amount is signed, so a length field whose top bit is set reads as negative,
                    // and the payload step below is skipped.
                    int amount;
                    // Each big-endian field is read the same way. On little-endian hosts its bytes
                    // are copied in reverse into a scratch array, and on big-endian hosts
                    // BitConverter reads them in place.
                    if (BitConverter.IsLittleEndian)
                    {
                        // Big-endian example: bytes 0x00 0x26 give 38 once they are swapped.
                        var operateit = new byte[2];
                        operateit[0] = data[loopidx + 1];
                        operateit[1] = data[loopidx];
                        command = BitConverter.ToUInt16(operateit, 0);
                    }
                    else
                    {
                        command = BitConverter.ToUInt16(data, loopidx);
                    }
                    // This lookup also sets mboolIsEncoded for the payload decoder that runs after
                    // it.
                    text1 = text1 + "Command: \"" + CommandName(command) + "\"(Frame:" + command + ")";
                    // Each step past a field keeps loopidx on the next header field: 2 for the
                    // command, 2 for the sequence id, 2 for the block id, 1 for the status and 4
                    // for the length, 11 bytes in all.
                    loopidx += 2;
                    if (BitConverter.IsLittleEndian)
                    {
                        var operateit = new byte[2];
                        operateit[0] = data[loopidx + 1];
                        operateit[1] = data[loopidx];
                        sequenceId = BitConverter.ToUInt16(operateit, 0);
                    }
                    else
                    {
                        sequenceId = BitConverter.ToUInt16(data, loopidx);
                    }
                    text1 = text1 + ", SequenceID is \"" + sequenceId;
                    loopidx += 2;
                    if (BitConverter.IsLittleEndian)
                    {
                        var operateit = new byte[2];
                        operateit[0] = data[loopidx + 1];
                        operateit[1] = data[loopidx];
                        blockId = BitConverter.ToUInt16(operateit, 0);
                    }
                    else
                    {
                        blockId = BitConverter.ToUInt16(data, loopidx);
                    }
                    text1 = text1 + "\", BlockID is \"" + blockId;
                    loopidx += 2;
                    // The status byte is signed, so 0xFF..0xFC give the negative status names.
                    status = (sbyte)data[loopidx];
                    text1 = text1 + ", Status is \"" + StatusName(status);
                    // Status is a single byte, so the position advances by one, unlike the
                    // two-byte fields around it.
                    loopidx += 1;
                    if (BitConverter.IsLittleEndian)
                    {
                        var operateit = new byte[4];
                        operateit[0] = data[loopidx + 3];
                        operateit[1] = data[loopidx + 2];
                        operateit[2] = data[loopidx + 1];
                        operateit[3] = data[loopidx];
                        amount = BitConverter.ToInt32(operateit, 0);
                    }
                    else
                    {
                        amount = BitConverter.ToInt32(data, loopidx);
                    }
                    text1 = text1 + ", and Length is \"" + amount;
                    // loopidx now points at the first payload byte, 11 bytes past the start of
                    // this frame.
                    loopidx += 4;
                    if (amount > 0)
                    {
                        // A declared length larger than the bytes left is clipped to the remaining
                        // span. Example: with offset 0, length 20 and loopidx 11, a declared
                        // length of 50 becomes 9.
                        if (amount > length + offset - loopidx)
                        {
                            amount = length - (loopidx - offset);
                        }
                        // Copying the payload gives the decoders a zero-based buffer, so their
                        // positions start at 0 for every frame, whatever offset the frame had in
                        // data.
                        var payload = new byte[amount];
                        Array.Copy(data, loopidx, payload, 0, amount);
                        // Command 1 carries typed return TLVs, and every other command carries a
                        // generic TLV list.
                        if (command == 1)
                        {
                            // Return TLVs are appended directly, without the ", value is" prefix
                            // the list branch adds.
                            text1 += RecognizeReturnedTLVs(ref payload);
                        }
                        else
                        {
                            text1 = text1 + ", value is \"" + RecognizeTLVList(ref payload);
                        }
                        // A zero or negative length skips the payload, so the next header starts
                        // right after this one.
                        loopidx += amount;
                    }
                }
            }
            catch (Exception exception)
            {
                // Any index or argument error ends the whole loop, so frames after the failing one
                // are not decoded.
                Debugging.BreakHere("SagemMessageRecognization", "RecognizeDataDT", exception.Message);
            }
            // Returns the text built so far even when decoding stopped on an exception, so a frame
            // cut short yields a partial line.
            return text1;
        }

        //ROUTINE: RECOGNIZES DATA TABLE, USED TO SHOW DATA
        public void RecognizeDataDT(ref byte[] data, int offset, int length, ref string txtFrame,
            ref string txtCommand, ref string txtData)
        {
            // Walks frames exactly as RecognizeData does, but each frame overwrites the ref
            // strings. With several frames in the range, only the last frame's values remain.
            // txtData is set only when a frame has a payload, so otherwise it keeps the caller's
            // value or an earlier frame's.
            var loopidx = offset;
            try
            {
                while (loopidx < (offset + length))
                {
                    ushort command;
                    ushort sequenceId;
                    ushort blockId;
                    short status;
                    int amount;
                    if (BitConverter.IsLittleEndian)
                    {
                        var operateit = new byte[2];
                        operateit[0] = data[loopidx + 1];
                        operateit[1] = data[loopidx];
                        command = BitConverter.ToUInt16(operateit, 0);
                    }
                    else
                    {
                        command = BitConverter.ToUInt16(data, loopidx);
                    }
                    // txtCommand starts with the bare name, without the "Command: \"" prefix that
                    // RecognizeData uses. The call still sets the encoding flag that the payload
                    // decoder reads below.
                    txtCommand = CommandName(command) + "\"(Frame:" + command + ")";
                    loopidx += 2;
                    if (BitConverter.IsLittleEndian)
                    {
                        var operateit = new byte[2];
                        operateit[0] = data[loopidx + 1];
                        operateit[1] = data[loopidx];
                        sequenceId = BitConverter.ToUInt16(operateit, 0);
                    }
                    else
                    {
                        sequenceId = BitConverter.ToUInt16(data, loopidx);
                    }
                    // txtFrame is rebuilt from scratch for each frame with sequence, block and
                    // status.
                    txtFrame = "SequenceID:  \"" + sequenceId;
                    loopidx += 2;
                    if (BitConverter.IsLittleEndian)
                    {
                        var operateit = new byte[2];
                        operateit[0] = data[loopidx + 1];
                        operateit[1] = data[loopidx];
                        blockId = BitConverter.ToUInt16(operateit, 0);
                    }
                    else
                    {
                        blockId = BitConverter.ToUInt16(data, loopidx);
                    }
                    txtFrame = txtFrame + "\", BlockID is \"" + blockId;
                    loopidx += 2;
                    status = (sbyte)data[loopidx];
                    txtFrame = txtFrame + ", Status is \"" + StatusName(status);
                    loopidx += 1;
                    if (BitConverter.IsLittleEndian)
                    {
                        var operateit = new byte[4];
                        operateit[0] = data[loopidx + 3];
                        operateit[1] = data[loopidx + 2];
                        operateit[2] = data[loopidx + 1];
                        operateit[3] = data[loopidx];
                        amount = BitConverter.ToInt32(operateit, 0);
                    }
                    else
                    {
                        amount = BitConverter.ToInt32(data, loopidx);
                    }
                    // The length field is read to find and clip the payload, but it is never
                    // written into any of the output strings.
                    loopidx += 4;
                    if (amount > 0)
                    {
                        if (amount > length + offset - loopidx)
                        {
                            amount = length - (loopidx - offset);
                        }
                        var payload = new byte[amount];
                        Array.Copy(data, loopidx, payload, 0, amount);
                        if (command == 1)
                        {
                            txtData = RecognizeReturnedTLVs(ref payload);
                        }
                        else
                        {
                            txtData = RecognizeTLVList(ref payload);
                        }
                        loopidx += amount;
                    }
                }
            }
            catch (Exception exception)
            {
                // After a failure, the ref strings hold whatever the last completed assignments
                // set, which may mix fields from two frames.
                Debugging.BreakHere("SagemMessageRecognization", "RecognizeDataDT", exception.Message);
            }
        }

        //ROUTINE RECOGNIZES: Tag-ja komennot
        private string CommandName(ushort data)
        {
            // The flag is reset first, so only commands 4 and 38 switch the list decoder to ASCII,
            // and every other code leaves it on hex. For example, 38 returns FILE_SEND_BATCH with
            // the flag set, and 2 returns HOST_RESULT with it cleared.
            mboolIsEncoded = false;
            switch (data)
            {
                case 1:
                    return "HOST_TAGS";
                case 2:
                    return "HOST_RESULT";
                case 3:
                    return "TERMINAL_STOP_APPLICATION";
                case 4:
                    mboolIsEncoded = true;
                    return "TERMINAL_RESULT";
                case 5:
                    return "USER_EDIT_STRING";
                case 6:
                    return "LANGUAGE_INFO";
                case 7:
                    return "DISPLAY_WAITING";
                case 8:
                    return "CURRENT_LANGUAGE";
                case 9:
                    return "PRINT_RECEIPT";
                case 10:
                    return "KEYFLAG";
                case 11:
                    return "SET_LANGUAGE";
                case 12:
                    return "GET_CARDDATA";
                case 13:
                    return "APP_CARD_MANAGER";
                case 14:
                    return "TERMINAL_IDLE";
                case 15:
                    return "LAUNCH_REFERRAL";
                case 16:
                    return "REQUEST_PIN";
                case 17:
                    return "CONFIRM_AMOUNT";
                case 18:
                    return "GENERATE_TC";
                case 19:
                    return "APP_FINALIZE";
                case 20:
                    return "FILE_SEND_ARC";
                case 21:
                    return "GENERATE_ARPC";
                case 22:
                    return "FILE_WRITE";
                case 23:
                    return "FILE_READ";
                case 24:
                    return "GET_DIRECTORY";
                case 25:
                    return "CREATE_TRANSDATA";
                case 26:
                    return "TRANS_SEND_1ST";
                case 27:
                    return "TRANS_CONTINUE";
                case 28:
                    return "REMOVE_TRANSDATA";
                case 29:
                    return "GET_LAST_TRANSDATA";
                case 30:
                    return "EMV_MAINT";
                case 31:
                    return "START_APP";
                case 32:
                    return "CONFIRM_CANCEL";
                case 33:
                    return "CONFIRM_BLOCKED";
                case 34:
                    return "MANUAL_ENTRY";
                case 35:
                    return "START_APP_CFM";
                case 36:
                    return "GET_DATETIME";
                case 37:
                    return "SET_DATETIME";
                case 38:
                    mboolIsEncoded = true;
                    return "FILE_SEND_BATCH";
                case 39:
                    return "FILE_SEND_COLLATED";
                case 65535:
                    return "CMD_NULL";
                default:
                    // Unknown codes return the prefix followed by the decimal code with no space,
                    // so 40 gives "Unknown Tag40".
                    return "Unknown Tag" + data;
            }
        }

        //ROUTINE RECOGNIZES: Statukset
        private string StatusName(short data)
        {
            // Receives the sign-extended status byte, so values range from -128 to 127, and only
            // -4 through 4 have names.
            switch (data)
            {
                case -4:
                    return "SAGEM_EMV_ABORT";
                case -3:
                    return "SAGEM_EMV_TIMEOUT";
                case -2:
                    return "SAGEM_EMV_CANCELED";
                case -1:
                    return "SAGEM_EMV_ERROR";
                case 0:
                    return "SAGEM_EMV_OK";
                case 1:
                    return "SAGEM_EMV_CONTINUE";
                case 2:
                    return "SAGEM_EMV_DECLINED";
                case 3:
                    return "SAGEM_EMV_ONLINE_REQUEST";
                case 4:
                    return "SAGEM_EMV_APPROVED";
                default:
                    // Other values reuse the same "Unknown Tag" prefix as CommandName. Byte 0x80,
                    // for example, arrives as -128 and gives "Unknown Tag-128".
                    return "Unknown Tag" + data;
            }
        }

        //ROUTINE RECOGNIZES: List of TLVs
        private string RecognizeTLVList(ref byte[] data)
        {
            // Each entry is a 4-byte type, a 4-byte length and the value, all big-endian. Entries
            // are written one after another, each ending with ",\n".
            var text1 = string.Empty;
            var pos = 0;
            // The type is only printed. It never decides how the value is shown, since that choice
            // comes from mboolIsEncoded alone.
            int type;
            var length = 0;
            try
            {
                // A trailing fragment shorter than the 8-byte entry header throws on its index
                // read. The catch then ends the list and keeps the entries already appended.
                while (pos < data.Length)
                {
                    if (BitConverter.IsLittleEndian)
                    {
                        var array = new byte[4];
                        array[0] = data[pos + 3];
                        array[1] = data[pos + 2];
                        array[2] = data[pos + 1];
                        array[3] = data[pos];
                        type = BitConverter.ToInt32(array, 0);
                    }
                    else
                    {
                        type = BitConverter.ToInt32(data, pos);
                    }
                    text1 = text1 + "Type is \"" + type;
                    pos += 4;
                    if (BitConverter.IsLittleEndian)
                    {
                        var array = new byte[4];
                        array[0] = data[pos + 3];
                        array[1] = data[pos + 2];
                        array[2] = data[pos + 1];
                        array[3] = data[pos];
                        length = BitConverter.ToInt32(array, 0);
                    }
                    else
                    {
                        length = BitConverter.ToInt32(data, pos);
                    }
                    text1 = text1 + " And Length is \"" + length;
                    pos += 4;
                    // A zero or negative length advances only past the 8-byte header and prints no
                    // value.
                    if (length > 0)
                    {
                        // Clips an overlong value to the bytes left, so the last entry is shown
                        // truncated instead of throwing.
                        if (length > data.Length - pos)
                        {
                            // Example: a 10-byte list whose first entry declares length 5 has only
                            // 2 value bytes after its header, so those 2 bytes are shown and pos
                            // reaches the end.
                            length = data.Length - pos;
                        }
                        Encoding ascii = Encoding.ASCII;
                        // ASCII text is used for commands 4 and 38. Otherwise the value shows as
                        // hyphen-separated hex pairs from BitConverter.ToString, so bytes 0x01
                        // 0xAB appear as 01-AB.
                        if (mboolIsEncoded)
                        {
                            text1 = text1 + ", value is \"" + ascii.GetString(data, pos, length);
                        }
                        else
                        {
                            text1 = text1 + ", value is \"" + BitConverter.ToString(data, pos, length);
                        }
                        pos += length;
                    }
                    text1 += ",\n";
                }
            }
            catch (Exception exception)
            {
                // Returns the entries decoded before the failure, not an empty string.
                Debugging.BreakHere("SagemMessageRecognization", "RecognizeData_TLVList", exception.Message);
            }
            return text1;
        }

        //ROUTINE RECOGNIZES: returnien TLVs
        private string RecognizeReturnedTLVs(ref byte[] data)
        {
            // Entries share the list layout of type, length and value, but here the type decides
            // how the value is read. Types 0 and 3 are read as ASCII text, type 1 as a 32-bit
            // unsigned number, and type 2 as a 16-bit flag shown as NO or YES. mboolIsEncoded
            // plays no part.
            var text1 = string.Empty;
            var pos = 0;
            int type;
            int length;
            var encoding = Encoding.ASCII;
            try
            {
                while (pos < data.Length)
                {
                    if (BitConverter.IsLittleEndian)
                    {
                        var array = new byte[4];
                        array[0] = data[pos + 3];
                        array[1] = data[pos + 2];
                        array[2] = data[pos + 1];
                        array[3] = data[pos];
                        type = BitConverter.ToInt32(array, 0);
                    }
                    else
                    {
                        type = BitConverter.ToInt32(data, pos);
                    }
                    switch (type)
                    {
                        case 0:
                            text1 += "STRING";
                            break;
                        case 1:
                            text1 += "U_DWORD";
                            break;
                        case 2:
                            text1 += "U_WORD";
                            break;
                        case 3:
                            text1 += "BINATY";
                            break;
                        // Unknown types are only reported, and the entry is still skipped by its
                        // declared length.
                        default:
                            Debugging.BreakHere("SagemMessageRecognization", "recognizeReturnedTLVs",
                                "Unknown type:" + type);
                            break;
                    }
                    pos += 4;
                    if (BitConverter.IsLittleEndian)
                    {
                        var array = new byte[4];
                        array[0] = data[pos + 3];
                        array[1] = data[pos + 2];
                        array[2] = data[pos + 1];
                        array[3] = data[pos];
                        length = BitConverter.ToInt32(array, 0);
                    }
                    else
                    {
                        length = BitConverter.ToInt32(data, pos);
                    }
                    // Each entry prints as the type name, then the declared length in the
                    // "(Frame:" slot, then ",TLVTag:" and the value.
                    text1 = text1 + "\"(Frame:" + length + "),TLVTag:";
                    pos += 4;
                    // Unlike the list decoder, the length is not clipped here, so an overlong
                    // value throws and ends decoding.
                    if (length > 0)
                    {
                        switch (type)
                        {
                            case 0:
                            case 3:
                                text1 = text1 + encoding.GetString(data, pos, length) + " => ";
                                break;
                            case 1:
                                uint dwordValue;
                                // Type 1 reads 4 bytes and type 2 reads 2, whatever the declared length.
                                if (BitConverter.IsLittleEndian)
                                {
                                    var array = new byte[4];
                                    array[0] = data[pos + 3];
                                    array[1] = data[pos + 2];
                                    array[2] = data[pos + 1];
                                    array[3] = data[pos];
                                    dwordValue = BitConverter.ToUInt32(array, 0);
                                }
                                else
                                {
                                    dwordValue = BitConverter.ToUInt32(data, pos);
                                }
                                // Example: value bytes 00 00 01 00 print as 256.
                                text1 += dwordValue;
                                break;
                            case 2:
                                ushort wordValue;
                                if (BitConverter.IsLittleEndian)
                                {
                                    var array = new byte[2];
                                    array[0] = data[pos + 1];
                                    array[1] = data[pos];
                                    wordValue = BitConverter.ToUInt16(array, 0);
                                }
                                else
                                {
                                    wordValue = BitConverter.ToUInt16(data, pos);
                                }
                                // Any nonzero word counts as YES, so 00 01 and 01 00 both print
                                // YES.
                                if (wordValue == 0)
                                {
                                    text1 += "NO";
                                }
                                else
                                {
                                    text1 += "YES";
                                }
                                break;
                            default:
                                Debugging.BreakHere("SagemMessageRecognization", "recognizeReturnedTLVs",
                                    "Unknown type:" + type);
                                break;
                        }
                        // Advancing by the declared length, not by the 4 or 2 bytes read, keeps
                        // the next entry aligned with the declared layout whatever the type.
                        pos += length;
                    }
                    text1 += ",\n";
                }
            }
            catch (Exception exception)
            {
                // A failure keeps the entries already appended and stops decoding.
                Debugging.BreakHere("SagemMessageRecognization", "recognizeReturnedTLVs", exception.Message);
            }
            return text1;
        }
    }
}
