/*
 * Talks to a reader over one serial port using request and reply frames. Open must succeed first.
 * Each command method builds a frame of 0x0A, an address byte, a length byte counting the bytes
 * after it, a per-method code, any payload and a checksum slot, and passes it to _SendAndRcv,
 * which fills in the checksum, writes the frame and collects a reply that starts with 0x0B.
 * Methods return 0 or a reply status byte on success and -1 on a short or wrongly headed reply,
 * while port errors surface as exceptions. GetRecordsAsTags layers the TsUtils decoders over
 * GetRecords.
 */
using System.IO;
using System.IO.Ports;

namespace TsReader_SDK
{
    public class TsReader
    {
        /// <summary>
        /// Sets the 3000 ms read and write timeouts before opening; on failure the exception is
        /// logged and -1 is returned instead of thrown.
        /// </summary>
        public int Open(string port, int baudRate = 115200)
        {
            _serialPort.PortName = port;
            _serialPort.BaudRate = baudRate;
            _serialPort.ReadTimeout = 3000;
            _serialPort.WriteTimeout = 3000;

            try
            {
                _serialPort.Open();
                return 0;
            }
            catch (System.Exception ex)
            {
                _logger.E("Open.Error=>" + ex);
                return -1;
            }
        }

        public void Close()
        {
            // The IsOpen check makes Close harmless before Open or when called twice.
            if (_serialPort.IsOpen)
                _serialPort.Close();
        }

        public int SetParameter(byte par_addr, byte par_value)
        {
            // The address goes in byte 5 and the value in byte 6, and byte 7 is the checksum.
            // Reply byte 3 is returned when the reply is longer than 3 bytes, without checking its
            // first byte.
            byte[] cmd = new byte[] { 0x0A, 0xFF, 0x05, 0x23, 0x00, 0x00, 0x00, 0x00 };
            cmd[5] = par_addr;
            cmd[6] = par_value;

            byte[] result = _SendAndRcv(cmd);
            return result.Length > 3 ? result[3] : -1;
        }

        public int GetParameter(byte par_addr, ref byte par_value)
        {
            // Reads the value from reply byte 4; par_value is left untouched when -1 is returned.
            byte[] cmd = new byte[] { 0x0A, 0xFF, 0x04, 0x24, 0x00, 0x00, 0x00 };
            cmd[5] = par_addr;

            byte[] result = _SendAndRcv(cmd);

            if (result.Length > 4)
            {
                par_value = result[4];
                return 0;
            }
            else
                return -1;
        }

        public int SetReaderTime(System.DateTime dateTime)
        {
            // Each date field takes one byte: the year as an offset from 2000 (2024 is sent as
            // 24), then month, day, hour, minute and second in bytes 5 to 9.
            byte[] cmd = new byte[] { 0x0A, 0xFF, 0x08, 0x20, 0, 0, 0, 0, 0, 0, 0 };
            cmd[4] = (byte)(dateTime.Year - 2000);
            cmd[5] = (byte)dateTime.Month;
            cmd[6] = (byte)dateTime.Day;
            cmd[7] = (byte)dateTime.Hour;
            cmd[8] = (byte)dateTime.Minute;
            cmd[9] = (byte)dateTime.Second;

            byte[] result = _SendAndRcv(cmd);
            return result.Length > 0 && result[0] == 0x0B ? 0 : -1;
        }

        public int GetFirmVersion(ref byte[] version)
        {
            byte[] cmd = new byte[] { 0x0A, 0xFF, 0x02, 0x22, 0x00 };

            byte[] result = _SendAndRcv(cmd);

            // version must already hold at least two elements.
            if (result.Length > 5 && result[0] == 0x0B)
            {
                version[0] = result[4];
                version[1] = result[5];
                return 0;
            }
            else
                return -1;
        }

        public int ResetReader(byte addr)
        {
            byte[] cmd = new byte[] { 0x0A, 0xFF, 0x02, 0x21, 0x00 };
            // The caller's address replaces the 0xFF used by every other command; the checksum is
            // computed later, so it covers this byte.
            cmd[1] = addr;
            byte[] result = _SendAndRcv(cmd);

            if (result.Length > 0 && result[0] == 0x0B)
                return 0;
            else
                return -1;
        }

