namespace AlgoSylavioRL78.Tests
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.IO.Hashing;
    using System.Linq;
    using System.Text;

    /// <summary>
    /// Writes RPI image files for the tests.
    /// </summary>
    internal static class RpiFiles
    {
        public const string Header = "[Header]\r\nType=Renesas Flash Programmer Image File\r\nVersion=1\r\n";

        /// <summary>
        /// An S1, S2 or S3 record of the data at the address.
        /// </summary>
        public static string Record(string type, uint address, params byte[] data)
        {
            var addressSize = type[1] - '0' + 1;
            var bytes = new List<byte> { (byte)(addressSize + data.Length + 1) };
            bytes.AddRange(Enumerable.Range(0, addressSize).Reverse().Select(i => (byte)(address >> (8 * i))));
            bytes.AddRange(data);
            bytes.Add((byte)~bytes.Sum(value => value));
            return type + Convert.ToHexString(bytes.ToArray()) + "\r\n";
        }

        /// <summary>
        /// A file of the text with a [Checksum] section: the right CRC-32 when checksum is null,
        /// else the value given; none at all when withChecksum is false.
        /// </summary>
        public static string Write(string text, string checksum = null, bool withChecksum = true)
        {
            if (withChecksum)
            {
                checksum ??= $"0x{Crc32.HashToUInt32(Encoding.ASCII.GetBytes(text)):X8}";
                text += $"[Checksum]\r\nChecksum={checksum}\r\n";
            }

            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".rpi");
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>
        /// The flash options area of an image, as the driver translates and reads it back.
        /// </summary>
        public static byte[] OptionsArea(byte flg, byte bot, ushort ss, ushort se)
        {
            var area = new byte[0x60];
            area[0] = flg;
            area[4] = bot;
            BitConverter.TryWriteBytes(area.AsSpan(0xC), ss);
            BitConverter.TryWriteBytes(area.AsSpan(0x10), se);
            return area;
        }

        /// <summary>
        /// An image with code flash bytes at 0x100, data flash bytes at 0xF1010 and the options.
        /// </summary>
        public static string Image(byte code = 0x11, byte data = 0x22, string options = "FLG=0x00\r\nBOT=0x03\r\nSS=0x0000\r\nSE=0x003F\r\n")
        {
            return Write(Header
                + "[FlashData0]\r\nS00600004844521B\r\n" + Record("S1", 0x100, code, 0x01, 0x02, 0x03) + "S9030000FC\r\n"
                + "[FlashData1]\r\n" + Record("S2", 0xF1010, data, 0x05) + "S804000000FB\r\n"
                + "[FlashOptions]\r\n" + options);
        }
    }
}
