/*
 * Applies power to the MCU: EX1 is driven low, then the I/O supply is switched on at VioVoltage
 * through VioPowerUp. Run waits 10 ms before returning, so the next operation starts only 10 ms
 * after the supply comes on.
 */
using System;
using AlgoPhy;
using DataIO.Viper.DriverInterface.Driver;
using System.Collections.ObjectModel;
using System.Threading;

namespace AlgoSylavioRL78;

[Serializable]
public class AlgoRL78PowerUpOperation : IRun, IOperation
{
    protected static readonly DataIO.Logger.DAIOLogger Logger = DataIO.Logger.DAIOLogManager.GetCurrentClassLogger();

    private IAlgoFpgaApi _fpgaApi;
    private bool _enabled = true;

    public AlgoRL78PowerUpOperation(IAlgoFpgaApi fpgaApi)
    {
        _fpgaApi = fpgaApi;
        VioVoltage = 3.3f;
    }

    /// <summary>
    /// Read on each Run call; the constructor sets 3.3 V, and a new value takes effect on the next
    /// Run.
    /// </summary>
    public float VioVoltage { get; set; }
    public bool Optional => false;
    public bool Enabled { get => _enabled; set => _enabled = value; }
    public string Name => "MCU Power Up";
    public bool ModifiesDevice => false;
    public bool RunSerial => false;

    public void Run()
    {
        // EX1 is set low before the supply comes up, the same level that power-down leaves it at.
        _fpgaApi.SetPin("EX1", false);
        _fpgaApi.VioPowerUp(VioVoltage);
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
