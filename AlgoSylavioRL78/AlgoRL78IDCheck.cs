/*
 * Checks that a connected RL78 device is the one the job expects by comparing identity data
 * already read into AlgoRL78Data against the values in RL78Parms. Run tests in a fixed order:
 * device code bytes, device name bytes, code flash size, data flash size and, when enabled,
 * firmware version digits. It stops at the first difference by throwing a ViperException with
 * ErrorCodes.DeviceMismatch. A normal return from Run means every enabled comparison passed, and
 * nothing is written to the device.
 */
using System;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;
using AlgoFoundation;
using AlgoPhy;

namespace AlgoSylavioRL78;

[Serializable]
public class AlgoRL78IdCheck : IRun, IOperation
{
    protected static readonly DataIO.Logger.DAIOLogger Logger = DataIO.Logger.DAIOLogManager.GetCurrentClassLogger();

    private RL78Parms _parms;
    private AlgoRL78Data _deviceData;
    private IAlgoFpgaApi _fpgaApi;

    private bool _enabled = true;

    public bool Enabled { get => _enabled; set => _enabled = value; }
    public bool Optional => false;
    public string Name => "ID Check";
    public bool ModifiesDevice => false;
    public bool RunSerial => false;

    /// <summary>
    /// The constructor turns this off; when true, Run also compares the three firmware version
    /// entries, and the FwVersion setting below is shown only while this is true.
    /// </summary>
    [Configurable("Check device Fw version", ConfigurationAccess.Admin, "If enabled, the version of the device Fw will be also checked.", ConfigurationPresentation.Spinner)]
    public bool FwVersionCheckSelect { get; set; }

    [Configurable("Device Fw version", ConfigurationAccess.Admin, "Enter the expected 3 digits of the fw version.", ConfigurationPresentation.MaskedTextBox)]
    [DependentConfigurable("Check device Fw version", Condition.IsEqual, true)]
    public uint FwVersion { get; set; }

    public AlgoRL78IdCheck(IAlgoFpgaApi api, RL78Parms parameter, AlgoRL78Data deviceData)
    {
        _fpgaApi = api;
        _parms = parameter;
        _deviceData = deviceData;
        FwVersionCheckSelect = false;
        FwVersion = 0;
    }

    public void Run()
    {
        int i;

        // Both DeviceCode sources are indexed directly, so each must hold at least
        // DEVICE_CODE_SIZE (3) entries; the message gives the failing index and both values as two
        // hex digits.
        for (i = 0; i < RL78Constants.DEVICE_CODE_SIZE; i++)
        {
            var expectedDeviceCode = _parms.DeviceCode[i];
            var currentDeviceCode = _deviceData.DeviceCode[i];

            if (currentDeviceCode != expectedDeviceCode)
            {
                throw new ViperException(ErrorCodes.DeviceMismatch, $"DUT{_parms.DutId} Device code mismatch at position {i}. Expected: 0x{expectedDeviceCode:X2}, Actual: 0x{currentDeviceCode:X2}");
            }
        }

        for (i = 0; i < RL78Constants.DEVICE_NAME_SIZE; i++)
        {
            var expectedDeviceName = _parms.DeviceName[i];
            var currentDeviceName = _deviceData.DeviceName[i];

            if (currentDeviceName != expectedDeviceName)
            {
                throw new ViperException(ErrorCodes.DeviceMismatch, $"DUT{_parms.DutId} Device name mismatch at position {i}. Expected: 0x{expectedDeviceName:X2}, Actual: 0x{currentDeviceName:X2}");
            }
        }

        // The device reports the last code flash address rather than a size, so the expected size
        // minus one must equal it. For example, CodeFlashSize 0x40000 requires a last address of
        // 0x3FFFF, and the message adds one back to show sizes on both sides.
        if (_parms.CodeFlashSize - 1 != _deviceData.LastAddressOfCodeFlash)
        {
            throw new ViperException(ErrorCodes.DeviceMismatch, $"DUT{_parms.DutId} Code flash size mismatch. Expected: 0x{_parms.CodeFlashSize:X6}, Actual: 0x{_deviceData.LastAddressOfCodeFlash + 1:X6}");
        }

        // An expected data flash size of zero skips this comparison entirely.
        if (_parms.DataFlashSize != 0)
        {
            // Data flash starts at DATA_FLASH_START_ADDRESS (0xF1000), so a last address of
            // 0xF1FFF gives 0xF1FFF - 0xF1000 + 1 = 0x1000.
            var actualDataFlashSize = _deviceData.LastAddressOfDataFlash - RL78Constants.DATA_FLASH_START_ADDRESS + 1;
            if (_parms.DataFlashSize != actualDataFlashSize)
            {
                throw new ViperException(ErrorCodes.DeviceMismatch, $"DUT{_parms.DutId} Data flash size mismatch. Expected: 0x{_parms.DataFlashSize:X6}, Actual: 0x{actualDataFlashSize:X6}");
            }
        }

        if (FwVersionCheckSelect)
        {
            var expectedFwVersion = RL78Helper.NumbersIn((int)FwVersion);

            for (i = 0; i < RL78Constants.DEVICE_VER_SIZE; i++)
            {
                if (_deviceData.FwVersion[i] != expectedFwVersion[i])
                {
                    // Positions are reported counting down, so index 0 appears as digit 3 and
                    // index 2 as digit 1.
                    throw new ViperException(ErrorCodes.DeviceMismatch,
                        $"DUT{_parms.DutId} Device Fw version mismatch at digit {RL78Constants.DEVICE_VER_SIZE - i}. Expected: {expectedFwVersion[i]}, Actual: {_deviceData.FwVersion[i]}");
                }
            }
        }

    }

    public bool Validate(System.Collections.ObjectModel.Collection<DriverValidationError> errors)
    {
        return false;
    }

    public virtual bool Test(System.Collections.ObjectModel.Collection<DriverValidationError> errors)
    {
        return false;
    }

    public byte[] GetData(byte[] dat)
    {
        return null;
    }

    public byte[] PutData(byte[] dat)
    {
        return null;
    }

    public string Get(string msg)
    {
        return null;
    }

    public string Put(string cmd)
    {
        return null;
    }
}
