using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ZenmeTec;

namespace EvteMex.Mock
{
    /// <summary>
    /// One device of the simulated dongle: master, slave 1 and slave 2 thimbles and the control
    /// unit, with their config parameters, status flags, tracking stream and texture upload.
    /// </summary>
    internal partial class SimulatedDevice
    {
        private const int SAMPLE_SIZE = 53;
        private const int SAMPLES_PER_PACK = 2;
        private const int TEXTURE_SLOTS = 200;
        private const int TEXTURE_VALUES_PER_PACK = 181;
        private static readonly ConfigParam[] readOnly = { ConfigParam.FIRMWARE_REVISION, ConfigParam.GYRO_X, ConfigParam.ACC_X, ConfigParam.CPU_TEMPERATURE };

        internal MacAddress Mac { get; }
        internal string Name { get; } = DEVICE_TYPE.TOUCH_DIVER;
        /// <summary>
        /// Dongle slot, which is the device id; -1 while not linked.
        /// </summary>
        internal int Slot { get; set; } = -1;
        internal bool Streaming { get; set; }
        internal TRACKING_ALGO_MODE TrackingAlgo { get; set; }
        /// <summary>
        /// This device's part of the last actuation packet (0x0F) that reached it: the 8 bytes of
        /// each actuation point, thumb to palm (32); the packet holds slot 0's part, then slot 1's.
        /// Null before any.
        /// </summary>
        internal byte[] LastActuation { get; set; }
        internal bool[] SlaveBle { get; set; } = { false, false };
        internal long NextSample { get; set; }
        internal byte Id { get { return (byte)Slot; } }

        private readonly Dictionary<ConfigParam, byte[]> parameters;
        // Battery %, F1, F2 of master, slave 1, slave 2: charge detected on the master, sensor
        // id = thimble, EEPROM found and calibrated; EVTEMEX_SIM_THIMBLES gives others.
        private readonly byte[] status = FromEnvironment("EVTEMEX_SIM_THIMBLES") ?? new byte[] { 80, 0x01, 0x50, 80, 0x40, 0x50, 80, 0x80, 0x50 };
        private byte bsc;
        private int textureId = -1;
        private int texturePacksExpected;
        private int texturePacksReceived;
        private int fingerValue;
        private int incr = 1;

        internal SimulatedDevice(byte macByte, string serial)
        {
            Mac = new MacAddress(Enumerable.Repeat(macByte, MacAddress.MAC_ADDRESS_LENGTH).ToArray());
            parameters = new Dictionary<ConfigParam, byte[]>
            {
                [ConfigParam.FIRMWARE_REVISION] = new byte[] { 2, 54, 2, 54, 2, 54 },
                [ConfigParam.SERIAL_NUMBER] = Encoding.ASCII.GetBytes(serial),
                [ConfigParam.IMU_SAMPLING_RATE] = new byte[] { 100, 100, 100, 100 },
                [ConfigParam.SENSOR_ON_MASK] = FromEnvironment("EVTEMEX_SIM_SENSOR_ON_MASK") ?? new byte[1],
                [ConfigParam.TEXTURE] = new byte[TEXTURE_SLOTS / 8],
                [ConfigParam.timeout] = new byte[] { 10, 0 },
                [ConfigParam.algo] = new byte[1],
                [ConfigParam.STATUS] = new byte[1],
                [ConfigParam.HW_REV] = new byte[] { 1, 1, 1 },
                [ConfigParam.SERVO_POSITION] = new byte[] { 90, 0, 90, 0, 90, 0 },
                [ConfigParam.PTP] = new byte[] { 5, 5, 5 },
                [ConfigParam.XTCR] = new byte[] { 100, 0, 100, 0, 100, 0 },
                [ConfigParam.GYRO_X] = new byte[] { 0xD0, 0x07, 0xD1, 0x07, 0xD2, 0x07 },
                [ConfigParam.ACC_X] = new byte[] { 0x00, 0x08, 0x80, 0x08, 0x00, 0x09 },
                [ConfigParam.CPU_TEMPERATURE] = new byte[] { 30, 30, 30 },
                // IMU offsets, 24 floats: (MAC byte + 1) * k / 100 for k = 1..24.
                [ConfigParam.ICO] = Enumerable.Range(1, 24).SelectMany(k => BitConverter.GetBytes((macByte + 1) * k / 100f)).ToArray(),
            };
        }

        /// <summary>
        /// Value of a parameter; null for an id the device does not have.
        /// </summary>
        internal byte[] GetParam(ConfigParam param)
        {
            return parameters.TryGetValue(param, out byte[] value) ? value : null;
        }

        /// <summary>
        /// False for an unknown or read-only parameter or a value of another length. A shorter
        /// serial number is padded with 0x00.
        /// </summary>
        internal bool SetParam(ConfigParam param, byte[] value)
        {
            if (!parameters.TryGetValue(param, out byte[] old) || readOnly.Contains(param))
            {
                return false;
            }
            if (param == ConfigParam.SERIAL_NUMBER && value.Length < old.Length)
            {
                Array.Resize(ref value, old.Length);
            }
            if (value.Length != old.Length)
            {
                return false;
            }
            parameters[param] = value;
            return true;
        }

