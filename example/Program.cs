using System;
using System.Threading;
using CALCAPI;
using log4net.Config;

namespace CALCAPI.Example
{
    /// <summary>
    /// A host of the library: finds the CALC unit, prints what it sends, reads the system
    /// installation settings, leaves setup mode and closes.
    /// </summary>
    class Program
    {
        static int Main()
        {
            BasicConfigurator.Configure();

            CALCDevice device = new CALCDevice();
            ConnectionStatus status = ConnectionStatus.Status_NotConnected;
            device.ConnectionStatusChanged += delegate (object sender, ConnectionStatusEventArgs e)
            {
                Console.WriteLine("Connection: " + e.connectionStatus);
                status = e.connectionStatus;
            };
            device.DataProcessed += delegate (object sender, DataProcessedEventArgs e)
            {
                Console.WriteLine(e.MessageType + ": " + e.ReceivedString);
            };

            device.FindAndConnectToDevice();
            WaitUntil(() => status != ConnectionStatus.Status_NotConnected, 60);
            if (status != ConnectionStatus.Status_Connected)
            {
                Console.WriteLine("No CALC unit: " + status);
                return 1;
            }
            Console.WriteLine("Connected on " + device.GetConnectedPort());

            // One burst of live lines has been parsed a second after the first one arrived.
            Thread.Sleep(1000);
            Print("RawData", device.RawData);
            Print("Raw2Data", device.Raw2Data);
            Print("Dat1Data", device.Dat1Data);
            Print("Dat2Data", device.Dat2Data);

            device.RequestSystemInstallationSettings();
            WaitUntil(() => !device.StillSending(), 60);
            // The last request has left the queue; give its answer a moment to arrive.
            Thread.Sleep(1000);
            Print("SystemInstallation", device.calcSettings.SystemInstallation);

            device.ExitDeviceSetupMode();
            WaitUntil(() => !device.StillSending() && !device.inSetupMode, 60);
            device.Close();
            return 0;
        }

        static void WaitUntil(Func<bool> condition, int seconds)
        {
            DateTime deadline = DateTime.Now.AddSeconds(seconds);
            while (!condition() && DateTime.Now < deadline)
            {
                Thread.Sleep(100);
            }
        }

        static void Print(string name, object values)
        {
            Console.WriteLine(name + ":");
            foreach (var property in values.GetType().GetProperties())
            {
                Console.WriteLine("    " + property.Name + " = " + property.GetValue(values));
            }
        }
    }
}
