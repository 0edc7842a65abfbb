using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using ZenmeTec.Client;

namespace ZenmeTec
{
    /// <summary>
    /// Builds the request frames for the dongle and cuts the received bytes into reply frames.
    /// Frame: SOF 0x55, PID (0x40 | pack id on requests), PIDC = ~PID, LEN, STATUS, DATA, CKS.
    /// </summary>
    public class ZenmeTecProtocol
    {
        internal const byte SOF = 0x55;
        internal const byte PACK_ID_MASK = 0x1F;
        // SOF, PID, PIDC, LEN and STATUS before the data, CKS after it.
        internal const int FRAME_OVERHEAD = 6;
        private const int LEN_OFFSET = 3;
        private const byte REQUEST_FLAG = 0x40;

        // Pack ids ProtocolTag does not name.
        private const ProtocolTag ConnectionConfirm = (ProtocolTag)0x00;
        private const ProtocolTag DeviceStatus = (ProtocolTag)0x04;
        private const ProtocolTag CalibrateImu = (ProtocolTag)0x06;
        private const ProtocolTag EnableSlaveBle = (ProtocolTag)0x0D;
        private const ProtocolTag TrackingAlgo = (ProtocolTag)0x0E;
        internal const ProtocolTag ActAndTrackData = (ProtocolTag)0x0F;
        private const ProtocolTag TextureUpload = (ProtocolTag)0x10;
        private const ProtocolTag TextureDataUpload = (ProtocolTag)0x11;
        private const ProtocolTag StopTextureUpload = (ProtocolTag)0x12;

        // Config requests sent to this device id go to every linked device.
        private const byte ALL_DEVICES = 0xFF;
        // IMU sample rates of master, slave 1, slave 2 and control unit.
        private const int IMU_RATES = 4;
        private const int SERIAL_NUMBER_LENGTH = 19;
        private const int TEXTURE_VALUES_PER_PACK = 181;
        // A partial frame with no new chunk for longer than this is taken for garbage.
        private const long STALE_TAIL_MS = 100;

        private readonly List<byte> pending = new List<byte>();
        private readonly Stopwatch tailAge = Stopwatch.StartNew();

        public ZenmeTecProtocol()
        {
        }

        /// <summary>
        /// XOR of every byte between SOF and CKS, inverted; 0x0A is sent as 0x09.
        /// </summary>
        internal static byte Checksum(byte[] frame)
        {
            byte x = 0;
            for (int i = 1; i < frame.Length - 1; i++)
            {
                x ^= frame[i];
            }
            x ^= 0xFF;
            return x == 0x0A ? (byte)0x09 : x;
        }

        private static byte[] Frame(ProtocolTag id, params byte[] data)
        {
            byte[] frame = new byte[data.Length + FRAME_OVERHEAD];
            frame[0] = SOF;
            frame[1] = (byte)(REQUEST_FLAG | (byte)id);
            frame[2] = (byte)~frame[1];
            frame[LEN_OFFSET] = (byte)data.Length;
            // frame[4] (STATUS) stays 0 on requests.
            data.CopyTo(frame, 5);
            frame[^1] = Checksum(frame);
            return frame;
        }

        /// <summary>
        /// Config-parameter request: [device, param, value...].
        /// </summary>
        private static byte[] ParamFrame(ProtocolTag id, int deviceId, ConfigParam param, params byte[] value)
        {
            return Frame(id, [(byte)deviceId, (byte)param, .. value]);
        }

        private static byte[] ImuRates(byte sampleRate)
        {
            return Enumerable.Repeat(sampleRate, IMU_RATES).ToArray();
        }

        public byte[] RequestGetFirmwareRev()
        {
            return Frame(ProtocolTag.FWREV_TAG);
        }

        public byte[] RequestBleScanEnable(bool enable, string deviceName)
        {
            return Frame(ProtocolTag.BleScan, [Convert.ToByte(enable), .. Encoding.ASCII.GetBytes(deviceName)]);
        }

        public byte[] RequestGetBleScanList()
        {
            return Frame(ProtocolTag.BleScanResults);
        }

        public byte[] RequestSelectDeviceToConnect(byte[] macAddresses)
        {
            return Frame(ProtocolTag.BleConnect, macAddresses);
        }

        public byte[] RequestGetConnectedDevice()
        {
            return Frame(ProtocolTag.BleConnectedDevList);
        }

        /// <summary>
        /// Mode RELEASE_DEVICE.SEL_ADDRESS releases the given address, RELEASE_DEVICE.ALL every
        /// device (address null).
        /// </summary>
        public byte[] RequestReleaseDevice(byte mode, byte[] macAddress)
        {
            return Frame(ProtocolTag.ReleaseBleDevice, [mode, .. macAddress ?? new byte[0]]);
        }

        public byte[] RequestEnableRunning(bool enable, bool twoHandsDongle, TRACK_DATA_SELECTION trackData, TRACKING_ALGO_MODE algoMode, HAND_SIDE sideFirstDevice, HAND_SIDE sideSecondDevice)
        {
            return Frame(ProtocolTag.EnableRunning, Convert.ToByte(enable), Convert.ToByte(twoHandsDongle),
                (byte)trackData, (byte)algoMode, (byte)sideFirstDevice, (byte)sideSecondDevice);
        }

