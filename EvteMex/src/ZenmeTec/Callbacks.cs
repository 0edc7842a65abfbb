using System;
using System.Collections.Concurrent;

namespace ZenmeTec
{
    /// <summary>
    /// This exception is raised when the dongle is not connceted. This can happen, for example, when a 
    /// hypothesis is sent but the dongle is offline.
    /// </summary>
    public class DongleNotConnected : Exception
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="DongleNotConnected"/> class.
        /// </summary>
        public DongleNotConnected()
        {
        }
    }

    /// <summary>
    /// Contains event arguments for the event when raw byte data is received from the dongle.
    /// </summary>
    public class DongleDataReceivedEventArgs : EventArgs
    {
        /// <summary>
        /// Gets the raw byte data received from the device.
        /// </summary>
        public byte[] Data { get; private set; }

        /// <summary>
        /// Gets whether the event has been processed to be re-used in future events or not.
        /// </summary>
        /// <seealso cref="BaseDongleSerialPort.ReleaseListeners"/>
        public bool IsProcessed { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="DongleDataReceivedEventArgs"/> class.
        /// </summary>
        /// <param name="data">Raw byte data received from the device.</param>
        public DongleDataReceivedEventArgs(byte[] data)
        {
            // The array is kept as given, not copied, so later changes by the caller show through
            // Data.
            this.Data = data;
            // Starts unprocessed. Processed is the only way to change this, and nothing sets it
            // back to false.
            this.IsProcessed = false;
        }

        /// <summary>
        /// Sets the event as processed.
        /// </summary>
        /// <seealso cref="Processed"/>
        /// <seealso cref="BaseDongleSerialPort.ReleaseListeners"/>
        public void Processed()
        {
            this.IsProcessed = true;
        }
    }

    /// <summary>
    /// Contains event arguments for the event when a parsed command from the dongle is received.
    /// </summary>
    public class DongleMessageReceivedEventArgs : EventArgs
    {
        /// <summary>
        /// Gets one of the responses among <see cref="AcknowledgeResponse"/>, <see cref="ForceResponse"/>,
        /// <see cref="SensorsDataResponse"/> or <see cref="TemperatureResponse"/> as requested by the background 
        /// task anlysing the incoming serial communication.
        /// </summary>
        public ZenmeTecResponse Message { get; private set; }

        /// <summary>
        /// Gets whether the event has been processed to be re-used in future events or not.
        /// </summary>
        /// <seealso cref="Processed"/>
        /// <seealso cref="QuateLinDongle.ReleaseListeners"/>
        public bool IsProcessed { get; private set; }

        /// <summary>
        /// The parsed reply is stored as given, including null.
        /// </summary>
        public DongleMessageReceivedEventArgs(ZenmeTecResponse message)
        {
            this.Message = message;
            this.IsProcessed = false;
        }

        /// <summary>
        /// Sets the event as processed.
        /// </summary>
        /// <seealso cref="IsProcessed"/>
        /// <seealso cref="QuateLinDongle.ReleaseListeners"/>
        public void Processed()
        {
            // Calling this more than once has no further effect.
            this.IsProcessed = true;
        }
    }
}
