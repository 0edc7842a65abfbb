/*
 * Holds device settings and rotation values, and decodes a binary device status packet into
 * per-thimble flags. DeviceStatusResponse reads a device id byte followed by three 3-byte thimble
 * blocks and hands each block to ThimbleStatusResponse. ThimbleStatusResponse turns a battery byte
 * and two flag bytes into fields. Packets shorter than 10 bytes leave every thimble at its
 * default: all flags false and an empty battery string. The aggregate properties combine the three
 * thimbles with a logical OR.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.Linq;

namespace ZenmeTec
{
    public class DeviceData
    {
        public string Tag { get; set; }
        public string MacAddress { get; set; }
        public bool Autoconnect { get; set; }

        /// <summary>
        /// StringEnumConverter makes Json.NET write and read HandSide as its member name rather
        /// than its number.
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public HAND_SIDE HandSide { get; set; }
    }

    public class RotationAngles
    {
        public float _rightAngleX;
        public float _rightAngleY;
        public float _rightAngleZ;
        public float _rightIndexAbductionAngle;
        public float _rightMiddleAbductionAngle;
        public float _leftAngleX;
        public float _leftAngleY;
        public float _leftAngleZ;
        public float _leftIndexAbductionAngle;
        public float _leftMiddleAbductionAngle;
    }


    public class RotationValues
    {
        public float _rightValueX;
        public float _rightValueY;
        public float _rightValueZ;
        public float _rightIndexAbductionValue;
        public float _rightMiddleAbductionValue;
        public float _leftValueX;
        public float _leftValueY;
        public float _leftValueZ;
        public float _leftIndexAbductionValue;
        public float _leftMiddleAbductionValue;
    }

    public class DeviceStatusResponse
    {
        /// <summary>
        /// Stays 0 when the packet is too short to parse.
        /// </summary>
        public int DeviceID = 0;

        public ThimbleStatusResponse[] Thimbles
        {
            // Builds a new array on each read, in master, slave1, slave2 order.
            get { return new ThimbleStatusResponse[]{ Master, Slave1, Slave2 }; }
        }

        public bool IsTextureSessionOn
        {
            // True if any of the three thimbles reports an active texture upload session.
            get { return Master.TextureUploadSessionOn || Slave1.TextureUploadSessionOn || Slave2.TextureUploadSessionOn; }
        }

        public bool ChargeDetected
        {
            get { return Master.ChargeDetected || Slave1.ChargeDetected || Slave2.ChargeDetected; }
        }

        public ThimbleStatusResponse Master = new ThimbleStatusResponse();
        public ThimbleStatusResponse Slave1 = new ThimbleStatusResponse();
        public ThimbleStatusResponse Slave2 = new ThimbleStatusResponse();


        public DeviceStatusResponse(byte[] statusPacket)
        {
            // Ten bytes are needed: one id byte plus three thimble blocks of three bytes each.
            if (statusPacket.Length < 10)
                return;

            DeviceID = Convert.ToInt32(statusPacket[0]);
            // Dropping the id byte makes each block start at a multiple of 3. Master uses
            // positions 0 to 2, slave1 uses 3 to 5 and slave2 uses 6 to 8, which are original
            // packet offsets 1 to 9.
            byte[] thimbleStatuses = statusPacket.Skip(1).ToArray();

            Master = new ThimbleStatusResponse(new ArraySegment<byte>(thimbleStatuses, 0, 3).ToArray());

            Slave1 = new ThimbleStatusResponse(new ArraySegment<byte>(thimbleStatuses, 3, 3).ToArray());

            Slave2 = new ThimbleStatusResponse(new ArraySegment<byte>(thimbleStatuses, 6, 3).ToArray());
        }
    }

    public class ThimbleStatusResponse
    {
        public string BatteryLevel = "";
        public int SensorID;
        public bool SensorIDNotFound;
        public bool BleEnabled;
        public bool BleConnected;
        public bool RunEnabled;
        public bool TextureUploadSessionOn;

        public bool EolSessionOn;
        public bool ChargeComplete;
        public bool ChargeDetected;
        public bool TofCalibrationEnabled;
        public bool Calibrated;
        public bool EepromFound;
        public bool ConfigIntegrityFault;

        public bool ButtonPushed;
        public bool Error;

        /// <summary>
        /// Used as a placeholder when no packet was parsed.
        /// </summary>
        public ThimbleStatusResponse()
        {
        }

        public ThimbleStatusResponse(byte[] statusBytes)
        {
            // statusBytes needs at least three bytes: byte 0 is the battery level, and bytes 1 and
            // 2 are flag bytes. Flags are read by index from the arrays that Utils.GetBitArray
            // returns, so the bit order follows that helper.
            bool[] bitArray1 = Utils.GetBitArray(statusBytes[1]);
            bool[] bitArray2 = Utils.GetBitArray(statusBytes[2]);

            // Stored as the decimal text of the byte, so 87 becomes "87".
            BatteryLevel = Convert.ToInt32(statusBytes[0]).ToString();

            ChargeDetected = bitArray1[0];
            ChargeComplete = bitArray1[1];

            ConfigIntegrityFault = bitArray1[2];
            SensorIDNotFound = bitArray1[3];

            RunEnabled = bitArray1[4];
            BleEnabled = bitArray1[5];

            // Indices 7 and 6 of the first flag array are passed to Utils.GetDecimalFromBit to
            // form the sensor id.
            SensorID = Utils.GetDecimalFromBit(Convert.ToInt32(bitArray1[7]), Convert.ToInt32(bitArray1[6]));


            BleConnected = bitArray2[0];
            TextureUploadSessionOn = bitArray2[1];

            ButtonPushed = bitArray2[2];

            EolSessionOn = bitArray2[3];
            EepromFound = bitArray2[4];

            TofCalibrationEnabled = bitArray2[5];
            // Index 7 of the second flag array is not read.
            Calibrated = bitArray2[6];
        }
    }
}
