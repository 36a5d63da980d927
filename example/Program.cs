// The start: an example host that runs the driver's jobs on the hardware stand-in, one chip in the
// socket for the whole run. Its arguments, in order: Name=Value settings, image file paths and the
// jobs EraseProgramVerify, ReadOnly and EmptySocket.
using System;
using AlgoSylavioRL78;
using ProgrammerHost;
using ViperExceptions;

var runner = new JobRunner(() => new AlgoRL78()) { Out = Console.Out };
var passed = true;
foreach (var argument in args)
{
    if (argument is "EraseProgramVerify" or "ReadOnly" or "EmptySocket")
    {
        try
        {
            runner.Run(argument);
            Console.WriteLine($"{argument}: PASS");
            foreach (var region in runner.ReadData)
            {
                Console.WriteLine($"{region.Key}: {Convert.ToHexString(region.Value)}");
            }

            if (argument == "EmptySocket")
            {
                Console.WriteLine(runner.SocketEmpty ? "Socket: empty" : "Socket: occupied");
            }
        }
        catch (ViperException e)
        {
            passed = false;
            Console.WriteLine($"{argument}: FAIL {e.ErrorCode}: {e.Message}");
        }
        catch (Exception e)
        {
            passed = false;
            Console.WriteLine($"{argument}: FAIL {e.GetType().Name}: {e.Message}");
        }

        if (runner.DeviceInfo != null)
        {
            Console.WriteLine(runner.DeviceInfo);
        }
    }
    else if (argument.Contains('='))
    {
        var setting = argument.Split('=', 2);
        runner.Set(setting[0], setting[1]);
    }
    else
    {
        runner.ImagePath = argument;
    }
}

return passed ? 0 : 1;
