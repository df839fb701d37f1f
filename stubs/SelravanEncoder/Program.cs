// Stand-in for the Selravan card encoder, a device that cannot be had here: serves one card on a
// pseudo-terminal linked at the given path.
using System;
using System.Threading;

namespace SelravanEncoder
{
    internal static class Program
    {
        /// <summary>
        /// SelravanEncoder.exe linkPath cardFile: the card starts on the reader. Lines typed on the
        /// input: remove, insert, show.
        /// </summary>
        public static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.WriteLine("usage: SelravanEncoder.exe linkPath cardFile");
                return 1;
            }
            using (PseudoTerminalEncoder encoder = new PseudoTerminalEncoder(args[0]))
            {
                encoder.setWords(PseudoTerminalEncoder.readCardFile(args[1]));
                encoder.frameLog = frame => Console.WriteLine("[" + DateTime.Now.ToString() + "] - [SelravanEncoder] " + frame);
                Console.WriteLine("[" + DateTime.Now.ToString() + "] - [SelravanEncoder] Serving " + args[1] + " on " + args[0] + " (" + encoder.slaveName + "), card on the reader. Type remove, insert or show.");
                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    switch (line.Trim())
                    {
                        case "remove":
                            encoder.cardPresent = false;
                            Console.WriteLine("[" + DateTime.Now.ToString() + "] - [SelravanEncoder] CARD REMOVED");
                            break;
                        case "insert":
                            encoder.cardPresent = true;
                            Console.WriteLine("[" + DateTime.Now.ToString() + "] - [SelravanEncoder] CARD INSERTED");
                            break;
                        case "show":
                            for (int i = 0; i < PseudoTerminalEncoder.CARD_BYTES / 4; i++)
                            {
                                Console.WriteLine("WORD " + i.ToString("D2") + ": " + encoder.getWord(i).ToString("X8"));
                            }
                            break;
                        case "":
                            break;
                        default:
                            Console.WriteLine("[" + DateTime.Now.ToString() + "] - [SelravanEncoder] Unknown command \"" + line.Trim() + "\": remove, insert or show");
                            break;
                    }
                }
                // No more input (started in the background): keep serving until stopped.
                Thread.Sleep(Timeout.Infinite);
            }
            return 0;
        }
    }
}
