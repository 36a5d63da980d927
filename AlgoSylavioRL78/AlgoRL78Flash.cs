/*
 * Exposes the RL78 flash as a memory region whose slices are programmed and verified by DMA
 * transfers that are started and awaited on _parms.AlgoUartDesignRL78. The region constructor
 * registers three operation objects. Each expects BeginRange first, then BeginWrite and EndWrite
 * for each multi-slice, then EndRange. Program starts a DMA at the region-relative byte offset in
 * BeginWrite and checks the returned code in EndWrite. Verify either checks each multi-slice by
 * DMA or, in checksum mode, carries a running checksum across the range and compares it at
 * EndRange with a checksum the device computes. Read refuses to start, so reading this region
 * always fails.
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
    public class AlgoRL78Flash : MemoryRegionV4
    {
        /// <summary>
        /// The slice count passed to the base is regionSize / sliceSizeBytes with integer division.
        /// A 0x10000-byte region with 0x100-byte slices gives 256 slices, and any remainder past
        /// the last whole slice is dropped. All three operations share the same api and parameters
        /// objects.
        /// </summary>
        public AlgoRL78Flash(String name, long memoryMapOffset, long regionSize, long sliceSizeBytes, byte blankState, IDictionary<string, string> regionFeature, IAlgoFpgaApi api, RL78Parms parameters)
            : base(name, regionSize / sliceSizeBytes, sliceSizeBytes, 0, blankState, sliceSizeBytes, false, memoryMapOffset, regionFeature)
        {
            this.Operations.Add(new AlgoRL78WriteFlash(api, parameters, sliceSizeBytes));
            this.Operations.Add(new AlgoRL78ReadFlash(api, parameters, sliceSizeBytes));
            this.Operations.Add(new AlgoRL78VerifyFlash(api, parameters, sliceSizeBytes));
        }

        #region AlgoRL78WriteFlash
        /// <summary>
        /// Hands incoming data to a flash-program DMA. BeginRange records the region, BeginWrite
        /// starts the transfer for one multi-slice, and EndWrite blocks until it ends. The
        /// per-range state lives in fields, so one instance serves one range at a time.
        /// </summary>
        [Serializable]
        public class AlgoRL78WriteFlash : IConsumeDataV3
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
            /// <summary>
            /// Byte offset of the current transfer inside the region, without MemoryMapOffset
            /// added. Both BeginRange and BeginWrite overwrite it.
            /// </summary>
            private uint _startOffset;
            private uint _inputDataLen;
            /// <summary>
            /// Set by BeginRange. BeginWrite reads its SliceSizeBytes, so BeginWrite cannot run
            /// before a BeginRange.
            /// </summary>
            private IMemoryRegion _currentRegion;

            public AlgoRL78WriteFlash(IAlgoFpgaApi api, RL78Parms parameters, long sliceSize)
            {
                this._parms = parameters;
                this._fpgaApi = api;
                this.SliceSize = sliceSize; 
            }
            #region ISliceOperationV3 Members

            public void BeginWrite(IMultiSlice slice)
            {
                
                // Length and start are in bytes: slice count or slice index times slice size. For
                // example, 4 slices at slice offset 8 with 0x100-byte slices give length 0x400 and
                // start 0x800. The long products are cast to uint, so values of 4 GiB and above
                // wrap.
                _inputDataLen = (uint)(slice.NumberOfSlices * _currentRegion.SliceSizeBytes);
                _startOffset = (uint)(slice.SliceOffset * _currentRegion.SliceSizeBytes);
                RL78Helper.WriteDebugLine($"DUT{_parms.DutId}: Entering BeginWrite (Program): start addr {_startOffset:X}, length {_inputDataLen:X}");
                // This only starts the transfer; its status code is collected in EndWrite.
                _parms.AlgoUartDesignRL78.StartWriteFlashDma(_startOffset, _inputDataLen);
                RL78Helper.WriteDebugLine($"DUT{_parms.DutId}: Leaving BeginWrite (Program): start addr {_startOffset:X}, length {_inputDataLen:X}");
            }

            public void EndWrite(IMultiSlice slice)
            {
                RL78Helper.WriteDebugLine($"DUT{_parms.DutId}: Entering EndWrite (Program) addr {_startOffset:X}, length {_inputDataLen:X}");

                // Blocks until the DMA started in BeginWrite finishes. Any non-zero code fails the
                // whole multi-slice and is reported over the range _startOffset to _startOffset +
                // slice.Length - 1.
                uint rsp = _parms.AlgoUartDesignRL78.MbWaitDma();
                if (rsp != 0)
                {
                    throw new ViperException(ErrorCodes.WriteFlashFail, $"DUT {_parms.DutId}: Program Flash failed in address range 0x{_startOffset:X}-0x{(_startOffset + slice.Length - 1):X}. Error code: 0x{rsp:X8}");
                }
                RL78Helper.WriteDebugLine($"DUT{_parms.DutId}: Leaving EndWrite (Program) addr {_startOffset:X}, length {_inputDataLen:X}");

            }

            public void BeginRange(IMemoryRegion region, long startSliceIndex)
            {
                _currentRegion = region;
                // BeginWrite replaces this value with the offset of each multi-slice, so this
                // value only appears in logs before the first write.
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

            /// <summary>
            /// Program is the only operation of this region that reports changing the device; Read
            /// and Verify return false.
            /// </summary>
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
        #endregion AlgoRL78WriteFlash

        #region AlgoRL78VerifyFlash 
        /// <summary>
        /// Checks programmed data in one of two modes chosen by _parms.VerifyModeSelection. In
        /// Checksum mode, each multi-slice feeds a running checksum that EndRange compares with the
        /// device's own checksum of the whole range. Otherwise, each multi-slice is compared by a
        /// verify DMA whose result is checked in EndWrite.
        /// </summary>
        [Serializable]
        public class AlgoRL78VerifyFlash : IConsumeDataV3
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
            private uint _deviceStartAddress;
            private uint _inputDataLen;

            /// <summary>
            /// Range state, reset by BeginRange: the start address, the running checksum carried
            /// between multi-slices, and the number of slices seen, which EndRange turns into the
            /// end address.
            /// </summary>
            private uint _rangeStartAddress;
            private uint _rangeChecksum;
            private uint _totalNrOfSlicesInRange;


            public AlgoRL78VerifyFlash(IAlgoFpgaApi api, RL78Parms parameters, long sliceSize)
            {
                this._parms = parameters;
                this._fpgaApi = api;
                this.SliceSize = sliceSize;
            }
            #region ISliceOperationV3 Members

            public void BeginWrite(IMultiSlice slice)
            {
                // Unlike Program, sizes here use the SliceSize given to the constructor rather
                // than the region's SliceSizeBytes. The slice count is accumulated so EndRange
                // knows where the range ended.
                _inputDataLen = (uint)(slice.NumberOfSlices * SliceSize);
                _deviceStartAddress = (uint)(slice.SliceOffset * SliceSize);
                _totalNrOfSlicesInRange += (uint)(slice.NumberOfSlices);


                RL78Helper.WriteDebugLine($"DUT{_parms.DutId}: Entering BeginWrite Verify): addr {_deviceStartAddress:X}, length {_inputDataLen:X}");
                if (_parms.VerifyModeSelection == Rl78AlgoVerifyModeSelection.Checksum)
                {
                    // The current running checksum is passed in with the byte count. EndWrite
                    // reads the updated value back through a ref argument, so the checksum spans
                    // all multi-slices of the range in order.
                    _parms.AlgoUartDesignRL78.StartChecksumCalcDma(_rangeChecksum, _inputDataLen);
                }
                else
                {
                    _parms.AlgoUartDesignRL78.StartVerifyFlashDma(_deviceStartAddress, _inputDataLen);
                }
                RL78Helper.WriteDebugLine($"DUT{_parms.DutId}: Leaving BeginWrite (Verify): addr {_deviceStartAddress:X}, length {_inputDataLen:X}");
            }

            public void EndWrite(IMultiSlice slice)
            {
                RL78Helper.WriteDebugLine($"DUT{_parms.DutId}: Entering EndWrite (Verify): addr {_deviceStartAddress:X}, length {_inputDataLen:X}");

                uint rsp;

                if (_parms.VerifyModeSelection == Rl78AlgoVerifyModeSelection.Checksum)
                {
                    // Writes the new running checksum into _rangeChecksum; a non-zero return still
                    // throws below.
                    rsp = _parms.AlgoUartDesignRL78.MbWait4ChecksumCommandExecution(ref _rangeChecksum);
                }
                else
                {
                    rsp = _parms.AlgoUartDesignRL78.MbWaitDma();
                }

                
                if (rsp != 0)
                {
                    throw new ViperException(ErrorCodes.VerifyFlashFail, $"DUT {_parms.DutId}: Verify Flash failed in address range 0x{_deviceStartAddress:X}-0x{(_deviceStartAddress + slice.Length - 1):X}. Error code: 0x{rsp:X8}");
                }
                RL78Helper.WriteDebugLine($"DUT{_parms.DutId}: Leaving EndWrite (Verify): addr {_deviceStartAddress:X}, length {_inputDataLen:X}");
            }

            public void BeginRange(IMemoryRegion region, long startSliceIndex)
            {
                _currentRegion = region;
                // Resetting the checksum and slice count here keeps one range's totals from
                // carrying into the next.
                _rangeStartAddress = (uint)(startSliceIndex * SliceSize);
                _rangeChecksum = 0;
                _totalNrOfSlicesInRange = 0;

                RL78Helper.WriteDebugLine($"DUT{_parms.DutId}: Entering BeginRange (Verify): range Start=0x{_rangeStartAddress:X}");
            }

            public void EndRange(int[] rangeCrc)
            {
                // Last byte of the range. For start 0x1000 and 4 slices of 0x100 bytes, this gives
                // 0x1000 + 0x400 - 1 = 0x13FF. With no slices seen, -1 is cast to 0xFFFFFFFF and
                // the end becomes start - 1.
                uint rangeEndAddress = _rangeStartAddress + (uint)(_totalNrOfSlicesInRange * SliceSize - 1);
                RL78Helper.WriteDebugLine($"DUT{_parms.DutId}: Entering EndRange (Verify): 0x{_rangeStartAddress:X} - 0x{rangeEndAddress:X}");
                 
                // Only checksum mode has work left at the end of a range; in DMA mode every
                // multi-slice was already checked in EndWrite.
                if (_parms.VerifyModeSelection == Rl78AlgoVerifyModeSelection.Checksum)
                {
                    byte[] rangeCrcBytes = new byte[2];
                    // Asks the device for its checksum over the same start and end addresses,
                    // returned in two bytes.
                    uint rsp = _parms.AlgoUartDesignRL78.ChecksumCommand(_rangeStartAddress, rangeEndAddress, rangeCrcBytes, 2);
                    if (rsp != 0)
                    {
                        throw new ViperException(ErrorCodes.VerifyFlashFail, $"DUT{_parms.DutId}: Checksum command failed in range  0x{_rangeStartAddress:X} - 0x{rangeEndAddress:X}. Error code 0x{rsp:X}.");
                    }

                    // The two bytes are little-endian, so {0x34, 0x12} gives 0x1234. Only these 16
                    // bits are compared, so a _rangeChecksum above 0xFFFF can never match.
                    uint rangeCrc16 = (uint)(rangeCrcBytes[0] | (rangeCrcBytes[1] << 8));

                    if (_rangeChecksum != rangeCrc16)
                    {
                        throw new ViperException(ErrorCodes.VerifyFlashFail, $"DUT{_parms.DutId}: Checksum error in address range 0x{_rangeStartAddress:X}-0x{(rangeEndAddress):X}. Expected=0x{_rangeChecksum:X4}, Actual=0x{rangeCrc16:X4}");
                    }
                }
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
        #endregion AlgoRL78VerifyFlash

        #region AlgoRL78ReadFlash

        /// <summary>
        /// BeginRange throws every time, so any read of this region fails with ReadFlashFail at the
        /// start of the range, and the message points to Verify instead.
        /// </summary>
        [Serializable]
        public class AlgoRL78ReadFlash : IProduceDataV3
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

            public AlgoRL78ReadFlash(IAlgoFpgaApi api, RL78Parms parameters, long sliceSize)
            {
                this._parms = parameters;
                this._fpgaApi = api;
                this.SliceSize = sliceSize; 
            }
            #region ISliceOperationV3 Members

            public void Read(IMultiSlice dataSlice)
            {
                
            }
            public void BeginRange(IMemoryRegion region, long startSliceIndex)
            {
                throw new ViperException(ErrorCodes.ReadFlashFail, $"Device does not support flash read operation. Use verify operation instead.");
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
        #endregion AlgoRL78ReadFlash
    }
}
