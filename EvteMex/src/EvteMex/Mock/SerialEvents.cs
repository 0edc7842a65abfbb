using System;

namespace EvteMex.Mock
{
    /// <summary>
    /// Arguments of SerialPort.DataReceived, as in System.IO.Ports (Dongle reads no member).
    /// </summary>
    internal class SerialDataReceivedEventArgs : EventArgs
    {
    }

    /// <summary>
    /// Arguments of SerialPort.ErrorReceived, as in System.IO.Ports (Dongle reads no member).
    /// </summary>
    internal class SerialErrorReceivedEventArgs : EventArgs
    {
    }

    /// <summary>
    /// Handler of SerialPort.DataReceived.
    /// </summary>
    internal delegate void SerialDataReceivedEventHandler(object sender, SerialDataReceivedEventArgs e);

    /// <summary>
    /// Handler of SerialPort.ErrorReceived.
    /// </summary>
    internal delegate void SerialErrorReceivedEventHandler(object sender, SerialErrorReceivedEventArgs e);
}
