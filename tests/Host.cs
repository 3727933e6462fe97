using System;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using Xunit;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

// The tests share the host's one drawing and command line.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LanvoTro.LANTANIA.Tests
{
    /// <summary>Drives the host stand-in as the example does: a drawing, the plug-in loaded as NETLOAD does, a command line.</summary>
    internal static class Host
    {
        /// <summary>The README's sample: block M7 with lots 1 and 2 (handles 3, 4), each holding a building (7, 8) with its CUV.</summary>
        internal static readonly string Block = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sample-drawing.txt"));

        internal static Document Doc => Application.DocumentManager.MdiActiveDocument;

        internal static string Open(string drawing, string commands = "")
        {
            StandInHost.Open(drawing, "test.dwg");
            StandInHost.NetLoad(typeof(Commands).Assembly);
            return Type(commands);
        }

        /// <summary>Lines typed on the command line; what the host printed.</summary>
        internal static string Type(string commands) => Capture(() => StandInHost.Run(new StringReader(commands)));

        /// <summary>A public call whose prompts take the given answers, as sent to the command line.</summary>
        internal static string Call(Action call, string answers = "")
        {
            if (answers.Length > 0) Doc.SendStringToExecute(answers + "\n", true, false, false);
            return Capture(call);
        }

        internal static string Drawing => StandInHost.Print();

        private static string Capture(Action action)
        {
            var output = new StringWriter();
            var console = Console.Out;
            Console.SetOut(output);
            try { action(); }
            finally { Console.SetOut(console); }
            return output.ToString();
        }
    }
}