        public int GetRecordCnt(ref int cnt)
        {
            byte[] cmd = new byte[] { 0x0A, 0xFF, 0x02, 0x40, 0x00 };

            byte[] result = _SendAndRcv(cmd);

            if (result.Length > 7 && result[0] == 0x0B)
            {
                // Big-endian count: reply bytes 00 00 01 2C give 300.
                cnt = (result[4] << 24) + (result[5] << 16) + (result[6] << 8) + result[7];
                return 0;
            }
            else
                return -1;
        }

        public int DelAllRecords()
        {
            byte[] cmd = new byte[] { 0x0A, 0xFF, 0x02, 0x42, 0x00 };

            byte[] result = _SendAndRcv(cmd);

            if (result.Length > 0 && result[0] == 0x0B)
                return 0;
            else
                return -1;
        }

        /// <summary>
        /// offsetCnt is sent big-endian in bytes 4 to 7. Reply byte 4 is the record count and each
        /// record is 16 bytes from reply byte 5 onward; Array.Copy throws if the reply or dat holds
        /// fewer than cnt*16 of them.
        /// </summary>
        public int GetRecords(int offsetCnt, ref int cnt, ref byte[] dat)
        {
            byte[] cmd = new byte[] { 0x0A, 0xFF, 0x07, 0x41, 0x00, 0x00, 0x00, 0x00, 0x0A, 0x00 };
            cmd[4] = (byte)(offsetCnt >> 24);
            cmd[5] = (byte)(offsetCnt >> 16);
            cmd[6] = (byte)(offsetCnt >> 8);
            cmd[7] = (byte)offsetCnt;

            byte[] result = _SendAndRcv(cmd);

            if (result.Length > 4 && result[0] == 0x0B)
            {
                cnt = result[4];

                if (cnt > 0)
                    System.Array.Copy(result, 5, dat, 0, (cnt * 16));

                return 0;
            }
            else
                return -1;
        }

        public int GetRecordsAsTags(int offsetCnt, ref int cnt, ref TsTag[] tags)
        {
            // A 256-byte buffer holds at most 16 records, and tags must have at least cnt slots.
            byte[] data = new byte[256];
            if (GetRecords(offsetCnt, ref cnt, ref data) != -1)
            {
                for (int i = 0; i < cnt; ++i)
                {
                    string type = "";
                    string countryCode = "";
                    string tid = "";
                    long t = 0;

                    // Record i spans data[16*i] to data[16*i+15]; its first byte picks the decoder
                    // and offset points just past it, so record 2 has its type at data[32] and
                    // offset 33.
                    int offset = ((16 * i) + 1);

                    if (data[offset - 1] == 0x01)
                    {
                        // HDX
                        TsUtils.HDX_DataCombine(data, offset, ref type, ref countryCode, ref tid, ref t);
                    }
                    else if (data[offset - 1] == 0x00)
                    {
                        // FDXB
                        TsUtils.FDXB_DataCombine(data, offset, ref type, ref countryCode, ref tid, ref t);
                    }
                    else if (data[offset - 1] == 0x02)
                    {
                        // FDXA
                        TsUtils.FDXA_DataCombine(data, offset, ref type, ref countryCode, ref tid, ref t);
                    }

                    // A type byte other than 0, 1 or 2 still yields a tag, with empty strings and
                    // the local time of timestamp 0.
                    tags[i] = new TsTag()
                    {
                        Type = type,
                        CountryCode = countryCode,
                        Tid = tid,
                        Time = TsUtils.UnixTimestampToDateTime(t),
                    };
                }
                return 0;
            }
            return -1;
        }

        public int KillerMcu(ref int status)
        {
            byte[] cmd = new byte[] { 0x0A, 0xFF, 0x04, 0x34, 0x55, 0xAA, 0x00 };

            byte[] result = _SendAndRcv(cmd);

            if (result.Length > 3 && result[0] == 0x0B)
            {
                // The reply's status byte is both stored and returned, so success gives 0 to 255
                // and -1 is reserved for a bad reply.
                status = result[3];
                return status;
            }
            else
                return -1;
        }

