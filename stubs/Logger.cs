// Stand-in for the programmer host's driver framework: its logger, writing to standard error.
namespace DataIO.Logger
{
    using System;

    public class DAIOLogger
    {
        public void Info(string format, params object[] args)
        {
            // Interpolated messages come without arguments and may hold braces of their own.
            Console.Error.WriteLine(args.Length == 0 ? format : string.Format(format, args));
        }
    }

    public static class DAIOLogManager
    {
        public static DAIOLogger GetCurrentClassLogger()
        {
            return new DAIOLogger();
        }
    }
}
