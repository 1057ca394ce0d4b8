using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using CALCAPI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CALCAPI.Tests
{
    /// <summary>
    /// One CALCDevice, connected to the stand-in unit by FindAndConnectToDevice as a host does,
    /// shared by the device tests. It records every status and processed message.
    /// </summary>
    public class DeviceFixture : IDisposable
    {
        private readonly List<DataProcessedEventArgs> mEvents = new List<DataProcessedEventArgs>();

        public CALCDevice Device { get; } = new CALCDevice();
        public ConcurrentQueue<ConnectionStatus> Statuses { get; } = new ConcurrentQueue<ConnectionStatus>();

        public DeviceFixture()
        {
            Device.ConnectionStatusChanged += (sender, e) => Statuses.Enqueue(e.connectionStatus);
            Device.DataProcessed += (sender, e) => { lock (mEvents) mEvents.Add(e); };
            Connect();
        }

        /// <summary>
        /// Connects as a host does and leaves the unit in active mode: the search forces setup
        /// mode on a port that has not proved itself within 2 s.
        /// </summary>
        public void Connect()
        {
            int connections = Statuses.Count(s => s == ConnectionStatus.Status_Connected);
            Device.FindAndConnectToDevice();
            Assert.True(WaitUntil(() => Statuses.Count(s => s == ConnectionStatus.Status_Connected) > connections));
            // A SETUP that the search queued before the status changed is answered within this
            // second; then the unit is taken back to active mode.
            Thread.Sleep(1000);
            BackToActiveMode();
        }

        /// <summary>
        /// The messages processed since the last ClearEvents, in the order they were reported.
        /// </summary>
        public List<DataProcessedEventArgs> Events()
        {
            lock (mEvents) return mEvents.ToList();
        }

        public void ClearEvents()
        {
            lock (mEvents) mEvents.Clear();
        }

        public bool WaitForEvent(ProcessedMessageType type, int seconds = 30)
        {
            return WaitUntil(() => Events().Any(e => e.MessageType == type), seconds);
        }

        public bool WaitForLine(string start, int seconds = 30)
        {
            return WaitUntil(() => Events().Any(e => e.ReceivedString != null && e.ReceivedString.StartsWith(start)), seconds);
        }

        /// <summary>
        /// Leaves setup mode and waits until the unit is in active mode with nothing left to send.
        /// </summary>
        public void BackToActiveMode()
        {
            Device.ExitDeviceSetupMode();
            WaitForActiveMode();
        }

        /// <summary>
        /// Waits until the unit is in active mode with nothing left to send.
        /// </summary>
        public void WaitForActiveMode()
        {
            Assert.True(WaitUntil(() => !Device.inSetupMode && !Device.StillSending()));
        }

        public static bool WaitUntil(Func<bool> condition, int seconds = 30)
        {
            DateTime deadline = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.Now > deadline)
                    return false;
                Thread.Sleep(50);
            }
            return true;
        }

        public void Dispose()
        {
            Device.Close();
        }
    }
}
