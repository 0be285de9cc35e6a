// Stand-in for the card reader, not part of PACS Enroller: it writes the Wiegand frames that a
// reader sends on a card swipe to a serial port, so the program can be tried without a reader.
using System;
using System.IO.Ports;
using System.Threading;

namespace CardReader
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 3 || args.Length % 2 == 0)
            {
                Console.WriteLine("usage: CardReader <port> <data> <bits> [<data> <bits> ...]");
                return 1;
            }

            // the settings that MainWindow.ConnectBtn_Loaded uses; leaving the using block closes the port
            using (var serialPort = new SerialPort(args[0], 115200, Parity.None, 8, StopBits.One))
            {
                serialPort.Handshake = Handshake.None;
                serialPort.Open();
                for (int i = 1; i < args.Length; i += 2)
                {
                    // one card swipe a second
                    if (i > 1)
                        Thread.Sleep(1000);
                    serialPort.Write("Info: Wiegand data : " + args[i] + "\r\nInfo: WIEGAND Bit Len: " + args[i + 1] + "\r\n");
                }
            }
            return 0;
        }
    }
}
