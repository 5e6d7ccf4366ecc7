using System;
using System.IO;
using System.Linq;
using PearlCommsComponent;

namespace PearlCommsExample
{
    /// <summary>
    /// A caller of the library: prints the panel's info, sends a file to the panel's drive, reads it
    /// back to a local copy and says whether the two match.
    ///   PearlCommsExample.exe COM7 firmware.mot
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: PearlCommsExample.exe port-name local-file");
                return 2;
            }
            var stream = new StreamController();
            var pclink = new PCLink();
            pclink.Port = stream.SetPort(args[0]);

            string info = string.Empty;
            if (!pclink.GetInfo(ref info) || pclink.Aborted())
            {
                Console.WriteLine("No answer from a panel on " + args[0]);
                return 1;
            }
            Console.WriteLine("Panel: " + info);

            string remote = "0:\\" + Path.GetFileName(args[1]);
            string copy = args[1] + ".copy";
            var xfer = new FileTransfer(null, pclink);
            bool sent = xfer.Send(args[1], remote);
            Console.WriteLine(sent ? "Sent " + args[1] + " to " + remote : "Sending " + args[1] + " failed");
            bool read = sent && xfer.Read(remote, copy);
            Console.WriteLine(read ? "Read " + remote + " back to " + copy : "Reading " + remote + " back failed");
            bool same = read && File.ReadAllBytes(args[1]).SequenceEqual(File.ReadAllBytes(copy));
            Console.WriteLine(same ? "The copy matches the file." : "The copy does not match the file.");
            return same ? 0 : 1;
        }
    }
}
