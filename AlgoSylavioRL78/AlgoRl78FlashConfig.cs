/*
 * Exposes the RL78 security configuration as a memory region whose image is not written byte for
 * byte. The image holds a flags byte and boot, SS and SE fields at RL78Constants offsets, which
 * are translated to and from the device's security data. Program converts the image with
 * CreateParamBufferForSecurityCommand and sends it with SetSecurityData. Verify builds the same
 * buffer and compares it under a bit mask with what GetSecurityData returns. Read runs the mapping
 * backwards to rebuild the image. Program and Verify do nothing when the configuration area of the
 * input is blank, and all three need BeginRange to have set _currentRegion.
 */
using System;
using System.Collections.Generic;

using DataIO.Viper.DriverInterface.Driver;
using DataIO.Viper.DriverBase.Driver;
using ViperExceptions;
using AlgoFoundation;
using AlgoPhy;



namespace AlgoSylavioRL78
{
    public class AlgoRl78FlashConfig : MemoryRegionV4
    {
        /// <summary>
        /// Built like the flash region: the slice count is regionSize / sliceSizeBytes with the
        /// remainder dropped, and the three operations share api and parameters.
        /// </summary>
        public AlgoRl78FlashConfig(String name, long memoryMapOffset, long regionSize, long sliceSizeBytes, byte blankState, IDictionary<string, string> regionFeature, IAlgoFpgaApi api, RL78Parms parameters)
            : base(name, regionSize / sliceSizeBytes, sliceSizeBytes, 0, blankState, sliceSizeBytes, false, memoryMapOffset, regionFeature)
        {
            this.Operations.Add(new AlgoRl78WriteFlashCfg(api, parameters, sliceSizeBytes));
            this.Operations.Add(new AlgoRl78ReadFlashCfg(api, parameters, sliceSizeBytes));
            this.Operations.Add(new AlgoRl78VerifyFlashCfg(api, parameters, sliceSizeBytes));
        }

        #region AlgoRL78WriteFlashCfg
        /// <summary>
        /// All device work happens in BeginWrite, and EndWrite only logs. The security command has
        /// therefore completed or thrown before EndWrite is called.
        /// </summary>
        [Serializable]
        public class AlgoRl78WriteFlashCfg : IConsumeDataV3
        {
            protected static readonly DataIO.Logger.DAIOLogger Logger = DataIO.Logger.DAIOLogManager.GetCurrentClassLogger();
            public long SliceSize
            {
                get;
                set;
            }
            private bool _enabled = true;
            private RL78Parms _parms;
            private IAlgoFpgaApi _fpgaApi;
            private uint _startOffset;
            private uint _inputDataLen;
            /// <summary>
            /// Set by BeginRange and read by BeginWrite for the slice size.
            /// </summary>
            private IMemoryRegion _currentRegion;

            public AlgoRl78WriteFlashCfg(IAlgoFpgaApi api, RL78Parms parameters, long sliceSize)
            {
                this._parms = parameters;
                this._fpgaApi = api;
                this.SliceSize = sliceSize; 
            }
            #region ISliceOperationV3 Members

            public void BeginWrite(IMultiSlice slice)
            {

                // The length only appears in log lines here; the command sent carries the security
                // buffer regardless of how long the slice is.
                _inputDataLen = (uint)(slice.NumberOfSlices * _currentRegion.SliceSizeBytes);

                // A blank configuration area means there is nothing to program, so no command is
                // sent and no error is raised. Only the first CFG_AREA_SIZE bytes of slice.Data
                // are checked, so slice.Data must be at least that long.
                if (!RL78Helper.IsByteArrayBlank(slice.Data, 0u, (int)RL78Constants.CFG_AREA_SIZE))
                {
                    RL78Helper.WriteDebugLine($"DUT{_parms.DutId}: Entering BeginWrite (Program): start addr {_startOffset:X}, length {_inputDataLen:X}");
                    // Turns the flags byte and the boot, SS and SE fields of the image into the
                    // command parameter layout; the bit mapping is in
                    // CreateParamBufferForSecurityCommand.
                    byte[] paramBuf = CreateParamBufferForSecurityCommand(slice.Data);
                    RL78Helper.WriteDebugLine($"DUT{_parms.DutId} Device security data: {RL78Helper.ConvertByteArrayToString(paramBuf, " ")}");
                    // Any non-zero return aborts Program with WriteFlashFail.
                    uint rsp = _parms.AlgoUartDesignRL78.SetSecurityData(paramBuf, RL78Constants.SECURITY_DATA_SIZE_8B);
                    if (rsp != 0)
                    {
                        throw new ViperException(ErrorCodes.WriteFlashFail, $"DUT{_parms.DutId}: Security Set command failed. Error code 0x{rsp:X}.");
                    }
                    RL78Helper.WriteDebugLine($"DUT{_parms.DutId}: Leaving BeginWrite (Program): start addr {_startOffset:X}, length {_inputDataLen:X}");
                }
            }

