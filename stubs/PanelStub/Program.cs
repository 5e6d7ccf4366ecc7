/*
 * Starts the stand-ins for the panel and its serial line:
 *
 *   mono PanelStub.exe COM7 drive-folder [--version 1.06] [--nodes 2,5] [--serial 1000001]
 *
 * COM7 becomes a link in the current folder to the PC's end of the line; drive-folder is the
 * panel's drive 0:. It runs until it is stopped.
 */
using System;
using System.Linq;

namespace PanelStub
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 2 || args.Length % 2 != 0)
            {
                Console.Error.WriteLine("usage: PanelStub.exe COMn drive-folder [--version 1.07] [--nodes 2,5] [--serial n]");
                return 2;
            }
            var panel = new Panel(args[1], Console.Out);
            for (int i = 2; i < args.Length; i += 2)
            {
                if (args[i] == "--version")
                    panel.Version = args[i + 1];
                else if (args[i] == "--nodes")
                    panel.Nodes = args[i + 1].Split(',').Select(int.Parse).ToList();
                else if (args[i] == "--serial")
                    panel.SerialNumber = int.Parse(args[i + 1]);
            }
            using (var line = new SerialLine(args[0]))
            {
                Console.WriteLine("panel v{0} on {1}, drive 0: is {2}", panel.Version, args[0], args[1]);
                panel.Run(line.Input, line.Output);
            }
            return 0;
        }
    }
}