        /// <summary>
        /// [id, master, slave 1, slave 2], 3 bytes each: battery, F1, F2.
        /// </summary>
        internal byte[] StatusPack(bool chargeComplete)
        {
            byte[] s = (byte[])status.Clone();
            for (int t = 0; t < 3; t++)
            {
                s[3 * t + 1] |= (byte)(Streaming ? 0x10 : 0);
            }
            s[1] |= (byte)(chargeComplete ? 0x02 : 0);
            s[4] |= (byte)(SlaveBle[0] ? 0x20 : 0);
            s[7] |= (byte)(SlaveBle[1] ? 0x20 : 0);
            s[2] |= (byte)(textureId >= 0 ? 0x02 : 0);
            return new[] { Id }.Concat(s).ToArray();
        }

        internal bool StartTexture(int id, int length)
        {
            if (id >= TEXTURE_SLOTS)
            {
                return false;
            }
            textureId = id;
            texturePacksExpected = (length + TEXTURE_VALUES_PER_PACK - 1) / TEXTURE_VALUES_PER_PACK;
            texturePacksReceived = 0;
            return true;
        }

        internal bool AddTexturePack()
        {
            if (textureId < 0)
            {
                return false;
            }
            texturePacksReceived++;
            return true;
        }

        /// <summary>
        /// Ends the session; a commit with every pack in sets the texture's bit in the map
        /// (id k: byte k/8, bit 7-k%8).
        /// </summary>
        internal void StopTexture(int id, bool abort)
        {
            if (!abort && id == textureId && texturePacksReceived >= texturePacksExpected)
            {
                parameters[ConfigParam.TEXTURE][id / 8] |= (byte)(0x80 >> (id % 8));
            }
            textureId = -1;
        }

        /// <summary>
        /// Tracking DATA: [id, samples, diagnostic mask, samples × 53 bytes].
        /// </summary>
        internal byte[] TrackingPack()
        {
            var pack = new List<byte> { Id, SAMPLES_PER_PACK, diagnostic };
            for (int i = 0; i < SAMPLES_PER_PACK; i++)
            {
                pack.AddRange(Sample());
            }
            return pack.ToArray();
        }

        /// <summary>
        /// One sample in the layout the device's state selects: sensor-on-mask, local closures,
        /// TouchKey (serial "TK…") or IMU.
        /// </summary>
        private byte[] Sample()
        {
            byte[] s = new byte[SAMPLE_SIZE];
            int counter = bsc++;
            if (parameters[ConfigParam.SENSOR_ON_MASK][0] == 0 && TrackingAlgo == TRACKING_ALGO_MODE.local_pc_algo)
            {
                // Closure ramp of the earlier mock. Clamping happens before sending, so each end
                // value goes out twice: 254, 255, 255, 254 and 1, 0, 0, 1.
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
                // [closure, sensing lo, hi] for master, slave 1, slave 2, control unit, then 0xFF;
                // the closures are the ramp value divided by 1, 2, 3 and 4.
                for (int b = 0; b < 4; b++)
                {
                    s[3 * b] = (byte)(fingerValue / (b + 1));
                    Put16(s, 3 * b + 1, 2000);
                }
                for (int i = 12; i < SAMPLE_SIZE; i++)
                {
                    s[i] = 0xFF;
                }
                fingerValue += incr;
                return s;
            }

            // IMU: bsc, then master, slave 1, slave 2, control unit: acc X/Y/Z, gyro X/Y/Z, TOF.
            s[0] = (byte)counter;
            for (int b = 0; b < 4; b++)
            {
                int o = 1 + 13 * b;
                int gyro = 1 + (counter + b) % 3;
                Put16(s, o, 30 + b);
                Put16(s, o + 2, -20 - b);
                Put16(s, o + 4, 8197);
                Put16(s, o + 6, gyro);
                Put16(s, o + 8, -gyro);
                Put16(s, o + 10, 2);
                s[o + 12] = 50;
            }
            Move(s, counter);
            if (parameters[ConfigParam.SENSOR_ON_MASK][0] != 0)
            {
                // NTC and FSR raw of master, slave 1, slave 2.
                for (int b = 0; b < 3; b++)
                {
                    Put16(s, 1 + 13 * b, 2000);
                    Put16(s, 3 + 13 * b, 1500);
                }
            }
            else if (Encoding.ASCII.GetString(parameters[ConfigParam.SERIAL_NUMBER]).StartsWith("TK"))
            {
                // Distance 10 cm, status bits clear, binSumOk with SBO 1.
                Put16(s, 5, 1000);
                s[7] = 0;
                s[26] = 0x02;
            }
            return s;
        }

        private static void Put16(byte[] s, int offset, int value)
        {
            s[offset] = (byte)value;
            s[offset + 1] = (byte)(value >> 8);
        }
    }
}
