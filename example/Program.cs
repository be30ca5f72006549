// Drives a tag reader through TsReader: dotnet run --project example -- <port>
namespace TsReader_SDK.Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            TsReader reader = new TsReader();
            // The length test comes first, so args[0] is not read when no port is given; any
            // non-zero result from Open counts as a failure.
            if (args.Length < 1 || reader.Open(args[0]) != 0)
            {
                System.Console.WriteLine("could not open the port; usage: Example <port>");
                return 1;
            }

            reader.SetReaderTime(System.DateTime.Now);

            byte[] version = new byte[2];
            reader.GetFirmVersion(ref version);
            System.Console.WriteLine($"firmware {version[0]}.{version[1]}");

            int count = 0;
            reader.GetRecordCnt(ref count);
            System.Console.WriteLine($"{count} records");

            TsTag[] tags = new TsTag[10];
            int got = 0;
            // offset moves on by got, the number of tags the last call filled. With 3 records
            // returned in one call it goes from 0 to 3 and the loop ends. The break on a failed
            // call or on got == 0 keeps offset from standing still and looping forever.
            for (int offset = 0; offset < count; offset += got)
            {
                if (reader.GetRecordsAsTags(offset, ref got, ref tags) != 0 || got == 0)
                    break;
                for (int i = 0; i < got; ++i)
                    System.Console.WriteLine($"{tags[i].Type} {tags[i].CountryCode} {tags[i].Tid} {tags[i].Time:yyyy-MM-dd HH:mm:ss}");
            }

            reader.Close();
            return 0;
        }
    }
}
