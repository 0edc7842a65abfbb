using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace EvteMex.Mock
{
    /// <summary>
    /// The project's simulated dongle for the Mock build configuration (define MOCK): it stands in
    /// for System.IO.Ports.SerialPort in ZenmeTec.Dongle and Program.GuiRequests.cs. Port "COM3", and the
    /// wired gateway's port Constant.UI_COM_PORT, reach SimulatedDongle.Instance and its two
    /// devices (one port at a time); written bytes go to that firmware, its replies are queued
    /// here and announced with DataReceived from the port's own thread.
    /// </summary>
    internal class SerialPort
    {
        public int BaudRate { get; set; }
        public Parity Parity { get; set; }
        public StopBits StopBits { get; set; }
        public int DataBits { get; set; }
        public Handshake Handshake { get; set; }
        public bool DtrEnable { get; set; }
        public bool RtsEnable { get; set; }
        public string PortName { get; set; }
        public bool IsOpen { get { return isOpen; } }

        // -1 is SerialPort.InfiniteTimeout, the default of the real port.
        public int ReadTimeout { get; set; } = -1;
        public int WriteTimeout { get; set; } = -1;

        public event SerialDataReceivedEventHandler DataReceived;

        /// <summary>
        /// The simulated link has no framing, parity or overrun errors, so this never fires.
        /// </summary>
        public event SerialErrorReceivedEventHandler ErrorReceived { add { } remove { } }

        private volatile bool isOpen;
        private readonly List<byte> inBuffer = new List<byte>();
        // One per Open, so an event thread left from a previous Open cannot take a later signal.
        private AutoResetEvent bytesArrived;

        public SerialPort()
        {

        }
        public SerialPort(string name)
        {
            this.PortName = name;
        }
        public void Open()
        {
            if (isOpen)
            {
                throw new InvalidOperationException("The port is already open.");
            }
            // What System.IO.Ports throws on Windows for a port name that does not exist.
            if (PortName != SimulatedDongle.PortName && PortName != Constant.UI_COM_PORT)
            {
                throw new IOException($"The port '{PortName}' does not exist.");
            }

            var arrived = new AutoResetEvent(false);
            bytesArrived = arrived;
            SimulatedDongle.Instance.Attach(this);
            isOpen = true;
            new Thread(() => RaiseDataReceived(arrived)) { IsBackground = true, Name = "Mock serial events" }.Start();
        }
        public void Close()
        {
            if (!isOpen)
            {
                return;
            }
            isOpen = false;
            SimulatedDongle.Instance.Detach(this);
            DiscardInBuffer();
            bytesArrived.Set();
        }

        public int BytesToRead
        {
            get
            {
                lock (inBuffer)
                {
                    return inBuffer.Count;
                }
            }
        }

        /// <summary>
        /// The bytes reach the simulated dongle at once; it answers from its own thread.
        /// </summary>
        public void Write(byte[] buffer, int offset, int count)
        {
            if (!isOpen)
            {
                throw new InvalidOperationException("The port is closed.");
            }
            SimulatedDongle.Instance.Receive(buffer, offset, count);
        }

        /// <summary>
        /// Like the real port: waits up to ReadTimeout for the first byte, then returns what is
        /// queued, at most count bytes, from offset on.
        /// </summary>
        public int Read(byte[] buffer, int offset, int count)
        {
            if (!isOpen)
            {
                throw new InvalidOperationException("The port is closed.");
            }
            lock (inBuffer)
            {
                while (inBuffer.Count == 0)
                {
                    if (!Monitor.Wait(inBuffer, ReadTimeout))
                    {
                        throw new TimeoutException("The operation has timed out.");
                    }
                }
                int n = Math.Min(count, inBuffer.Count);
                inBuffer.CopyTo(0, buffer, offset, n);
                inBuffer.RemoveRange(0, n);
                return n;
            }
        }

        public void DiscardInBuffer()
        {
            lock (inBuffer)
            {
                inBuffer.Clear();
            }
        }
        public void DiscardOutBuffer()
        {
            // Written bytes are handed to the simulated dongle at once, so nothing waits here.
        }

        public static string[] GetPortNames()
        {
            return new string[] { SimulatedDongle.PortName };
        }

        /// <summary>
        /// Called by the simulated dongle with the bytes it sends.
        /// </summary>
        internal void Deliver(byte[] bytes)
        {
            lock (inBuffer)
            {
                inBuffer.AddRange(bytes);
                Monitor.PulseAll(inBuffer);
            }
            bytesArrived.Set();
        }

        /// <summary>
        /// One DataReceived per arrival, one at a time, in arrival order. A handler that leaves
        /// bytes unread gets them with the next arrival.
        /// </summary>
        private void RaiseDataReceived(AutoResetEvent arrived)
        {
            while (true)
            {
                arrived.WaitOne();
                if (!isOpen || arrived != bytesArrived)
                {
                    return;
                }
                if (BytesToRead > 0)
                {
                    DataReceived?.Invoke(this, new SerialDataReceivedEventArgs());
                }
            }
        }
    }
}