            public void EndWrite(IMultiSlice slice)
            {
                RL78Helper.WriteDebugLine($"DUT{_parms.DutId}: Entering EndWrite (Program) addr {_startOffset:X}, length {_inputDataLen:X}");

                RL78Helper.WriteDebugLine($"DUT{_parms.DutId}: Leaving EndWrite (Program) addr {_startOffset:X}, length {_inputDataLen:X}");

            }

            public void BeginRange(IMemoryRegion region, long startSliceIndex)
            {
                _currentRegion = region;
                _startOffset = (uint)(startSliceIndex * region.SliceSizeBytes);

            }

            public void EndRange(int[] rangeCrc)
            {

            }

            public void EndRange()
            {
            }

            #endregion

            #region IOperationV3 Members

            public bool Validate(System.Collections.ObjectModel.Collection<DriverValidationError> errors)
            {
                return false;
            }

            public bool Optional
            {
                get { return false; }
            }

            public bool Enabled
            {
                get
                {
                    return _enabled;
                }
                set
                {
                    _enabled = value;
                }
            }

            public String Name
            {
                get { return "Program"; }
            }

            public bool ModifiesDevice
            {
                get { return true; }
            }

            public virtual bool Test(System.Collections.ObjectModel.Collection<DriverValidationError> errors)
            {
                return false;
            }

            public String Get(String msg)
            {

                return null;
            }

            public String Put(String cmd)
            {
                return null;
            }

            #endregion


        }
        #endregion AlgoRL78WriteFlashCfg

        #region AlgoRL78VerifyFlashCfg
        /// <summary>
        /// Compares the device's security data with what Program would send for the same image.
        /// Like Program, it does all its work in BeginWrite and skips blank input.
        /// </summary>
        [Serializable]
        public class AlgoRl78VerifyFlashCfg : IConsumeDataV3
        {
            protected static readonly DataIO.Logger.DAIOLogger Logger = DataIO.Logger.DAIOLogManager.GetCurrentClassLogger();
            public long SliceSize
            {
                get;
                set;
            }
            private bool _enabled = true;
            private RL78Parms _parms;
            private IAlgoFpgaApi _fpgaApi;
            private IMemoryRegion _currentRegion;
            private uint _startOffset;
            private uint _inputDataLen;

            public AlgoRl78VerifyFlashCfg(IAlgoFpgaApi api, RL78Parms parameters, long sliceSize)
            {
                this._parms = parameters;
                this._fpgaApi = api;
                this.SliceSize = sliceSize;
            }
            #region ISliceOperationV3 Members

            public void BeginWrite(IMultiSlice slice)
            {
                _inputDataLen = (uint)(slice.NumberOfSlices * _currentRegion.SliceSizeBytes);

                if (!RL78Helper.IsByteArrayBlank(slice.Data, 0u, (int)RL78Constants.CFG_AREA_SIZE))
                {
                    RL78Helper.WriteDebugLine($"DUT{_parms.DutId}: Entering BeginWrite Verify): addr {_startOffset:X}, length {_inputDataLen:X}");
                    // Using the same converter as Program keeps the two in step, so a change to
                    // the mapping applies to both.
                    byte[] expectedSecurityData = CreateParamBufferForSecurityCommand(slice.Data);
                    byte[] securityDataInDevice = new byte[RL78Constants.SECURITY_DATA_SIZE_8B];
                    // Selects which bits are compared in each byte. In byte 0, 0x16 keeps exactly
                    // bits 0x10, 0x04 and 0x02, the three bits derived from the flags. Bytes 1 to
                    // 5 are compared whole. Bytes 6 and 7, which Program always fills with 0xFF,
                    // are ignored.
                    byte[] securityMask = {0x16, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0x00, 0x00 };

                    uint rsp = _parms.AlgoUartDesignRL78.GetSecurityData(securityDataInDevice, RL78Constants.SECURITY_DATA_SIZE_8B);
                    if (rsp != 0)
                    {
                        throw new ViperException(ErrorCodes.VerifyFlashFail, $"DUT{_parms.DutId}: Security Get command failed. Error code 0x{rsp:X}.");
                    }

                    //Only compare bits defined in the mask which is bit matched with expectedSecurityData
                    for (int i = 0; i < RL78Constants.SECURITY_DATA_SIZE_8B; i++)
                    {
                        // For example, an expected byte 0 of 0xEB and a device byte 0 of 0xE9
                        // differ in bit 0x02. Masked, they give 0x02 and 0x00, so this throws at
                        // position 0. A difference only in a masked-out bit, such as 0x01, passes.
                        if ((securityDataInDevice[i] & securityMask[i]) != (expectedSecurityData[i] & securityMask[i]))
                        {
                            // The message prints the full unmasked bytes, so the values shown may
                            // also differ in ignored bits.
                            throw new ViperException(ErrorCodes.VerifyFlashFail, $"DUT{_parms.DutId} Security Configuration mismatch at position {i}. Expected: 0x{expectedSecurityData[i]:X2}, Actual: 0x{securityDataInDevice[i]:X2}");
                        }
                    }
                    RL78Helper.WriteDebugLine($"DUT{_parms.DutId}: Leaving BeginWrite (Verify): addr {_startOffset:X}, length {_inputDataLen:X}");
                }
            }

