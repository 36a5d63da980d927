namespace AlgoSylavioRL78
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.IO.Hashing;
    using System.Linq;
    using System.Text;
    using System.Text.RegularExpressions;

    /// <summary>
    /// Debug trace, byte formatting and the RPI image file reader that the driver's IFileLoader
    /// uses.
    /// </summary>
    public static class RL78Helper
    {
        private const string RpiType = "Type=Renesas Flash Programmer Image File";

        private static readonly string[] FlashOptionNames = { "FLG", "BOT", "SS", "SE" };

        public static void WriteDebugLine(string message)
        {
            Debug.WriteLine(message);
        }

        public static string ConvertByteArrayToString(byte[] data, string separator)
        {
            return string.Join(separator, data.Select(value => value.ToString("X2")));
        }

        /// <summary>
        /// The decimal digits of the number, most significant first: 123 gives 1, 2, 3.
        /// </summary>
        public static int[] NumbersIn(int number)
        {
            return number.ToString().Select(digit => digit - '0').ToArray();
        }

        public static bool IsByteArrayBlank(byte[] data, uint offset, int count)
        {
            return data.Skip((int)offset).Take(count).All(value => value == RL78Constants.FLASH_BLANK_BYTE);
        }

        /// <summary>
        /// True when the file starts with [Header] and that section holds the RPI Type line.
        /// </summary>
        public static bool DetectRpiFile(string filePath)
        {
            var lines = File.ReadLines(filePath).Select(line => line.Trim());
            return lines.FirstOrDefault() == "[Header]"
                && lines.Skip(1).TakeWhile(line => !line.StartsWith('[')).Contains(RpiType);
        }

        /// <summary>
        /// -1 when the file gives no Checksum value, 1 when it is not the CRC-32 of every byte
        /// before the [Checksum] line, 0 when it is.
        /// </summary>
        public static int ValidateRpiFile(string filePath)
        {
            var bytes = File.ReadAllBytes(filePath);
            // Latin-1 keeps one character a byte, so string positions are file offsets.
            var text = Encoding.Latin1.GetString(bytes);
            var checksumSection = Regex.Match(text, @"^\[Checksum\]", RegexOptions.Multiline);
            var checksum = Regex.Match(text.Substring(checksumSection.Index), @"^Checksum=((?:0x)?[0-9A-Fa-f]+)\s*$", RegexOptions.Multiline);
            if (!checksumSection.Success || !checksum.Success)
            {
                return -1;
            }

            var crc = Crc32.HashToUInt32(bytes.AsSpan(0, checksumSection.Index));
            return Convert.ToUInt32(checksum.Groups[1].Value, 16) == crc ? 0 : 1;
        }

        /// <summary>
        /// The flat image of an RPI file: blank where the file gives nothing, the S-record bytes at
        /// their addresses and, when [FlashOptions] gives any option, the flash options area at
        /// CFG_AREA_START_IN_IMAGE in the layout the flash options region reads and programs.
        /// </summary>
        public static byte[] TranslateRpiFile(string filePath)
        {
            var image = new byte[RL78Constants.CFG_AREA_START_IN_IMAGE + RL78Constants.CFG_AREA_SIZE];
            Array.Fill(image, RL78Constants.FLASH_BLANK_BYTE);
            var options = new Dictionary<string, uint>();

            RpiFileSections? section = null;
            foreach (var line in File.ReadLines(filePath).Select(line => line.Trim()))
            {
                if (line.StartsWith('['))
                {
                    // Sections the driver does not know ([Lockbit], [OTP], [Checksum]) are passed
                    // over.
                    section = Enum.TryParse(line.Trim('[', ']'), true, out RpiFileSections known) ? known : null;
                }
                else if (section == RpiFileSections.FLASHDATA0 || section == RpiFileSections.FLASHDATA1)
                {
                    PutSRecord(image, line);
                }
                else if (section == RpiFileSections.FLASHOPTIONS && line.Contains('='))
                {
                    var option = line.Split('=', 2);
                    if (FlashOptionNames.Contains(option[0].Trim()))
                    {
                        options[option[0].Trim()] = Convert.ToUInt32(option[1].Trim(), 16);
                    }
                }
            }

            if (options.Count > 0)
            {
                var area = (int)RL78Constants.CFG_AREA_START_IN_IMAGE;
                Array.Fill(image, (byte)0, area, (int)RL78Constants.CFG_AREA_SIZE);
                image[area + RL78Constants.FLG_OFFSET] = (byte)options.GetValueOrDefault("FLG");
                image[area + RL78Constants.BOT_OFFSET] = (byte)options.GetValueOrDefault("BOT");
                BitConverter.TryWriteBytes(image.AsSpan(area + (int)RL78Constants.SS_OFFSET, 2), (ushort)options.GetValueOrDefault("SS"));
                BitConverter.TryWriteBytes(image.AsSpan(area + (int)RL78Constants.SE_OFFSET, 2), (ushort)options.GetValueOrDefault("SE"));
            }

            return image;
        }

        /// <summary>
        /// Puts the data of an S1, S2 or S3 record at its address; other records carry none. The
        /// record is its type, then in hex its byte count, address, data and checksum.
        /// </summary>
        private static void PutSRecord(byte[] image, string record)
        {
            var addressSize = record.Length < 2 ? 0 : record.Substring(0, 2) switch { "S1" => 2, "S2" => 3, "S3" => 4, _ => 0 };
            if (addressSize == 0)
            {
                return;
            }

            var bytes = Convert.FromHexString(record.Substring(2));
            var address = bytes.Skip(1).Take(addressSize).Aggregate(0L, (value, next) => (value << 8) | next);
            Array.Copy(bytes, 1 + addressSize, image, address, bytes[0] - addressSize - 1);
        }
    }
}
