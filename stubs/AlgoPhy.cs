// Stand-in for the programmer host's driver framework: the interface to the programmer's FPGA,
// and the loader that hands a helper processor's byte code to it.
namespace AlgoPhy
{
    public interface IAlgoFpgaApi
    {
        void SetPin(string pin, bool level);

        void VioPowerUp(float voltage);

        void VioPowerDown();
    }

    /// <summary>
    /// A helper processor design: the byte code it runs in the FPGA.
    /// </summary>
    public interface IMicroBlaze
    {
        byte[] GetByteCode();
    }

    public static class MicroBlazeHandler
    {
        /// <summary>
        /// Loads the helper's byte code into the FPGA, which (re)starts the helper.
        /// </summary>
        public static void LoadByteCode(IMicroBlaze microBlaze, IAlgoFpgaApi fpgaApi)
        {
            ((VhdlMB3_V03Api)fpgaApi).LoadMicroBlaze(microBlaze.GetByteCode());
        }
    }
}

namespace AlgoPhy.FpgaDesign
{
    /// <summary>
    /// The FPGA design that a driver needs, by name.
    /// </summary>
    public class AlgoVersioning
    {
        public AlgoVersioning(string fpgaDesign)
        {
            this.FpgaDesign = fpgaDesign;
        }

        public string FpgaDesign { get; }
    }
}