            public void EndWrite(IMultiSlice slice)
            {
                RL78Helper.WriteDebugLine($"DUT{_parms.DutId}: Entering EndWrite (Verify): addr {_startOffset:X}, length {_inputDataLen:X}");

                RL78Helper.WriteDebugLine($"DUT{_parms.DutId}: Leaving EndWrite (Verify): addr {_startOffset:X}, length {_inputDataLen:X}");
            }

            public void BeginRange(IMemoryRegion region, long startSliceIndex)
            {
                _currentRegion = region;
                _startOffset = (uint)(startSliceIndex * region.SliceSizeBytes);
            }

            public void EndRange(int[] rangeCrc)
            {
            }

            public void EndRange()
            {
                //We don't need to use this functionality (This is like reading without provding what to read)
            }


            #endregion

            #region IOperationV3 Members

            public bool Validate(System.Collections.ObjectModel.Collection<DriverValidationError> errors)
            {
                return false;
            }

            public bool Optional
            {
                get { return false; }
            }

            public bool Enabled
            {
                get
                {
                    return _enabled;
                }
                set
                {
                    _enabled = value;
                }
            }

            public String Name
            {
                get { return "Verify"; }
            }

            public bool ModifiesDevice
            {
                get { return false; }
            }

            public virtual bool Test(System.Collections.ObjectModel.Collection<DriverValidationError> errors)
            {
                return false;
            }

            public String Get(String msg)
            {

                return null;
            }

            public String Put(String cmd)
            {
                return null;
            }

            #endregion


        }
        #endregion AlgoRL78VerifyFlashCfg

        #region AlgoRL78ReadFlashCfg

        /// <summary>
        /// Rebuilds the configuration image from the device in Read. It clears the configuration
        /// area, fetches the security data, and maps it back into flag bits and field bytes at the
        /// RL78Constants offsets.
        /// </summary>
        [Serializable]
        public class AlgoRl78ReadFlashCfg : IProduceDataV3
        {
            protected static readonly DataIO.Logger.DAIOLogger Logger = DataIO.Logger.DAIOLogManager.GetCurrentClassLogger();
            public long SliceSize
            {
                get;
                set;
            }
            public void EndRange()
            {
            }
            private bool _enabled = true;
            private RL78Parms _parms;
            private IAlgoFpgaApi _fpgaApi;
            private uint _startOffset;
            /// <summary>
            /// Adds the region's MemoryMapOffset to the slice offset; only log lines use it.
            /// </summary>
            private uint _readStartAddress;
            private IMemoryRegion _currentRegion;

            public AlgoRl78ReadFlashCfg(IAlgoFpgaApi api, RL78Parms parameters, long sliceSize)
            {
                this._parms = parameters;
                this._fpgaApi = api;
                this.SliceSize = sliceSize; 
            }
            #region ISliceOperationV3 Members

