using System.Collections.Generic;
using TsReader_SDK.Stubs;
using Xunit;

namespace TsReader_SDK.Tests
{
    // Each test drives a fresh reader stand-in (stubs/) on its own pseudo-terminal, as a user drives a reader.
    [Collection("Local time zone")]
    public class TsReaderTests : System.IDisposable
    {
        public TsReaderTests()
        {
            // The record list is copied because DelAllRecords makes the device clear its list.
            // Clearing the copy leaves the static _records whole for the next test's device.
            _device = new ReaderDevice(new List<byte[]>(_records), new byte[] { 2, 5 });
            // Start returns the slave path of the new pseudo-terminal, which the reader opens like
            // a serial port.
            Assert.Equal(0, _reader.Open(_device.Start()));
        }

        public void Dispose()
        {
            _reader.Close();
        }

        [Fact]
        public void OpenAndClose()
        {
            _reader.Close();
            // Once the reader is closed, a command throws IOException instead of returning a
            // status.
            Assert.Throws<System.IO.IOException>(() => _reader.ResetReader(0xFF));
            // A port path that does not exist gives -1 from Open, not an exception.
            Assert.Equal(-1, new TsReader().Open("/dev/no-such-port"));
        }

        [Fact]
        public void SetParameterThenGetIt()
        {
            byte value = 0;
            Assert.Equal(0, _reader.SetParameter(0x10, 0x5A));
            Assert.Equal(0, _reader.GetParameter(0x10, ref value));
            Assert.Equal(0x5A, value);
            // Parameter 0x11 was never set, so it reads back 0. This proves that 0x5A went only to
            // 0x10.
            Assert.Equal(0, _reader.GetParameter(0x11, ref value));
            Assert.Equal(0, value);
        }

        [Fact]
        public void SetReaderTime()
        {
            System.DateTime time = new System.DateTime(2026, 12, 18, 10, 20, 30);
            Assert.Equal(0, _reader.SetReaderTime(time));
            // The clock travels as a two-digit year and whole seconds: 2026 goes out as 26 and
            // comes back as 2000 + 26. A time with milliseconds would not compare equal here.
            Assert.Equal(time, _device.Clock);
        }

        [Fact]
        public void GetFirmVersion()
        {
            byte[] version = new byte[2];
            Assert.Equal(0, _reader.GetFirmVersion(ref version));
            Assert.Equal(new byte[] { 2, 5 }, version);
        }

        [Fact]
        public void ResetReader()
        {
            Assert.Equal(0, _reader.ResetReader(0xFF));
            // One call to ResetReader with 0xFF must reach the device exactly once.
            Assert.Equal(1, _device.Resets);
        }

        [Fact]
        public void GetRecordCnt()
        {
            int cnt = 0;
            Assert.Equal(0, _reader.GetRecordCnt(ref cnt));
            Assert.Equal(3, cnt);
        }

        [Fact]
        public void GetRecordsFromOffset()
        {
            int cnt = 0;
            byte[] dat = new byte[256];
            // Reading from offset 1 skips the first record and returns the other two. They are
            // laid end to end in dat, 16 bytes each, so record 1 is at 0..16 and record 2 is at
            // 16..32.
            Assert.Equal(0, _reader.GetRecords(1, ref cnt, ref dat));
            Assert.Equal(2, cnt);
            Assert.Equal(_records[1], dat[0..16]);
            Assert.Equal(_records[2], dat[16..32]);
        }

        [Fact]
        public void GetRecordsAsTags()
        {
            int cnt = 0;
            TsTag[] tags = new TsTag[10];
            Assert.Equal(0, _reader.GetRecordsAsTags(0, ref cnt, ref tags));
            Assert.Equal(3, cnt);
            // The time stamps are the big-endian last four record bytes. For example, 0x6955B900 =
            // 1767225600, which _AssertTag compares as local time.
            _AssertTag("FDXB", "250", "012345678901", 1767225600, tags[0]);
            _AssertTag("HDX", "528", "000123456789", 1768000000, tags[1]);
            _AssertTag("FDXA", "000", "0123456789", 1769000000, tags[2]);
        }

        [Fact]
        public void DelAllRecords()
        {
            // cnt starts at -1, so a final 0 shows that GetRecordCnt really wrote it.
            int cnt = -1;
            Assert.Equal(0, _reader.DelAllRecords());
            Assert.Equal(0, _reader.GetRecordCnt(ref cnt));
            Assert.Equal(0, cnt);
        }

        [Fact]
        public void KillMcuThenUpgrade()
        {
            int status = -1;
            byte[] file = new byte[] { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10 };
            Assert.Equal(0, _reader.KillerMcu(ref status));
            Assert.Equal(0, _reader.DrfUpgradeStart(file.Length, ref status));
            Assert.Equal(0, _reader.DrfUpgradeData(file, 0, 6, ref status));
            // The two chunks, 6 + 4 bytes, add up to the 10 announced by DrfUpgradeStart.
            // DrfUpgradeEnd succeeds only when these counts match.
            Assert.Equal(0, _reader.DrfUpgradeData(file, 6, 4, ref status));
            Assert.Equal(0, _reader.DrfUpgradeEnd(ref status));

            // A second start drops the bytes sent so far. Only 6 of 10 bytes follow, so the end
            // reports failure.
            Assert.Equal(0, _reader.DrfUpgradeStart(file.Length, ref status));
            Assert.Equal(0, _reader.DrfUpgradeData(file, 0, 6, ref status));
            Assert.NotEqual(0, _reader.DrfUpgradeEnd(ref status));
        }

        private static void _AssertTag(string type, string countryCode, string tid, long timestamp, TsTag tag)
        {
            Assert.Equal(type, tag.Type);
            Assert.Equal(countryCode, tag.CountryCode);
            Assert.Equal(tid, tag.Tid);
            // FromUnixTimeSeconds(...).LocalDateTime gives the expected time in the machine's
            // zone, the same zone the reader's conversion uses.
            Assert.Equal(System.DateTimeOffset.FromUnixTimeSeconds(timestamp).LocalDateTime, tag.Time);
        }

        // FDX-B 250 012345678901, HDX 528 000123456789, FDX-A 0123456789; Unix time stamps in bytes 12 to 15
        private static readonly byte[][] _records = new byte[][]
        {
            System.Convert.FromHexString("00351CDCDF823E0000000000" + "6955B900"),
            System.Convert.FromHexString("0100008400075BCD15000000" + "69618A00"),
            System.Convert.FromHexString("020123456789000000000000" + "6970CC40"),
        };

        private readonly TsReader _reader = new TsReader();
        private readonly ReaderDevice _device;
    }
}
