namespace AlgoSylavioRL78
{
    using AlgoPhy;

    public partial class AlgoRL78
    {
        /// <summary>
        /// FpgaApi as the MB3_V03 design, set by Init; null when the host hands in another design
        /// or none.
        /// </summary>
        public VhdlMB3_V03Api FpgaApiMb3V03 { get; set; }
    }
}
