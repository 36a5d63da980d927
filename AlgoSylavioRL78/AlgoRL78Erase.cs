/*
 * Blank-checks, erases and verifies the code and data flash of a device already in programming
 * mode. With BceBlankCheck or BceAll, Run first checks data flash and then code flash. A non-blank
 * area is an error under BceBlankCheck, and a fully blank device ends Run early under BceAll. Any
 * other JobBceProcess value skips these checks. Otherwise code flash and then data flash are
 * erased block by block. If code flash still reads non-blank afterwards, a security release is
 * sent and the injected enter-programming-mode operation is run again. A final blank check of both
 * areas must pass. Every failed command throws a ViperException, leaving the remaining blocks
 * untouched.
 */
namespace AlgoSylavioRL78
{
    using System;
    using System.Collections.ObjectModel;
    using AlgoBase;
    using AlgoFoundation;
    using AlgoPhy;
    using DataIO.Logger;
    using DataIO.Viper.DriverInterface.Driver;
    using ViperExceptions;
    using IRun = DataIO.Viper.DriverInterface.Driver.IRun;

    /// <summary>
    /// Blank-checks and, depending on the BCE setting, erases code and data flash block by block,
    /// then confirms both are blank.
    /// </summary>
    [Serializable]
    public class AlgoRL78Erase : IRun, IOperation
    {
        protected static readonly DAIOLogger Logger =
            DAIOLogManager.GetCurrentClassLogger();

        private IAlgoFpgaApi _fpgaApi;
        private RL78Parms _parms;
        private AlgoRL78Data _deviceData;
        private bool _enabled = true;
        /// <summary>
        /// Run again only after a security release, to put the device back into programming mode
        /// before the final blank checks.
        /// </summary>
        private IRun _initProgMode;

        public AlgoRL78Erase(IAlgoFpgaApi fpgaApi, RL78Parms parms, AlgoRL78Data deviceData, IRun initProgMode)
        {
            this._fpgaApi = fpgaApi;
            this._parms = parms;
            this._deviceData = deviceData;
            this._initProgMode = initProgMode;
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
            get { return "Chip Blank Check and Erase"; }
        }

        public bool ModifiesDevice
        {
            // True because Run erases blocks whenever the blank checks do not end it early.
            get { return true; }
        }

        public bool RunSerial
        {
            get { return false; }
        }

