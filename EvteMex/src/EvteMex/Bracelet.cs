using System;
using System.Linq;
using ZenmeTec;

namespace EvteMex
{
    /// <summary>
    /// One hand unit: the control unit with its master, slave1 and slave2 thimbles. Program keeps
    /// two, firstBracelet (left) and secondBracelet (right).
    /// </summary>
    public class Bracelet
    {
        private Bracelet _nextBracelet;

        /// <summary>
        /// The slot id (0 first, 1 second, as Program.ComputeDeviceId gives it) follows from the
        /// side Program constructs each slot with: left is the first bracelet, right the second.
        /// </summary>
        public Bracelet(HAND_SIDE handSide)
        {
            this.handSide = handSide;
            DeviceID = handSide == HAND_SIDE.left ? 0 : 1;
        }

        public HAND_SIDE handSide { get; set; }

        /// <summary>Device id byte of this bracelet in dongle packets.</summary>
        public int DeviceID { get; set; }

        /// <summary>The same id as DeviceID (the name the thimble configuration uses).</summary>
        public int deviceNr
        {
            get { return DeviceID; }
            set { DeviceID = value; }
        }

        public bool isConnected { get; set; }
        public MacAddress MacAddress { get; set; }
        public byte[] MacAddressByte { get; set; }
        public string MacAddressString { get; set; }
        public DeviceType DeviceType { get; set; } = DeviceType.TouchDiver;
        public string SerialNumber { get; set; } = "";
        /// <summary>Master firmware version from the firmware integrity check.</summary>
        public string FirmwareVersion { get; set; } = "";
        /// <summary>Firmware version "major.minor.revision" from ReadConfigParamsFirmwareVersion.</summary>
        public string fwVersion { get; set; } = "";
        public bool firmwareIntegrity { get; set; }
        public bool AskForImuSampleRate_SensorOnMask { get; set; }
        public int ImuSampleRate { get; set; }
        /// <summary>At least 1, as the readers store it.</summary>
        public byte sensorOnMaskImuSamplingRate { get; set; } = 1;

        /// <summary>
        /// The other bracelet: the one set here, otherwise whichever of Program.firstBracelet and
        /// Program.secondBracelet this is not.
        /// </summary>
        public Bracelet nextBracelet
        {
            get { return _nextBracelet ?? (ReferenceEquals(this, Program.firstBracelet) ? Program.secondBracelet : Program.firstBracelet); }
            set { _nextBracelet = value; }
        }

        public bool ChargeDetected { get; set; }
        public ThimbleStatusResponse sensorMaster { get; set; } = new ThimbleStatusResponse();
        public ThimbleStatusResponse sensorSlave1 { get; set; } = new ThimbleStatusResponse();
        public ThimbleStatusResponse sensorSlave2 { get; set; } = new ThimbleStatusResponse();

        /// <summary>
        /// Empties the slot after the device was released: MAC, connection and everything read
        /// from the device go back to the constructor's values. Side, DeviceID and nextBracelet
        /// are kept.
        /// </summary>
        public void Release()
        {
            isConnected = false;
            MacAddress = null;
            MacAddressByte = null;
            MacAddressString = null;
            DeviceType = DeviceType.TouchDiver;
            SerialNumber = "";
            FirmwareVersion = "";
            fwVersion = "";
            firmwareIntegrity = false;
            AskForImuSampleRate_SensorOnMask = false;
            ImuSampleRate = 0;
            sensorOnMaskImuSamplingRate = 1;
            ChargeDetected = false;
            sensorMaster = new ThimbleStatusResponse();
            sensorSlave1 = new ThimbleStatusResponse();
            sensorSlave2 = new ThimbleStatusResponse();
        }

        /// <summary>
        /// One Device per actuation point: thumb, index, middle, palm.
        /// </summary>
        public Device[] Devices { get; } = Enum.GetValues<ACTUATION_POINT>().Select(point => new Device(point)).ToArray();

        /// <summary>
        /// Every actuation point back to its zero actuation (Device.Reset).
        /// </summary>
        public void ResetActuation()
        {
            foreach (Device device in Devices)
            {
                device.Reset();
            }
        }

        /// <summary>
        /// Force range of every actuation point (Device.UpdateForceModeLoop); it applies from the
        /// next force set.
        /// </summary>
        public void UpdateForceModeLoop(MODE_LOOP modeLoop)
        {
            foreach (Device device in Devices)
            {
                device.UpdateForceModeLoop(modeLoop);
            }
        }

        /// <summary>
        /// Temperature range of every actuation point (Device.UpdateTemperatureModeLoop); it
        /// applies from the next temperature set.
        /// </summary>
        public void UpdateTemperatureLoop(MODE_LOOP modeLoop)
        {
            foreach (Device device in Devices)
            {
                device.UpdateTemperatureModeLoop(modeLoop);
            }
        }

        /// <summary>The actuation points' Device.dataToString, thumb to palm, one after another.</summary>
        public string dataToString()
        {
            return string.Concat(Devices.Select(device => device.dataToString()));
        }

        /// <summary>The actuation points' Device.dataToBin, thumb to palm: 8 bytes each.</summary>
        public byte[] dataToBin()
        {
            return Devices.SelectMany(device => device.dataToBin()).ToArray();
        }
    }
}
