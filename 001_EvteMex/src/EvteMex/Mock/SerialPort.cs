using System;
using System.Linq;

namespace EvteMex.Mock
{
    /// <summary>
    /// Replays canned replies keyed on the command byte of the last Write. Read builds the reply,
    /// so each read answers whatever was written before it.
    /// </summary>
    internal class SerialPort
    {
        public int BaudRate { get; set; }
        public Parity Parity { get; set; }
        public StopBits StopBits { get; set; }
        public int DataBits { get; set; }
        public Handshake Handshake { get; set; }
        public bool RtsEnable { get; set; }
        public string name { get; set; }
        public bool IsOpen;

        public int ReadTimeout { get; set; }
        public int WriteTimeout { get; set; }

        private byte lastOp;
        private byte lastFingerRead;
        private int fingerValue;
        /// <summary>
        /// The fixed seed makes the charging flags repeat the same sequence on every run.
        /// </summary>
        private Random charge = new Random(23432);

        public SerialPort()
        {

        }
        public SerialPort(string name)
        {
            this.IsOpen = false;
            this.name = name;
        }
        public void Open()
        {
            this.IsOpen = true;
        }
        public void Close()
        {
            this.IsOpen = false;
        }

        private int incr = 1;


        public void Write(byte[] buffer, int offset, int count)
        {
            // Only buffer[1] is taken as the command. A write of zero or one byte keeps the
            // previous command.
            if (count > 1)
            {
                lastOp = buffer[1];
            }
        }
        private byte getLastFingerValue()
        {
            byte res = lastFingerRead;
            // Alternates 0 and 1, starting at 0, shared across every reply type that calls it.
            lastFingerRead = (byte)(1 - lastFingerRead);
            return res;
        }
        public int Read(byte[] output, int offset, int count)
        {
            
            // Read ignores offset and fills from index 0. It returns count even when fewer bytes
            // were set, such as 3 for the handshake.
            if (lastOp == 0x10) // sensor value
            {
                // Next(0, 2) yields 0 or 1, so this byte is 0 or 2.
                byte charging = (byte)(charge.Next(0, 2) * 2);
                output[0] = (byte)getLastFingerValue();
                output[1] = 0xAA;
                output[2] = 0x10;
                output[3] = 0x5A;
                output[4] = charging;
                output[5] = 0x0;
                output[6] = 0x0;
                output[7] = 0x0;
                output[8] = 0x0;
                output[9] = 0xFC;
                output[10] = 0x0;

            }
            else if (lastOp == 15) // Force value
            {
                // Clamping happens before sending, so each end value goes out twice: 254, 255,
                // 255, 254 and 1, 0, 0, 1.
                if (fingerValue < 0)
                {
                    fingerValue = 0;
                    incr = -incr;
                }
                else if (fingerValue > 255)
                {
                    fingerValue = 255;
                    incr = -incr;
                }
                output[0] = (byte)getLastFingerValue();
                output[1] = 0xAA;
                output[2] = 0x0F;
                output[3] = (byte)fingerValue;
                output[4] = (byte)fingerValue;
                output[5] = (byte)fingerValue;
                output[6] = 0;
                output[7] = 25;
                output[8] = 25;
                output[9] = 25;
                output[10] = 168; // flexion sensors
                // Needs an output of at least 12 bytes. The checksum covers the whole array except
                // its last byte, so a longer buffer changes the value.
                output[11] = getCrc(output);
                fingerValue += incr;
            }
            else if (lastOp == 3) // handshake
            {
                output[0] = 0x55;
                output[1] = (byte)lastOp;
                output[2] = 2;
            }
            else
            {
                output[0] = (byte)getLastFingerValue();
                output[1] = 0xAA;
                output[2] = 0;
                output[3] = 1;
                output[4] = 0xE;
                output[5] = lastOp;
            }
            return count;
        }

        public void DiscardInBuffer()
        {
        }
        public void DiscardOutBuffer()
        {
        }

        public static string[] GetPortNames()
        {
            return new string[] { "Test" };
        }

        private byte getCrc(byte[] b)
        {
            // compute CRC starting from the two first bytes of a command (header)
            var res = (byte)(b[1] ^ b[2]);

            for (var idx = 3; idx < (b.Length - 1); idx++)
            {
                res ^= b[idx];
            }

            res ^= 0xFF;
            // The checksum is never 10; that value is sent as 9.
            return (byte)((res == 10) ? 9 : res);
        }
    }
}
