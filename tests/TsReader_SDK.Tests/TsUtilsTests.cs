/*
 * Checks TsUtils directly. It runs the three record decoders on hand-built 16-byte records and
 * formats bytes as hex. It also converts Unix time stamps to local time, once with TZ switched to
 * a zone with summer time. Because that switch changes process-wide time-zone state, the class
 * sits in the "Local time zone" collection with TsReaderTests.
 */
using Xunit;

namespace TsReader_SDK.Tests
{
    [Collection("Local time zone")]
    public class TsUtilsTests
    {
        // Each record is read from the second one of a buffer, as GetRecordsAsTags does (offset 17).
        [Theory]
        [InlineData("00FFFFFFFFFFFF000000000000000064", "FDXB", "1023", "274877906943")]
        [InlineData("0100003E82DFDC1C3500000000000064", "HDX", "250", "012345678901")]
        [InlineData("02ABCDEF0123000000000000" + "00000064", "FDXA", "000", "ABCDEF0123")]
        public void DataCombineDecodesRecord(string record, string type, string countryCode, string tid)
        {
            // Sixteen zero bytes come before the record, so its type byte lands at index 16 and
            // the decoder starts at 17. Every record ends in 00000064, which is 100, the time
            // stamp expected at the end. The HDX record carries the 8 bytes of the FDX-B record
            // 250 012345678901 used in TsReaderTests, in reverse order.
            byte[] dat = System.Convert.FromHexString("00000000000000000000000000000000" + record);
            string actualType = "";
            string actualCountryCode = "";
            string actualTid = "";
            long timestamp = 0;

            // Type byte 0x00 picks FDX-B and 0x01 picks HDX. Any other value falls through to
            // FDX-A.
            if (dat[16] == 0x00)
                TsUtils.FDXB_DataCombine(dat, 17, ref actualType, ref actualCountryCode, ref actualTid, ref timestamp);
            else if (dat[16] == 0x01)
                TsUtils.HDX_DataCombine(dat, 17, ref actualType, ref actualCountryCode, ref actualTid, ref timestamp);
            else
                TsUtils.FDXA_DataCombine(dat, 17, ref actualType, ref actualCountryCode, ref actualTid, ref timestamp);

            Assert.Equal(type, actualType);
            Assert.Equal(countryCode, actualCountryCode);
            Assert.Equal(tid, actualTid);
            Assert.Equal(100, timestamp);
        }

        [Fact]
        public void BytesAsReadableString()
        {
            Assert.Equal("0A FF 00 5C", TsUtils.BytesAsReadableString(new byte[] { 0x0A, 0xFF, 0x00, 0x5C }));
            // Each byte becomes two upper-case hex digits, joined by single spaces with no
            // trailing space. An empty array gives an empty string.
            Assert.Equal("", TsUtils.BytesAsReadableString(new byte[0]));
        }

        [Fact]
        public void UnixTimestampToDateTime()
        {
            Assert.Equal(System.DateTimeOffset.FromUnixTimeSeconds(0).LocalDateTime, TsUtils.UnixTimestampToDateTime(0));
            // int.MaxValue is the largest signed 32-bit time stamp.
            Assert.Equal(System.DateTimeOffset.FromUnixTimeSeconds(int.MaxValue).LocalDateTime, TsUtils.UnixTimestampToDateTime(int.MaxValue));

            // A summer time stamp in a zone with summer time: 2026-07-01 12:00:00 UTC is 14:00 in Berlin.
            string zone = System.Environment.GetEnvironmentVariable("TZ");
            // TZ is saved before the try so that the finally block can put it back. Setting it
            // back to null removes the variable if it was not set before. ClearCachedData is
            // needed after each change because TimeZoneInfo.Local is cached.
            try
            {
                System.Environment.SetEnvironmentVariable("TZ", "Europe/Berlin");
                System.TimeZoneInfo.ClearCachedData();
                Assert.Equal(new System.DateTime(2026, 7, 1, 14, 0, 0), TsUtils.UnixTimestampToDateTime(1782907200));
            }
            finally
            {
                System.Environment.SetEnvironmentVariable("TZ", zone);
                System.TimeZoneInfo.ClearCachedData();
            }
        }
    }
}
