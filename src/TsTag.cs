/*
 * Holds one decoded record's type, country code, ID text and read time.
 */
namespace TsReader_SDK
{
    public class TsTag
    {
        public string Type { get; set; }
        public string CountryCode { get; set; }
        public string Tid { get; set; }
        public System.DateTime Time { get; set; }
    }
}
