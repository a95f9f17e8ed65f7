using System;
using System.Collections;
using System.IO;
using fi.zenleren.EMVLumoUtil;
using fi.zenleren.EMVLumoUtil.BerTlv;
using Xunit;

namespace LumoTests
{
    /// <summary>
    /// The utilities' TLV and ISO 8583 parsers and file writes, on data as a terminal gives it.
    /// </summary>
    public class UtilTests
    {
        [Fact]
        public void BerTlvBufferWithOneAndTwoByteTagsIsParsed()
        {
            // 82 (AIP) is one byte though its top bit is set; 5F2A is two though it is not.
            ber_tlv_item items = new ber_tlv_parser().ParseBerTlvBuffer(new byte[] { 0x82, 0x02, 0x19, 0x80, 0x5F, 0x2A, 0x02, 0x09, 0x78 });
            Assert.Equal(0x82u, items.tag);
            Assert.Equal(new byte[] { 0x19, 0x80 }, items.data);
            Assert.Equal(0x5F2Au, items.next.tag);
            Assert.Equal(new byte[] { 0x09, 0x78 }, items.next.data);
        }

        [Fact]
        public void BerTlvTextGivesLongValuesAndTagsOnlyWhereItemsStart()
        {
            string longValue = new string('1', 256);
            SortedList tags = CommonFunctions.BerTLVTags("9F108180" + longValue + "5A0412345678");
            Assert.Equal(longValue, tags["9F10"]);
            Assert.Equal("12345678", tags["5A"]);
            // An amount of 82.00 holds the digits of tag 82.
            Assert.Equal("5C00", CommonFunctions.BerTLVTag("82", "9F0206000000008200" + "82025C00"));
        }

        [Fact]
        public void IsoMessageWithOnlyThePrimaryBitmapIsRead()
        {
            Assert.Null(Record.Exception(() => CommonFunctions.PresentFieldValues("0200" + "0000000000000000")));
        }

        [Fact]
        public void WritingFewerBytesLeavesOnlyThem()
        {
            string path = Path.GetTempFileName();
            FileIOEx.WriteAllBytes(path, new byte[] { 1, 2, 3, 4, 5 });
            FileIOEx.WriteAllBytes(path, new byte[] { 9 });
            Assert.Equal(new byte[] { 9 }, File.ReadAllBytes(path));
            File.Delete(path);
        }
    }
}
