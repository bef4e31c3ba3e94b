/*
 * Exits with 2 after a usage line when no game folder is given; otherwise returns Host.Run's
 * result for the folder and the optional second argument, or null when it is absent.
 */
using System;

namespace GameHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                System.Console.Error.WriteLine("usage: example <game folder> [script]");
                return 2;
            }
            return Host.Run(args[0], args.Length > 1 ? args[1] : null);
        }
    }
}
