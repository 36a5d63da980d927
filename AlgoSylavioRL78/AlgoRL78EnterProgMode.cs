/*
 * Brings the device into programming mode and fills the shared device data with what it reports.
 * Run first loads microcode and handshakes with it, then checks the target baud rate and the 3.3 V
 * level, resets the device data and opens the UART at the initial rate. It sends the
 * enter-programming-mode command with the rate's setting byte and the VDD byte, and switches the
 * UART to the target rate only after the device acknowledges. It then reads and parses the 22-byte
 * signature and the security data into the same data object. Any failed step throws a
 * ViperException, so the steps run strictly in this order.
 */
namespace AlgoSylavioRL78
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using AlgoBase;
    using AlgoFoundation;
    using AlgoPhy;
    using DataIO.Logger;
    using DataIO.Viper.DriverInterface.Driver;
    using ViperExceptions;
    using IRun = DataIO.Viper.DriverInterface.Driver.IRun;

    /// <summary>
    /// Loads microcode, switches the device into programming mode at the target rate, then reads
    /// signature and security data into the shared device data.
    /// </summary>
    [Serializable]
    public class AlgoRL78EnterProgMode : IRun, IOperation
    {
        /// <summary>
        /// Static, so every instance shares it; it logs the clock speed and the combined signature
        /// and security line.
        /// </summary>
        protected static readonly DAIOLogger Logger = 
            DAIOLogManager.GetCurrentClassLogger();

        /// <summary>
        /// Used both to load the microcode and to set the UART to the initial rate and then the
        /// target rate.
        /// </summary>
        private VhdlMB3_V03Api _fpgaApi;
        /// <summary>
        /// Supplies the UART design object, the DUT id used in messages, and both the initial and
        /// target baud rates.
        /// </summary>
        private RL78Parms _parms;
        /// <summary>
        /// Output object that every Run resets and refills; other operations holding the same
        /// instance read the parsed signature from it.
        /// </summary>
        private AlgoRL78Data _deviceData;
        /// <summary>
        /// Maps each supported target rate to the one setting byte sent in the
        /// enter-programming-mode command; a rate outside these four keys is rejected at the start
        /// of Run.
        /// </summary>
        private Dictionary<BaudRates, byte> _baudRateSettings;

        private bool _enabled = true;

        public AlgoRL78EnterProgMode(VhdlMB3_V03Api fpgaApi, RL78Parms parms, AlgoRL78Data deviceData)
        {
            this._fpgaApi = fpgaApi;
            this._parms = parms;
            this._deviceData = deviceData;

            this._baudRateSettings = new Dictionary<BaudRates, byte>
                {
                    { BaudRates.At115200, RL78Constants.BAUD_SETTING_1 },
                    { BaudRates.At250000, RL78Constants.BAUD_SETTING_2 },
                    { BaudRates.At500000, RL78Constants.BAUD_SETTING_3 },
                    { BaudRates.At1000000, RL78Constants.BAUD_SETTING_4 }
                };
        }

        public bool Optional
        {
            get { return false; }
        }

        public bool Enabled
        {
            get { return this._enabled; }
            set { this._enabled = value; }
        }

        public string Name
        {
            get { return "Enter Prog Mode"; }
        }

        /// <summary>
        /// False because Run only reads signature and security data and writes nothing to flash.
        /// </summary>
        public bool ModifiesDevice
        {
            get { return false; }
        }

        public bool RunSerial
        {
            get { return false; }
        }

        public void Run()
        {
            // The microcode must be loaded and the handshake done before any UART design command
            // below is issued.
            MicroBlazeHandler.LoadByteCode(this._parms.AlgoUartDesignRL78, this._fpgaApi);
            this._parms.AlgoUartDesignRL78.HandshakeWithMbCodeAtStartup();

            // Checked before the map is first indexed, in the debug line below.
            if (!this._baudRateSettings.ContainsKey(this._parms.BaudRate))
            {
                throw new ViperException(ErrorCodes.RequestInvalid, $"Selected target baud rate is not supported by this device!");
            }

            RL78Helper.WriteDebugLine(
                $"DUT{this._parms.DutId}: Init BR = {(int)this._parms.InitBaudRate}, final BR = {(int)this._parms.BaudRate} (0x{this._baudRateSettings[this._parms.BaudRate]:X})");

            // Cleared first so a failure below never leaves data from a previous device.
            this._deviceData.Reset();

            // Only a 3.3 V I/O level is accepted; any other level throws before the UART is set up
            // or the device is contacted.
            byte deviceVdd;
            if (this._deviceData.Ref.IoVoltageLevels == VoltageLevels.Voltage_3P3)
            {
                deviceVdd = RL78Constants.DEVICE_VDD_3P3;
            }
            else
            {
                throw new ViperException(ErrorCodes.RequestInvalid, $"IoVoltageLevels should be set to V33. Current timing is based on it.");
            }

            // The handshake starts at the initial rate; the UART is switched to the target rate
            // only after the device acknowledges the baud rate command.
            this._fpgaApi.UART_Setup((int)this._parms.InitBaudRate, 3, "EX7", "EX7");
            // The call is told this buffer holds 3 bytes; index 0 is the status checked below and
            // index 1 is the clock logged after it.
            var statusByte = new byte[3];

            // Sends the setting byte looked up in the map, e.g. BaudRates.At500000 sends
            // BAUD_SETTING_3. The return value reports the sequence outcome and is separate from
            // the device's status in statusByte[0].
            var sylavioHandShakeResult = this._parms.AlgoUartDesignRL78.EnterProgMode(this._baudRateSettings[this._parms.BaudRate], deviceVdd, statusByte, 3);
            if (sylavioHandShakeResult != RL78Constants.SYLAVIO_SEQ_OK)
            {
                throw new ViperException(ErrorCodes.UnknownPart, $"DUT{this._parms.DutId}: Programming mode could not be entered. Error code 0x{sylavioHandShakeResult:X}).");
            }

            // The sequence can complete while the device still rejects the rate, so the status
            // byte is checked on its own.
            if (statusByte[0] != RL78Constants.STATUS_ACK)
            {
                throw new ViperException(ErrorCodes.UnknownPart, $"DUT{this._parms.DutId}: Baud Rate Set command failed. Error code 0x{sylavioHandShakeResult:X}, Status code: 0x{statusByte[0]:X2}.");
            }

            // statusByte[1] holds the device clock in MHz as reported in the baud rate reply.
            Logger.Info($"DUT{this._parms.DutId}: Programming at full-speed at {statusByte[1]} MHz.");

            // From here on every command runs at the target rate, which is why this must come
            // after the ACK check.
            this._fpgaApi.UART_Setup((int)this._parms.BaudRate, 3, "EX7", "EX7");
            // Signature layout: 3 bytes device code, 10 bytes name, 3 bytes last code address, 3
            // bytes last data address, 3 bytes firmware version.
            var signature = new byte[22];
            sylavioHandShakeResult = this._parms.AlgoUartDesignRL78.GetSignature(signature, 22);
            if (sylavioHandShakeResult != RL78Constants.SYLAVIO_SEQ_OK)
            {
                throw new ViperException(ErrorCodes.UnknownPart, $"DUT{this._parms.DutId}: Get Signature command failed. Error code 0x{sylavioHandShakeResult:X}.");
            }

            // Fresh arrays on each run; the source offsets 0, 3, 13, 16 and 19 used below follow
            // the layout comment above.
            this._deviceData.DeviceCode = new byte[RL78Constants.DEVICE_CODE_SIZE];
            this._deviceData.DeviceName = new byte[RL78Constants.DEVICE_NAME_SIZE];
            this._deviceData.FwVersion = new int[RL78Constants.DEVICE_VER_SIZE];
            Array.Copy(signature, 0, this._deviceData.DeviceCode, 0, RL78Constants.DEVICE_CODE_SIZE);
            Array.Copy(signature, 3, this._deviceData.DeviceName, 0, RL78Constants.DEVICE_NAME_SIZE);
            // Addresses are 24-bit little-endian; bytes FF FF 00 give 0x00FFFF.
            this._deviceData.LastAddressOfCodeFlash = (uint)(signature[13] | (signature[14] << 8) | (signature[15] << 16));
            this._deviceData.LastAddressOfDataFlash = (uint)(signature[16] | (signature[17] << 8) | (signature[18] << 16));
            // Array.Copy widens each byte into an int, so version bytes 01 02 03 become {1, 2, 3}.
            Array.Copy(signature, 19, this._deviceData.FwVersion, 0, RL78Constants.DEVICE_VER_SIZE);

            // Built here but logged only after the security read succeeds, so a failed read logs
            // no signature line.
            string logMsg = $"DUT{this._parms.DutId} Signature: {RL78Helper.ConvertByteArrayToString(signature, " ")}";
            this._deviceData.SecurityData = new byte[RL78Constants.SECURITY_DATA_SIZE_8B];
            sylavioHandShakeResult = this._parms.AlgoUartDesignRL78.GetSecurityData(this._deviceData.SecurityData, RL78Constants.SECURITY_DATA_SIZE_8B);
            if (sylavioHandShakeResult != RL78Constants.SYLAVIO_SEQ_OK)
            {
                throw new ViperException(ErrorCodes.UnknownPart, $"DUT{this._parms.DutId}: Security Get command failed. Error code 0x{sylavioHandShakeResult:X}.");
            }

            // Only the first security byte is added to the log line.
            logMsg += $" (SEC:{this._deviceData.SecurityData[0]:X2})";
            Logger.Info(logMsg);
        }

        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

        /// <summary>
        /// The data and message members return null; Run is the only member that does work.
        /// </summary>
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
}