        public int DrfUpgradeStart(int fileLength, ref int status)
        {
            // fileLength is sent big-endian in bytes 4 to 7.
            byte[] cmd = new byte[] { 0x0A, 0xFF, 0x06, 0x31, 0x00, 0x00, 0x00, 0x00, 0x00 };
            cmd[7] = (byte)(fileLength);
            cmd[6] = (byte)(fileLength >> 8);
            cmd[5] = (byte)(fileLength >> 16);
            cmd[4] = (byte)(fileLength >> 24);

            byte[] result = _SendAndRcv(cmd);

            if (result.Length > 3 && result[0] == 0x0B)
            {
                status = result[3];
                return status;
            }
            else
                return -1;
        }

        public int DrfUpgradeData(byte[] dat, int offset, int len, ref int status)
        {
            // The frame is len + 5 bytes: header, 0xFF, len + 2, 0x32, the len bytes taken from
            // dat at offset, then the checksum slot; the one-byte length field only fits len up to
            // 253.
            byte[] cmd = new byte[len + 5];
            System.Array.Copy(dat, offset, cmd, 4, len);
            cmd[0] = 0x0A;
            cmd[1] = 0xFF;
            cmd[2] = (byte)(len + 2);
            cmd[3] = 0x32;

            byte[] result = _SendAndRcv(cmd);

            if (result.Length > 3 && result[0] == 0x0B)
            {
                status = result[3];
                return status;
            }
            else
                return -1;
        }

        public int DrfUpgradeEnd(ref int status)
        {
            byte[] cmd = new byte[] { 0x0A, 0xFF, 0x02, 0x33, 0x00 };
            byte[] result = _SendAndRcv(cmd);

            if (result.Length > 3 && result[0] == 0x0B)
            {
                status = result[3];
                return status;
            }
            else
                return -1;
        }

        private byte[] _SendAndRcv(byte[] command)
        {
            try
            {
                if (!_serialPort.IsOpen)
                    throw new IOException("not open");

                // Stale bytes are dropped so that the reply read below belongs to this command.
                _serialPort.DiscardInBuffer();
                _serialPort.DiscardOutBuffer();

                // The last byte becomes the two's complement of the byte sum of the others, so the
                // frame sums to 0 mod 256: 0A FF 02 22 sums to 0x2D, giving 0xD3.
                int lastIdx = command.Length - 1;
                command[lastIdx] = 0;
                for (int i = 0; i < lastIdx; ++i)
                    command[lastIdx] += command[i];
                command[lastIdx] = (byte)((~command[lastIdx] + 1));

                _logger.D($"_SendAndRcv.command=> len={command.Length}, {TsUtils.BytesAsReadableString(command)}");
                _serialPort.Write(command, 0, command.Length);

                System.Collections.Generic.List<byte> rv = new System.Collections.Generic.List<byte>();

                byte[] data = new byte[16];
                int repeat = 0;
                // Reads up to 16 bytes at a time until the data starts with 0x0B and holds rv[2] +
                // 3 bytes. Each empty read sleeps 10 ms, and more than 20 empty reads in a row
                // return whatever has arrived.
                do
                {
                    int len = _serialPort.Read(data, 0, data.Length);
                    if (len > 0)
                    {
                        repeat = 0;
                        for (int i = 0; i < len; ++i)
                            rv.Add(data[i]);
                    }
                    else
                    {
                        if (repeat > 20)
                            break;
                        repeat += 1;
                        System.Threading.Thread.Sleep(10);
                    }
                }
                while (!(rv.Count > 3 && rv[0] == 0x0B && rv.Count >= (rv[2] + 3)));

                _logger.D($"_SendAndRcv.data=> len={rv.Count}, {TsUtils.BytesAsReadableString(rv.ToArray())}");
                return rv.ToArray();
            }
            catch (System.Exception e)
            {
                // Errors, including the not-open case, are rethrown, so callers see exceptions
                // rather than -1 for port failures.
                _logger.E("_SendAndRcv.Error=> " + e);
                throw e;
            }
        }

        private readonly TsLogger _logger = new TsLogger("TsReader");
        /// <summary>
        /// Every command on this instance shares this one port with no locking.
        /// </summary>
        private readonly SerialPort _serialPort = new SerialPort();
    }
}
