/*
 * Holds the shared definitions for the RL78 algorithm. RL78Parms carries the per-DUT settings and
 * expected identity, and BaudRates and Rl78AlgoVerifyModeSelection list selectable options.
 * RL78Constants gathers addresses, offsets, status bytes and sizes, and RpiFileSections tags file
 * sections with byte values. AlgoRL78IdCheck reads DeviceCode, DeviceName, CodeFlashSize and
 * DataFlashSize from RL78Parms and loops over the identity sizes in RL78Constants.
 */
using System;
using AlgoUartDesignSylavioRL78;
using System.ComponentModel;

namespace AlgoSylavioRL78;

[Serializable]
public class RL78Parms
{
    public int DutId { get; set; }
    public int JobProcess { get; set; }
    public int JobBceProcess { get; set; }
    public bool IsDebug { get; set; }

    public BaudRates InitBaudRate { get; set; }
    public BaudRates BaudRate { get; set; }

    public uint FlashPageSize { get; set; }
    public uint CodeFlashSize { get; set; }
    /// <summary>
    /// Zero makes the ID check skip the data flash size comparison.
    /// </summary>
    public uint DataFlashSize { get; set; }
    public uint CodeFlashBlockSize { get; set; }
    public uint DataFlashBlockSize { get; set; }

    /// <summary>
    /// The constructor leaves these null; the ID check indexes them directly, so DeviceCode needs
    /// at least 3 bytes and DeviceName at least 10 before it runs.
    /// </summary>
    public byte[] DeviceCode { get; set; }
    public byte[] DeviceName { get; set; }

    public AlgoRL78 AlgoRef { get; set; }
    public AlgoUartDesignRL78 AlgoUartDesignRL78;
    public Rl78AlgoVerifyModeSelection VerifyModeSelection { get; set; }

    public RL78Parms()
    {
        AlgoRef = null;
        AlgoUartDesignRL78 = null;

        DutId = 0;
        JobProcess = 0;
        JobBceProcess = 0;
        IsDebug = false;
    }

}

/// <summary>
/// Each value equals its bit rate, so casting to int gives the rate in bits per second; for
/// example, At115200 gives 115200.
/// </summary>
public enum BaudRates
{
    [Description("9600")]
    At9600 = 9600,
    [Description("115200")]
    At115200 = 115200,
    [Description("250000")]
    At250000 = 250000,
    [Description("500000")]
    At500000 = 500000,
    [Description("1000000")]
    At1000000 = 1000000
}

public static class RL78Constants
{
    public const byte FLASH_BLANK_BYTE = 0xFF;
    public const byte BLANK_CHECK_CFG_MODE = 0x01;

    public const uint DATA_FLASH_START_ADDRESS = 0xF1000;
    public const uint CODE_FLASH_START_ADDRESS = 0;

    public const uint CFG_AREA_START_IN_IMAGE = 0xF00000;
    public const uint CFG_AREA_SIZE = 0x60;
    public const uint SECURITY_DATA_SIZE_8B = 8U;
    public const uint FLG_OFFSET = 0x00;
    public const uint BOT_OFFSET = 0x04;
    public const uint SS_OFFSET = 0x0C;
    public const uint SE_OFFSET = 0x10;
    public const byte STATUS_ACK = 0x06;
    public const byte STATUS_BLANK_ERR = 0x1B;
    public const uint DEVICE_CODE_SIZE = 3U;
    public const uint DEVICE_NAME_SIZE = 10U;
    public const uint DEVICE_VER_SIZE = 3U;

    /// <summary>
    /// The RL78's baud rate set codes for 115200, 250000, 500000 and 1000000 bps.
    /// </summary>
    public const byte BAUD_SETTING_1 = 0;
    public const byte BAUD_SETTING_2 = 1;
    public const byte BAUD_SETTING_3 = 2;
    public const byte BAUD_SETTING_4 = 3;
    /// <summary>
    /// Voltage setting of the programming mode entry for 3.3 V.
    /// </summary>
    public const byte DEVICE_VDD_3P3 = 33;
    /// <summary>
    /// Exposes the UART design's STATUS_OK code as a uint constant.
    /// </summary>
    public const uint SYLAVIO_SEQ_OK = (uint)AlgoUartDesignRL78.MbStatusCodes.STATUS_OK;
}

public enum RpiFileSections : byte
{
    HEADER = 0x10,
    FLASHDATA0 = 0x11,
    FLASHDATA1 = 0x12,
    FLASHOPTIONS = 0x13,
}

public enum Rl78AlgoVerifyModeSelection
{
    [Description("Byte by Byte")]
    Data,
    [Description("Checksum")]
    Checksum
}