        public byte[] RequestPingDevice(byte[] macAddress)
        {
            return Frame(ProtocolTag.PING_TAG, macAddress);
        }

        public byte[] RequestCalibrateIMU(byte samplePeriod)
        {
            return Frame(CalibrateImu, samplePeriod);
        }

        public byte[] RequestConfigParams(ConfigParam param)
        {
            return ParamFrame(ProtocolTag.ConfigParams, ALL_DEVICES, param);
        }

        public byte[] RequestSetParam(ConfigParam param, params byte[] value)
        {
            return ParamFrame(ProtocolTag.ConfigParamsSetup, ALL_DEVICES, param, value);
        }

        public byte[] RequestGetDeviceStatus()
        {
            return Frame(DeviceStatus);
        }

        public byte[] RequestEnableSlaveBle(bool enableSlave1, bool enableSlave2)
        {
            return Frame(EnableSlaveBle, Convert.ToByte(enableSlave1), Convert.ToByte(enableSlave2));
        }

        public byte[] RequestActAndTrackData(byte[] actuationData)
        {
            return Frame(ActAndTrackData, actuationData);
        }

        public byte[] RequestTrackingAlgo(TRACKING_ALGO_MODE algoMode, TRACK_DATA_SELECTION trackDataSelection, int deviceId = 0)
        {
            return Frame(TrackingAlgo, (byte)deviceId, (byte)algoMode, (byte)trackDataSelection);
        }

        /// <summary>
        /// Data: [texture id, loopable, number of values (uint16)].
        /// </summary>
        public byte[] RequestStartTextureUpload(int length, byte textureId, byte loopable)
        {
            return Frame(TextureUpload, textureId, loopable, (byte)length, (byte)(length >> 8));
        }

        /// <summary>
        /// One frame per pack: [pack index (uint16), up to 181 values]. numberFullPacks full packs,
        /// then one partial pack for the remaining values, if any. Values are clamped to 0..255.
        /// </summary>
        public List<byte[]> RequestTextureDataUploadList(int[] values, int numberFullPacks, int length)
        {
            int numberPacks = numberFullPacks + (length % TEXTURE_VALUES_PER_PACK != 0 ? 1 : 0);
            var packs = new List<byte[]>();
            for (int k = 0; k < numberPacks; k++)
            {
                int first = k * TEXTURE_VALUES_PER_PACK;
                IEnumerable<byte> samples = values.Skip(first)
                    .Take(Math.Min(TEXTURE_VALUES_PER_PACK, length - first))
                    .Select(v => (byte)Math.Clamp(v, 0, 255));
                packs.Add(Frame(TextureDataUpload, [(byte)k, (byte)(k >> 8), .. samples]));
            }
            return packs;
        }

        /// <summary>
        /// discard true discards the uploaded texture, false stores it.
        /// </summary>
        public byte[] RequestStopTextureUpload(byte textureId, bool discard)
        {
            return Frame(StopTextureUpload, textureId, Convert.ToByte(discard));
        }

        /// <summary>
        /// Serial number value: ASCII, cut or zero-padded to 19 bytes.
        /// </summary>
        public byte[] SerialNumberParam(string serialNumber)
        {
            byte[] value = new byte[SERIAL_NUMBER_LENGTH];
            Encoding.ASCII.GetBytes(serialNumber, 0, Math.Min(serialNumber.Length, SERIAL_NUMBER_LENGTH), value, 0);
            return value;
        }

        /// <summary>
        /// IMU sample rate value: the same rate for master, slave 1, slave 2 and control unit.
        /// </summary>
        public byte[] SetImuSampleRatePack(byte sampleRate)
        {
            return ImuRates(sampleRate);
        }

        /// <summary>
        /// Cuts received bytes into frames. A frame may span several chunks and a chunk may hold
        /// several frames, so an incomplete tail is kept for the next call. Bytes before a frame
        /// start are dropped; a frame with a bad checksum is returned too (its InvalidChecksum
        /// flags it) and the search goes on from its second byte.
        /// </summary>
        public List<byte[]> SplitResponses(byte[] data)
        {
            var frames = new List<byte[]>();
            if (data.Length == 0)
            {
                return frames;
            }

            lock (pending)
            {
                int position = pending.Count > 0 && tailAge.ElapsedMilliseconds > STALE_TAIL_MS ? 1 : 0;
                tailAge.Restart();
                pending.AddRange(data);

                while (true)
                {
                    int start = FindFrameStart(position);
                    if (start > position)
                    {
                        EvteMex.Logger.Debug("[EVENTS] Skipped bytes: " + Utils.logHexPack(pending.GetRange(position, start - position).ToArray()));
                    }
                    position = start;

                    if (pending.Count - start <= LEN_OFFSET)
                    {
                        break;
                    }
                    int length = pending[start + LEN_OFFSET] + FRAME_OVERHEAD;
                    if (pending.Count - start < length)
                    {
                        break;
                    }

                    byte[] frame = pending.GetRange(start, length).ToArray();
                    frames.Add(frame);
                    position = frame[^1] == Checksum(frame) ? start + length : start + 1;
                }

                pending.RemoveRange(0, position);
            }

            return frames;
        }

