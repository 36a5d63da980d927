/*
 * Holds the device details gathered for an AlgoRL78 instance, together with the back-reference to
 * that instance and a ready flag. Init binds the owner and clears every device field, while Reset
 * clears those fields alone.
 */
namespace AlgoSylavioRL78
{
    public class AlgoRL78Data
    {
        public AlgoRL78Data()
        {
            this.IsInitialized = false;
            this.Ref = null;
        }

        public bool IsInitialized { get; set; }

        public AlgoRL78 Ref;

        public byte[] DeviceCode { get; set; }

        public byte[] DeviceName { get; set; }

        public uint LastAddressOfCodeFlash { get; set; }

        public uint LastAddressOfDataFlash { get; set; }

        public byte[] DeviceOptions { get; set; }

        public byte[] SecurityData { get; set; }

        public int[] FwVersion { get; set; }

        /// <summary>
        /// Calling Init again rebinds the owner and wipes any device data read earlier.
        /// </summary>
        public void Init(AlgoRL78 classRef)
        {
            this.Ref = classRef;
            this.Reset();
            this.IsInitialized = true;
        }

        /// <summary>
        /// Ref and IsInitialized are left as they are, so the data can be cleared without unbinding
        /// the owner.
        /// </summary>
        public void Reset()
        {
            this.DeviceCode = null;
            this.DeviceName = null;
            this.LastAddressOfCodeFlash = 0;
            this.LastAddressOfDataFlash = 0;
            this.DeviceOptions = null;
            this.SecurityData = null;
            this.FwVersion = null;
        }
    }
}
