// The start: plays the host's part as AutoCAD Map 3D would. It opens the drawing file named by its argument, loads
// LanvoTro.LANTANIA.dll as NETLOAD does, runs standard input on the command line and prints the drawing at the end.
// All host work is in stubs/AutoCAD.
using System;
using System.IO;
using System.Reflection;
using Autodesk.AutoCAD.ApplicationServices;

namespace LantaniaHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: mono LantaniaHost.exe DRAWING < COMMANDS");
                return 2;
            }
            StandInHost.Open(args[0]);
            var here = Path.GetDirectoryName(typeof(Program).Assembly.Location);
            StandInHost.NetLoad(Assembly.LoadFrom(Path.Combine(here, "LanvoTro.LANTANIA.dll")));
            StandInHost.Run(Console.In);
            Console.Write("\n" + StandInHost.Print());
            return 0;
        }
    }
}
