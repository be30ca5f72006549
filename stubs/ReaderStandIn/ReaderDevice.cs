// Stand-in for the tag reader device, which can't be had here; it is not the device.
// It opens a pseudo-terminal and answers the frames that src/TsReader.cs sends on its slave side.
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace TsReader_SDK.Stubs
{
    public class ReaderDevice
    {
        public ReaderDevice(List<byte[]> records, byte[] version)
        {
            _records = records;
            _version = version;
        }

        public System.DateTime Clock { get; private set; }

        public int Resets { get; private set; }

        // Opens the pseudo-terminal, answers on it in the background and returns the port path.
        public string Start()
        {
            _master = posix_openpt(O_RDWR | O_NOCTTY);
            if (_master < 0 || grantpt(_master) != 0 || unlockpt(_master) != 0)
                throw new System.IO.IOException("no pseudo-terminal");

            new System.Threading.Thread(_Run) { IsBackground = true }.Start();
            return Marshal.PtrToStringAnsi(ptsname(_master));
        }

        private void _Run()
        {
            List<byte> frame = new List<byte>();
            byte[] buffer = new byte[256];
            while (true)
            {
                int len = (int)read(_master, buffer, buffer.Length);
                if (len <= 0)
                {
                    // no client holds the port: wait for the next one
                    frame.Clear();
                    System.Threading.Thread.Sleep(20);
                    continue;
                }

                for (int i = 0; i < len; ++i)
                {
                    if (frame.Count == 0 && buffer[i] != 0x0A)
                        continue;

                    frame.Add(buffer[i]);
                    if (frame.Count > 2 && frame.Count == frame[2] + 3)
                    {
                        byte[] answer = _Answer(frame.ToArray());
                        write(_master, answer, answer.Length);
                        frame.Clear();
                    }
                }
            }
        }

        private byte[] _Answer(byte[] cmd)
        {
            byte sum = 0;
            foreach (byte b in cmd)
                sum += b;
            if (sum != 0)
                return _Frame(cmd[1], 1);

            switch (cmd[3])
            {
                case 0x20:
                    Clock = new System.DateTime(2000 + cmd[4], cmd[5], cmd[6], cmd[7], cmd[8], cmd[9]);
                    System.Console.WriteLine("clock set to " + Clock.ToString("yyyy-MM-dd HH:mm:ss"));
                    return _Frame(cmd[1], 0);
                case 0x21:
                    Resets += 1;
                    System.Console.WriteLine("reset");
                    return _Frame(cmd[1], 0);
                case 0x22:
                    return _Frame(cmd[1], 0, _version);
                case 0x23:
                    _parameters[cmd[5]] = cmd[6];
                    return _Frame(cmd[1], 0);
                case 0x24:
                    return _Frame(cmd[1], 0, _parameters[cmd[5]]);
                case 0x40:
                    return _Frame(cmd[1], 0, _BigEndian(_records.Count));
                case 0x41:
                    List<byte> data = new List<byte> { 0 };
                    for (int i = _FromBigEndian(cmd, 4); i < _records.Count && data[0] < cmd[8]; ++i)
                    {
                        data[0] += 1;
                        data.AddRange(_records[i]);
                    }
                    return _Frame(cmd[1], 0, data.ToArray());
                case 0x42:
                    _records.Clear();
                    return _Frame(cmd[1], 0);
                case 0x34:
                    System.Console.WriteLine("MCU killed");
                    return _Frame(cmd[1], (byte)(cmd[4] == 0x55 && cmd[5] == 0xAA ? 0 : 1));
                case 0x31:
                    _upgradeLength = _FromBigEndian(cmd, 4);
                    _upgrade.Clear();
                    return _Frame(cmd[1], 0);
                case 0x32:
                    _upgrade.AddRange(new System.ArraySegment<byte>(cmd, 4, cmd.Length - 5));
                    return _Frame(cmd[1], 0);
                case 0x33:
                    System.Console.WriteLine($"upgrade got {_upgrade.Count} of {_upgradeLength} bytes");
                    return _Frame(cmd[1], (byte)(_upgrade.Count == _upgradeLength ? 0 : 1));
                default:
                    return _Frame(cmd[1], 1);
            }
        }

        private static byte[] _Frame(byte addr, byte status, params byte[] data)
        {
            byte[] answer = new byte[data.Length + 5];
            answer[0] = 0x0B;
            answer[1] = addr;
            answer[2] = (byte)(data.Length + 2);
            answer[3] = status;
            data.CopyTo(answer, 4);
            for (int i = 0; i < answer.Length - 1; ++i)
                answer[answer.Length - 1] -= answer[i];
            return answer;
        }

        private static byte[] _BigEndian(int value)
        {
            return new byte[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value };
        }

        private static int _FromBigEndian(byte[] bytes, int index)
        {
            return (bytes[index] << 24) | (bytes[index + 1] << 16) | (bytes[index + 2] << 8) | bytes[index + 3];
        }

        private const int O_RDWR = 2;
        private const int O_NOCTTY = 0x100;

        [DllImport("libc", SetLastError = true)]
        private static extern int posix_openpt(int flags);

        [DllImport("libc")]
        private static extern int grantpt(int fd);

        [DllImport("libc")]
        private static extern int unlockpt(int fd);

        [DllImport("libc")]
        private static extern System.IntPtr ptsname(int fd);

        [DllImport("libc")]
        private static extern nint read(int fd, byte[] buffer, nint count);

        [DllImport("libc")]
        private static extern nint write(int fd, byte[] buffer, nint count);

        private readonly List<byte[]> _records;
        private readonly byte[] _version;
        private readonly byte[] _parameters = new byte[256];
        private readonly List<byte> _upgrade = new List<byte>();
        private int _upgradeLength;
        private int _master;
    }
}