            public void Read(IMultiSlice dataSlice)
            {

                uint dataLength = (uint)(dataSlice.NumberOfSlices * _currentRegion.SliceSizeBytes);
                RL78Helper.WriteDebugLine($"DUT{_parms.DutId}: Entering Read Flash Configs: addr {_readStartAddress:X}, length {dataLength:X}");

                // Clears the first CFG_AREA_SIZE bytes so any byte not set below reads back as 0
                // rather than whatever the buffer held. dataSlice.Data must be at least that long.
                for (int i = 0; i < RL78Constants.CFG_AREA_SIZE; i++)
                {
                    dataSlice.Data[i] = 0;
                }

                byte[] securityData = new byte[RL78Constants.SECURITY_DATA_SIZE_8B];
                uint rsp = _parms.AlgoUartDesignRL78.GetSecurityData(securityData, RL78Constants.SECURITY_DATA_SIZE_8B);
                if (rsp != 0)
                {

                    throw new ViperException(ErrorCodes.ReadFlashFail, $"DUT{_parms.DutId}: Security Get command failed. Error code 0x{rsp:X}.");
                }
                RL78Helper.WriteDebugLine($"DUT{_parms.DutId} Device security data: {RL78Helper.ConvertByteArrayToString(securityData, " 0x")}");

                // Inverse of CreateParamBufferForSecurityCommand: a cleared bit in device byte 0
                // means the matching restriction is on. So 0x02 maps back to flag 0x10, 0x04 to
                // 0x02, and 0x10 to 0x01. For example, device byte 0xEB has 0x04 and 0x10 clear
                // and 0x02 set, giving flags 0x03. Other flag bits are never set here, so they are
                // lost in a Program then Read round trip.
                byte flags = 0;
                if ((securityData[0] & 0x02) == 0)
                {
                    flags |= 0x10;
                }
                if ((securityData[0] & 0x04) == 0)
                {
                    flags |= 0x02;
                }
                if ((securityData[0] & 0x10) == 0)
                {
                    flags |= 0x01;
                }
                dataSlice.Data[RL78Constants.FLG_OFFSET] = flags;
                // Device bytes 1 to 5 go back to the boot byte and the two-byte SS and SE fields
                // in the order Program took them. Device bytes 6 and 7 are not copied.
                dataSlice.Data[RL78Constants.BOT_OFFSET] = securityData[0x1];
                dataSlice.Data[RL78Constants.SS_OFFSET] = securityData[0x2];
                dataSlice.Data[RL78Constants.SS_OFFSET + 1] = securityData[0x3];
                dataSlice.Data[RL78Constants.SE_OFFSET] = securityData[0x4];
                dataSlice.Data[RL78Constants.SE_OFFSET + 1] = securityData[0x5];

                RL78Helper.WriteDebugLine($"DUT{_parms.DutId}: Leaving Read: addr {_readStartAddress:X}, length {dataLength:X}");
            }
            public void BeginRange(IMemoryRegion region, long startSliceIndex)
            {
                _currentRegion = region;
                _startOffset = (uint)(startSliceIndex * region.SliceSizeBytes);
                _readStartAddress = _startOffset + (uint)_currentRegion.MemoryMapOffset;

            }

            public void EndRange(int[] rangeCrc)
            {

            }
            #endregion

            #region IOperationV3 Members

            public bool Optional
            {
                get { return false; }
            }

            public bool Enabled
            {
                get
                {
                    return _enabled;
                }
                set
                {
                    _enabled = value;
                }
            }

            public String Name
            {
                get { return "Read"; }
            }

            public bool ModifiesDevice
            {
                get { return false; }
            }

            public bool Validate(System.Collections.ObjectModel.Collection<DriverValidationError> errors)
            {
                return false;
            }
            public virtual bool Test(System.Collections.ObjectModel.Collection<DriverValidationError> errors)
            {
                return false;
            }

            public String Get(String msg)
            {

                return null;
            }

            public String Put(String cmd)
            {
                return null;
            }

            #endregion


        }
        #endregion AlgoRL78ReadFlashCfg

        /// <summary>
        /// Maps the image's flags byte into byte 0 of the security parameters. It then copies the
        /// boot byte and the two-byte SS and SE fields into bytes 1 to 5 and fills bytes 6 and 7
        /// with 0xFF. configBuffer must reach past FLG_OFFSET, BOT_OFFSET, SS_OFFSET + 1 and
        /// SE_OFFSET + 1.
        /// </summary>
        public static byte[] CreateParamBufferForSecurityCommand(byte[] configBuffer)
        {
            byte[] paramBufferForSecurityCommand = new byte[RL78Constants.SECURITY_DATA_SIZE_8B];

            paramBufferForSecurityCommand[0] = 0;

            byte flags = configBuffer[RL78Constants.FLG_OFFSET];
            if ((flags & 0x01) == 0x01)
            {
                paramBufferForSecurityCommand[0] |= 0x10;   // Disable full chip erase
            }
            if ((flags & 0x02) == 0x02)
            {
                paramBufferForSecurityCommand[0] |= 0x04;   // Disable Mass Erase operation and Write Protect Reverse operation
            }
            if ((flags & 0x10) == 0x10)
            {
                paramBufferForSecurityCommand[0] |= 0x02;   // Disable Reprogramming    
            }

            // Reverse the bit value
            paramBufferForSecurityCommand[0] = (byte)~paramBufferForSecurityCommand[0];

            paramBufferForSecurityCommand[1] = configBuffer[RL78Constants.BOT_OFFSET];
            paramBufferForSecurityCommand[2] = configBuffer[RL78Constants.SS_OFFSET];
            paramBufferForSecurityCommand[3] = configBuffer[RL78Constants.SS_OFFSET + 1];
            paramBufferForSecurityCommand[4] = configBuffer[RL78Constants.SE_OFFSET];
            paramBufferForSecurityCommand[5] = configBuffer[RL78Constants.SE_OFFSET + 1];
            paramBufferForSecurityCommand[6] = 0xFF;
            paramBufferForSecurityCommand[7] = 0xFF;


            return paramBufferForSecurityCommand;
        }
    }
}
