using System;
using System.IO;
using System.IO.Ports;
using System.Management;
using System.Threading;
using Nefarius.ViGEm.Client;
using Nefarius.ViGEm.Client.Targets;
using Nefarius.ViGEm.Client.Targets.Xbox360;

namespace DuoPinball
{
    public class Program
    {
        // Make controller object available to all functions
        static IXbox360Controller controller;
        public static int timer;
        public static bool debug = false;
        // Received characters not yet handled: the start of a frame that is split across data
        // events, or the frames after the first when several arrive together
        static string received = "";

        public static void Main()
        {
            Console.Title = "Duo Pinball Wrapper v1.3 by Northwind Labs";

            // Initialize a new controller
            var client = new ViGEmClient();
            controller = client.CreateXbox360Controller();

            // And connect to it
            controller.Connect();

            // Set controller sliders and axis defaults
            controller.SetAxisValue(Xbox360Axis.RightThumbY, 0);
            // Both triggers and the right stick start at rest, so the virtual pad reports nothing
            // pressed until the first frame arrives.
            controller.SetSliderValue(Xbox360Slider.LeftTrigger, 0);
            controller.SetSliderValue(Xbox360Slider.RightTrigger, 0);

            // ConnectDuo returns after each failure, and this loop starts a new connection attempt
            // for the life of the program.
            while (true) ConnectDuo();
        }

        public static void ConnectDuo()
        {
            // Reset timeout on power saving
            timer = 0;

            // returns serial Port for "duo" or "custom"
            // A failure to find or open it has been reported, and this attempt ends
            string portName = FindDuo();
            if (portName == "") return;
            SerialPort sp = ConnectSerial(portName);
            if (!sp.IsOpen) return;

            // Clear console screen
            Console.Clear();
            Console.WriteLine("Connected!  Try pressing the flipper buttons to confirm operation.\n");
            Console.WriteLine("          ----------------------------------------------------------");
            Console.WriteLine("          |   Duo Pinball Control  |  Simulated Xbox 360 Control   |");
            Console.WriteLine("          |------------------------|-------------------------------|");

            // Control Duo Pinball until power saving fallback is triggered
            while (sp.CDHolding && timer < 280)
            {
                Thread.Sleep(1000);

                // Only output in debug mode, otherwise it is constantly spewing out
                if (debug == true) { Console.Write(timer.ToString() + " " + sp.CDHolding.ToString() + "\r"); }

                Interlocked.Increment(ref timer);
            }

            // Fallback is called here
            sp.Close();
            Failure("Duo Pinball fell asleep, out of range or battery failure.");
        }

        /// <summary>
        /// Failure reports an error and returns; the caller ends its connection attempt and Main
        /// starts the next one.
        /// </summary>
        public static void Failure(string error)
        {
            Console.WriteLine(error);
            Thread.Sleep(1000); // Give use time to read error
        }

        public static String FindDuo()
        {
            // Output
            Console.WriteLine("Searching for Duo Pinball, please wait...");

            string PortName = null;

            // Look for the Duo Pinball device ID
            try
            {
                using ManagementObjectSearcher Searcher = new ManagementObjectSearcher("root\\CIMV2", "SELECT DeviceID,PNPDeviceID,Caption from Win32_SerialPort");
                using ManagementObjectCollection results = Searcher.Get();
                foreach (ManagementObject queryObj in results)
                {
                    // A port is matched by a fragment of its Plug and Play device ID, and the
                    // first match is used. Other serial ports are skipped.
                    if (queryObj["PNPDeviceID"].ToString().Contains("VID&00010039_PID&5035"))
                    {
                        PortName = queryObj["DeviceID"].ToString();

                        // Kill search
                        Searcher.Dispose();

                        // Output
                        Console.Write("Duo Pinball ID found on " + queryObj["DeviceID"].ToString() + ", ");
                        break;
                    }

                    // Dispose object if not a match
                    queryObj.Dispose();
                }
            }
            catch (ManagementException e)
            {
                Console.WriteLine("Unable to read list of COM ports from WMI!" + e.Message);
            }

            if (String.IsNullOrEmpty(PortName))
            {
                Failure("\nUnable to find the Duo Pinball COM port.\r\n\nPlease ensure it is paired with Bluetooth and the COM port is ticked in the services tab.");
            }
            else
            {
                return PortName;
            }

            // Reached only after Failure has reported that no port was found.
            return "";
        }

        public static SerialPort ConnectSerial(string serialport)
        {
            // Configure serial properties
            SerialPort sp = new SerialPort(serialport);
            sp.BaudRate = 9600;
            sp.Parity = Parity.None;
            sp.StopBits = StopBits.One;
            sp.DataBits = 8;
            sp.Handshake = Handshake.None;
            // The handler is attached before Open so that no early data event is missed. It runs
            // on a serial-port worker thread, not on the main thread.
            sp.DataReceived += new SerialDataReceivedEventHandler(DataReceivedHandler);
            sp.ReadTimeout = 500;
            sp.WriteTimeout = 500;

            // Something horribly went wrong!
            try
            {
                sp.Open();
            }
            catch (Exception)
            {
                // Failure reports it, and the unopened port is disposed and returned to the caller.
                Failure("No response!\r\n\nDevice may be asleep or crashed, try pressing a flipper button to wake it up.\n\rIf the problem persists try removing and reinserting the batteries.");
                sp.Dispose();
            }

            return sp;
        }