        /// <summary>
        /// First index from position holding SOF followed by a PID and its complement, or a SOF too
        /// close to the end to tell; the buffer length if there is none.
        /// </summary>
        private int FindFrameStart(int position)
        {
            for (int i = position; i < pending.Count; i++)
            {
                if (pending[i] == SOF && (i + 2 >= pending.Count || pending[i + 2] == (byte)~pending[i + 1]))
                {
                    return i;
                }
            }
            return pending.Count;
        }

        public ZenmeTecResponse ProcessResponseDataProtocol(byte[] response, byte expectedTag)
        {
            return new ZenmeTecResponse(response, expectedTag);
        }

        /// <summary>
        /// Maps value linearly from [fromMin, fromMax] to [toMin, toMax], without clamping. A
        /// zero-width source range gives toMin.
        /// </summary>
        public static float Map2Interval(float value, float fromMin, float fromMax, float toMin, float toMax)
        {
            if (fromMin == fromMax)
            {
                return toMin;
            }
            return toMin + (value - fromMin) * (toMax - toMin) / (fromMax - fromMin);
        }

        /// <summary>
        /// The tracking text for the client SDK (QuatelinTracking.LogTrackingString: type prefix,
        /// data, "~") in ASCII.
        /// </summary>
        public static byte[] ComposeTrackingMessage(string trackingData, TRACKING_ALGO_MODE algoMode, EvteMex.TRACKING_CLIENT_VERSION client)
        {
            return Encoding.ASCII.GetBytes(EvteMex.QuatelinTracking.LogTrackingString(trackingData, algoMode, client));
        }

        /// <summary>
        /// A calibration message for the client SDK in the text form of the tracking messages, in
        /// ASCII: type, hand and value, e.g. "CalibrationStatus:RIGHT:1~".
        /// </summary>
        public static byte[] ComposeCalibrationMessage(HAND_SIDE handSide, string messageType, int value)
        {
            return Encoding.ASCII.GetBytes(messageType + ":" + handSide + ":" + value + "~");
        }

        /// <summary>
        /// One decoded IMU sample of a hand (accelerometer in g, gyroscope in deg/s, distance as
        /// sent) for the client SDK.
        /// </summary>
        public static IQuateLinMessage GenerateRawSensorData(HAND_SIDE handSide, DateTime timestamp, TrackingData thumb, TrackingData index, TrackingData middle, TrackingData palm)
        {
            SensorsData Sensors(TrackingData data) => new SensorsData
            {
                Accelerometer = new Accelerometer { X = data.accelX, Y = data.accelY, Z = data.accelZ },
                Gyroscope = new Gyroscope { X = data.gyroX, Y = data.gyroY, Z = data.gyroZ },
                TimeOfFlight = new TimeOfFlight { Distance = data.TOF }
            };
            return new RawSensorDataMessage
            {
                HandSide = handSide,
                Timestamp = timestamp,
                Thumb = Sensors(thumb),
                Index = Sensors(index),
                Middle = Sensors(middle),
                Palm = Sensors(palm)
            };
        }

        /// <summary>
        /// One decoded sensor-on-mask sample of a hand (temperature and force sensing of the
        /// master, slave 1 and slave 2 thimbles, raw and converted) for the client SDK.
        /// </summary>
        public static IQuateLinMessage GenerateAnalogSensorsRawData(HAND_SIDE handSide, DateTime timestamp, AnalogicSensorsData reflexConfig0, AnalogicSensorsData reflexConfig1, AnalogicSensorsData sma)
        {
            return new AnalogSensorsRawDataMessage
            {
                HandSide = handSide,
                Timestamp = timestamp,
                Thimbles = new ThimblesAnalogSensorsData { master = reflexConfig0, slave1 = reflexConfig1, slave2 = sma }
            };
        }

        /// <summary>
        /// The connection-confirm request as a hex string, for Dongle.Send(string).
        /// </summary>
        public static string computeConnectionProtocol()
        {
            return Utils.hexToString(Frame(ConnectionConfirm));
        }

        /// <summary>
        /// Writes the standalone IMU sample rate to one device.
        /// </summary>
        public static byte[] computePacketSendConfigImuSampleRate(int address)
        {
            return ParamFrame(ProtocolTag.ConfigParamsSetup, address, ConfigParam.IMU_SAMPLING_RATE, ImuRates(EvteMex.Program._imuSampleRate_Standalone));
        }

        public static byte[] computePacketReadConfigImuSampleRate(int address)
        {
            return ParamFrame(ProtocolTag.ConfigParams, address, ConfigParam.IMU_SAMPLING_RATE);
        }

        public static byte[] computePacketReadConfigFirmwareVersion(int address)
        {
            return ParamFrame(ProtocolTag.ConfigParams, address, ConfigParam.FIRMWARE_REVISION);
        }
    }
}
