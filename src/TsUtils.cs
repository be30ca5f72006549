/*
 * Formats and decodes reader data: hex dumps for logging, Unix-second timestamps, and three
 * decoders that each turn one 16-byte record into type, country code, ID text and timestamp. The
 * decoders take offset as the index just past the record's type byte, so offset - 1 + 12 to offset
 * - 1 + 15 are record bytes 12 to 15, read big-endian as the timestamp.
 */
using System.Text;

namespace TsReader_SDK
{
    public static class TsUtils
    {
        /// <summary>
        /// Prints two uppercase hex digits per byte, separated by spaces: { 0x0A, 0xFF } gives "0A
        /// FF", and an empty array gives "".
        /// </summary>
        public static string BytesAsReadableString(byte[] bytes)
        {
            StringBuilder sb = new StringBuilder();
            bool first = true;
            foreach (byte b in bytes)
            {
                if (!first)
                    sb.Append(" ");

                sb.Append(b.ToString("X2"));
                first = false;
            }
            return sb.ToString().ToUpper();
        }

        /// <summary>
        /// Counts seconds from 1970-01-01 UTC and converts the result to local time.
        /// </summary>
        public static System.DateTime UnixTimestampToDateTime(long unixTimestamp)
        {
            System.DateTime theDateTime = new System.DateTime(1970, 1, 1, 0, 0, 0, System.DateTimeKind.Utc);
            System.TimeSpan toNow = System.TimeSpan.FromSeconds(unixTimestamp);
            return theDateTime.Add(toNow).ToLocalTime();
        }

        public static void FDXA_DataCombine(byte[] dat, int offset, ref string type, ref string countryCode, ref string tid, ref long timestamp)
        {
            // The country is always "000"; the ID is the five bytes after the type byte in hex, so
            // 12 34 56 78 9A gives "123456789A".
            type = "FDXA";
            countryCode = string.Format("{0:D3}", 0);
            tid = string.Format("{0:X2}", dat[offset])
                   + string.Format("{0:X2}", dat[1 + offset])
                   + string.Format("{0:X2}", dat[2 + offset])
                   + string.Format("{0:X2}", dat[3 + offset])
                   + string.Format("{0:X2}", dat[4 + offset]);
            timestamp = (dat[offset - 1 + 12] << 24) + (dat[offset - 1 + 13] << 16) + (dat[offset - 1 + 14] << 8) + (dat[offset - 1 + 15]);
        }

        public static void FDXB_DataCombine(byte[] dat, int offset, ref string type, ref string countryCode, ref string tid, ref long timestamp)
        {
            // Country is ten bits: byte 5 shifted up two, plus the top two bits of byte 4.
            int country = (dat[5 + offset] << 2);
            country += (dat[4 + offset] >> 6);

            // The ID is 38 bits: the low six bits of byte 4 above bytes 3 to 0, least significant
            // byte first. Dividing by 10000 splits it into 8 and 4 decimal digits, so 123456789012
            // gives 12345678 and 9012.
            uint[] dividend = new uint[2];
            dividend[1] = ((uint)dat[3 + offset] << 24);
            dividend[1] += (uint)(dat[2 + offset] << 16);
            dividend[1] += (uint)(dat[1 + offset] << 8);
            dividend[1] += (uint)dat[offset];
            dividend[0] = (uint)(dat[4 + offset] & 0x3F);
            uint remainder = 0x00;
            uint quotient = _Div(dividend, 10000, ref remainder);

            type = "FDXB";
            countryCode = string.Format("{0:D3}", country);
            tid = string.Format("{0:D8}", quotient) + string.Format("{0:D4}", remainder);
            timestamp = (dat[offset - 1 + 12] << 24) + (dat[offset - 1 + 13] << 16) + (dat[offset - 1 + 14] << 8) + (dat[offset - 1 + 15]);
        }

        public static void HDX_DataCombine(byte[] dat, int offset, ref string type, ref string countryCode, ref string tid, ref long timestamp)
        {
            // Fields here are big-endian: the country is byte 2 plus the top two bits of byte 3,
            // and the ID is the low six bits of byte 3 followed by bytes 4 to 7, printed as twelve
            // digits.
            int country = dat[2 + offset] << 8;
            country += dat[3 + offset];
            country = (country >> 6) & 0x3FF;

            long tidl = ((long)(dat[3 + offset] & 0x3F) << 32);
            tidl += ((long)dat[4 + offset] << 24);
            tidl += ((long)dat[5 + offset] << 16);
            tidl += ((long)dat[6 + offset] << 8);
            tidl += dat[7 + offset];

            type = "HDX";
            countryCode = string.Format("{0:D3}", country);
            tid = string.Format("{0:D12}", tidl);
            timestamp = (dat[offset - 1 + 12] << 24) + (dat[offset - 1 + 13] << 16) + (dat[offset - 1 + 14] << 8) + (dat[offset - 1 + 15]);
        }

        /// <summary>
        /// Shift-and-subtract division of the 64-bit value dividend[0]:dividend[1] (high:low) over
        /// 32 steps; the quotient fits only while the high word is below divisor. carry is all ones
        /// when rem's top bit is shifted out, which forces the subtraction. For example, {0,
        /// 123456} divided by 10000 gives 12, remainder 3456.
        /// </summary>
        private static uint _Div(uint[] dividend, uint divisor, ref uint remainder)
        {
            uint carry;
            uint rem = dividend[0];
            uint quo = dividend[1];
            for (int i = 0; i < 32; ++i)
            {
                carry = (uint)((int)rem >> 31);
                rem = (rem << 1) | (quo >> 31);
                quo <<= 1;
                if ((rem | carry) >= divisor)
                {
                    rem -= divisor;
                    ++quo;
                }
            }
            remainder = rem;
            return quo;
        }
    }
}