        public static void DataReceivedHandler(object sender, SerialDataReceivedEventArgs e)
        {
            // Reset timeout
            timer = 0;

            SerialPort sp = (SerialPort)sender;
            received += sp.ReadExisting();

            // Handle one piece: the 6 characters of a frame from its first prefix character (138
            // after the shift), or what comes before the next one. A frame's missing rest waits
            // for the next data event, and what follows a piece is handled after it.
            int next = received.IndexOf((char)(138 - 48));
            int end = next == 0 ? 6 : next < 0 ? received.Length : next;
            if (end > received.Length) return;
            char[] buffer = received.Substring(0, end).ToCharArray();
            received = received.Substring(end);

            // Convert received signals to bytes
            byte[] bytes = new byte[buffer.Length];
            for (int i = 0; i < buffer.Length; i++)
            {
                bytes[i] = Convert.ToByte(buffer[i]);
                // Each received char is narrowed to a byte and shifted up by 48, so a raw 0 reads
                // as 48 and a raw 1 as 49. Every protocol check below compares against these
                // shifted values, so changing the offset means changing all of them.
                bytes[i] += 48; // Always add 48
            }

            // Convert bytes to text
            string t = "";
            for (int i = 0; i < buffer.Length; i++)
            {
                t = t + bytes[i].ToString() + " ";
            }

            // Duo Pinball Communication Stuff, talk in bytes

            // Signal prefix should be 138 on all commands with narry a single deviation
            if (bytes.Length == 6 && bytes[0] == 138 && bytes[1] == 111)
            {
                // Valid Flipper Signals
                if (bytes[2] == 49)
                {
                    // bytes[3] holds the flipper state after the +48 shift: 48 none, 49 left, 50
                    // right, 51 both. Any other value leaves both triggers unchanged.
                    if (bytes[3] == 48)
                    {
                        Console.Write("          | Flippers Released      | Left & Right Trigger Released |\r");

                        controller.SetSliderValue(Xbox360Slider.LeftTrigger, 0);
                        controller.SetSliderValue(Xbox360Slider.RightTrigger, 0);
                    }
                    else if (bytes[3] == 49)
                    {
                        Console.Write("          | Left Flipper           | Left Trigger Fully Depressed  |\r");

                        controller.SetSliderValue(Xbox360Slider.LeftTrigger, 255);
                        controller.SetSliderValue(Xbox360Slider.RightTrigger, 0);
                    }
                    else if (bytes[3] == 50)
                    {
                        Console.Write("          | Right Flipper          | Right Trigger Fully Depressed |\r");

                        controller.SetSliderValue(Xbox360Slider.RightTrigger, 255);
                        controller.SetSliderValue(Xbox360Slider.LeftTrigger, 0);
                    }
                    else if (bytes[3] == 51)
                    {
                        Console.Write("          | Both Flippers          | Left & Right Triggers Pressed |\r");

                        controller.SetSliderValue(Xbox360Slider.LeftTrigger, 255);
                        controller.SetSliderValue(Xbox360Slider.RightTrigger, 255);
                    }
                }
                else if (bytes[2] == 50)
                {
                    // Ball launcher no press
                    if (bytes[5] == 49)
                    {
                        Console.Write("          | Ball Launcher Button   |     Right Stick Released      |\r");

                        controller.SetAxisValue(Xbox360Axis.RightThumbY, 0);
                    }
                    else
                    {
                        // Convert to a value Xbox360 will understand in terms of percentage
                        // ( 1-5 / 5 ) * 100 = (20th, 40th, 60th, 80th, 100th)
                        int percent = bytes[3] - 47;

                        // 1-5 fifths of the full range gives us values between 6553 and 32768,
                        // however, we need - to represent the backward facing motion
                        int axisvalue = percent * -32768 / 5;

                        Console.Write("          | Ball Launcher {0}\t   |     Right Stick Y Axis {1,6} |\r", percent, axisvalue);

                        controller.SetAxisValue(Xbox360Axis.RightThumbY, (short)axisvalue);
                    }
                }
                else if (debug == true)
                { Console.WriteLine("          | Unknown Command: {0}\r", t); }
            }
            else if (debug == true)
            { Console.WriteLine("          | Garbage Received: {0}\r", t); }

            if (received.Length > 0) DataReceivedHandler(sender, e);
        }

        public static void Log(string logMessage, TextWriter w)
        {
            w.Write("\r\nLog Entry : ");
            w.WriteLine("{0} {1}", DateTime.Now.ToLongTimeString(),
                DateTime.Now.ToLongDateString());
            w.WriteLine("  :");
            w.WriteLine("  :{0}", logMessage);
            w.WriteLine("-------------------------------");
        }
    }
}