        public void Run()
        {
            // Holds the latest command result; the error messages after each check report its full
            // value.
            uint result;
            // Starts true and is only ever cleared, so it stays true only if both data and code
            // flash read blank.
            bool isBlank = true;
            // With BceBlankCheck a non-blank device is an error; with BceAll it only decides
            // whether erasing is needed, and an already blank device returns without erasing.
            if (this._parms.JobBceProcess == Convert.ToInt32(JobBceProcess.BceBlankCheck) || this._parms.JobBceProcess == Convert.ToInt32(JobBceProcess.BceAll))
            {
                // data memory first
                if (this._parms.DataFlashSize != 0)
                {
                    // The end address is inclusive: start + size - 1, so a size of 0x2000 checks
                    // start through start + 0x1FFF.
                    result = this._parms.AlgoUartDesignRL78.BlockBlankCheck(RL78Constants.DATA_FLASH_START_ADDRESS, RL78Constants.DATA_FLASH_START_ADDRESS + this._parms.DataFlashSize - 1, RL78Constants.BLANK_CHECK_CFG_MODE);
                    if (result != RL78Constants.SYLAVIO_SEQ_OK)
                    {
                        // Only the low byte of the result carries the device status, so "not
                        // blank" is told apart from real command failures there.
                        if ((result & 0xFF) == RL78Constants.STATUS_BLANK_ERR)
                        {
                            isBlank = false;
                        }
                        else
                        {
                            throw new ViperException(ErrorCodes.UnknownError, $"DUT{this._parms.DutId}: Blank check command failed. Error code 0x{result:X}.");
                        }
                    }

                    // Under BceBlankCheck this stops before code flash is checked; under BceAll it
                    // continues with isBlank already false.
                    if (!isBlank && this._parms.JobBceProcess == Convert.ToInt32(JobBceProcess.BceBlankCheck))
                    {
                        throw new ViperException(ErrorCodes.UnknownError, $"DUT{this._parms.DutId}: Device data flash is not blank! Error code 0x{result:X}.");
                    }
                }

                // then code memory
                result = this._parms.AlgoUartDesignRL78.BlockBlankCheck(RL78Constants.CODE_FLASH_START_ADDRESS, this._parms.CodeFlashSize - 1, RL78Constants.BLANK_CHECK_CFG_MODE);
                if (result != RL78Constants.SYLAVIO_SEQ_OK)
                {
                    if ((result & 0xFF) == RL78Constants.STATUS_BLANK_ERR)
                    {
                        isBlank = false;
                    }
                    else
                    {
                        throw new ViperException(ErrorCodes.UnknownError, $"DUT{this._parms.DutId}: Blank check command failed. Error code 0x{result:X}.");
                    }
                }

                // isBlank covers both areas since a non-blank data flash also cleared it.
                if (isBlank)
                {
                    return;
                }

                // Under BceBlankCheck this is reached only when data flash was blank but code
                // flash was not, so result is the code flash check's result.
                if (this._parms.JobBceProcess == Convert.ToInt32(JobBceProcess.BceBlankCheck))
                {
                    throw new ViperException(ErrorCodes.UnknownError, $"DUT{this._parms.DutId}: Device code flash is not blank! Error code 0x{result:X}.");
                }
            }
            //
            // Erase
            //
            for (uint i = 0; i < this._parms.CodeFlashSize; i += this._parms.CodeFlashBlockSize)
            {
                result = this._parms.AlgoUartDesignRL78.BlockErase(i);
                if (result != RL78Constants.SYLAVIO_SEQ_OK)
                {
                    throw new ViperException(ErrorCodes.EraseFailed, $"DUT{this._parms.DutId}: Block Erase command failed at address 0x{i:X6}. Error code 0x{result:X}.");
                }
            }

            if (this._parms.DataFlashSize != 0)
            {
                // i is an offset into data flash; the address sent is DATA_FLASH_START_ADDRESS +
                // i.
                for (uint i = 0; i < this._parms.DataFlashSize; i += this._parms.DataFlashBlockSize)
                {
                    result = this._parms.AlgoUartDesignRL78.BlockErase(RL78Constants.DATA_FLASH_START_ADDRESS + i);
                    if (result != RL78Constants.SYLAVIO_SEQ_OK)
                    {
                        throw new ViperException(ErrorCodes.EraseFailed, $"DUT{this._parms.DutId}: Block Erase command failed at address 0x{i:X6}. Error code 0x{result:X}.");
                    }
                }
            }

            // If code flash is still not blank after block erase, a security release is tried,
            // which needs programming mode entered again before further commands.
            result = this._parms.AlgoUartDesignRL78.BlockBlankCheck(RL78Constants.CODE_FLASH_START_ADDRESS, this._parms.CodeFlashSize - 1, RL78Constants.BLANK_CHECK_CFG_MODE);
            // Only a not-blank status leads to a security release; any other failure of this check
            // is not thrown here, and the final checks below decide.
            if (result != RL78Constants.SYLAVIO_SEQ_OK && (result & 0xff) == RL78Constants.STATUS_BLANK_ERR)
            {
                Logger.Info($"DUT{this._parms.DutId}: Mass Erase & Init... ");
                result = this._parms.AlgoUartDesignRL78.SecurityRelease();
                if (result != RL78Constants.SYLAVIO_SEQ_OK)
                {
                    throw new ViperException(ErrorCodes.EraseFailed, $"DUT{this._parms.DutId}: Security Release command failed. Error code 0x{result:X}.");
                }

                // Re-running Enter Prog Mode also resets and re-reads the device data.
                this._initProgMode.Run();
            }

            //
            // Blank check
            //
            if (this._parms.DataFlashSize != 0)
            {
                // Unlike the first pass, any non-OK result fails here, including not blank.
                result = this._parms.AlgoUartDesignRL78.BlockBlankCheck(RL78Constants.DATA_FLASH_START_ADDRESS, RL78Constants.DATA_FLASH_START_ADDRESS + this._parms.DataFlashSize - 1, RL78Constants.BLANK_CHECK_CFG_MODE);
                if (result != RL78Constants.SYLAVIO_SEQ_OK)
                {
                    throw new ViperException(ErrorCodes.UnknownError, $"DUT{this._parms.DutId}: Blank check command failed. Error code 0x{result:X}.");
                }
            }

            result = this._parms.AlgoUartDesignRL78.BlockBlankCheck(RL78Constants.CODE_FLASH_START_ADDRESS, this._parms.CodeFlashSize - 1, RL78Constants.BLANK_CHECK_CFG_MODE);
            // Passing this final code flash check is the only way Run completes after erasing.
            if (result != RL78Constants.SYLAVIO_SEQ_OK)
            {
                throw new ViperException(ErrorCodes.UnknownError, $"DUT{this._parms.DutId}: Blank check command failed. Error code 0x{result:X}.");
            }
        }

        /// <summary>
        /// Reports false and adds nothing to errors.
        /// </summary>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public virtual bool Test(Collection<DriverValidationError> errors)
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
}
