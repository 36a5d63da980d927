/*
 * Takes the MCU out of power: EX1 is driven low first, then after a 1 ms pause the I/O supply is
 * switched off through VioPowerDown. Run blocks for a further 10 ms after that, so whatever runs
 * next finds the supply already down.
 */
using System;
using AlgoPhy;
using DataIO.Viper.DriverInterface.Driver;
using System.Collections.ObjectModel;
using System.Threading;

namespace AlgoSylavioRL78;

[Serializable]
public class AlgoRL78PowerDownOperation : IRun, IOperation
{
    private IAlgoFpgaApi _fpgaApi;
    /// <summary>
    /// Starts as true, so the operation runs unless it is disabled through Enabled.
    /// </summary>
    private bool _enabled = true;

    public AlgoRL78PowerDownOperation(IAlgoFpgaApi fpgaApi)
    {
        _fpgaApi = fpgaApi;
    }

    public bool Optional => false;
    public bool Enabled { get => _enabled; set => _enabled = value; }
    public string Name => "MCU Power Down";
    public bool ModifiesDevice => false;
    public bool RunSerial => false;

    public void Run()
    {
        _fpgaApi.SetPin("EX1", false);
        Thread.Sleep(1);
        _fpgaApi.VioPowerDown();
        Thread.Sleep(10);
    }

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
