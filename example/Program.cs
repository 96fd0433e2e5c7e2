/*
 * Registers both handlers on IxretecUsb before connecting, then writes the text, the line values
 * and a line request in that order, and blocks the main thread on one event. The packet handler
 * counts the echoed bytes down and notes the line-state answer. Either handler can set the event,
 * so Main goes on to disconnect after both answers, after a lost connection or after the timeout.
 */
using System;
using System.Text;
using System.Threading;
using Ixretec.Usb.Stubs;

namespace Ixretec.Usb.Example
{
    /// <summary>
    /// Runs IxretecUsb over the stand-in device from stubs/: sends the text from the command line,
    /// which the device loops back, then sets RTS and asks for the line states.
    /// </summary>
    public class Program
    {
        public static void Main(string[] args)
        {
            // Arguments are joined with single spaces; with none, the five bytes of "hello" are
            // sent.
            byte[] text = Encoding.UTF8.GetBytes(args.Length > 0 ? string.Join(" ", args) : "hello");
            int textLeft = text.Length;
            bool linesRead = false;
            ManualResetEvent answered = new ManualResetEvent(false);

            StandInDevice device = new StandInDevice("example-device");
            IxretecUsb usb = new IxretecUsb();

            usb.PacketReadCompleted += delegate(object sender, PacketReadCompletedEventArgs e)
            {
                string data = e.Data == null ? string.Empty : Encoding.UTF8.GetString(e.Data);
                Console.WriteLine("{0} \"{1}\": CTS {2}, DSR {3}, DCD {4}, RING {5}", e.Type, data, OnOff(e.Cts), OnOff(e.Dsr), OnOff(e.Dcd), OnOff(e.Ring));

                // Counts down by each data packet's length, since the echo may arrive in several
                // chunks; the event is set only once every byte and the line states are back.
                if (e.Type == PacketType.Data)
                    textLeft -= e.Data.Length;
                else if (e.Type == PacketType.FlowControlValues)
                    linesRead = true;

                if (textLeft <= 0 && linesRead)
                    answered.Set();
            };
            usb.ConnectionLost += delegate(object sender, EventArgs e)
            {
                Console.WriteLine("Connection lost");
                answered.Set();
            };

            if (!usb.Connect("example-device"))
            {
                Console.WriteLine("No device");
                return;
            }

            usb.WriteData(text);
            usb.WriteFlowControlValues(true, false);
            usb.WriteFlowControlRequest();

            if (!answered.WaitOne(TimeSpan.FromSeconds(5)))
                Console.WriteLine("No answer within 5 seconds");

            usb.Disconnect();
        }

        private static string OnOff(bool line)
        {
            return line ? "on" : "off";
        }
    }
}
