using System;
using ZenmeTec;

namespace EvteMex
{
    /// <summary>
    /// Status snapshot of the middleware and its two devices. Its public properties are sent to
    /// the GUI as JSON; Equals compares the whole state, so a change can be detected against a
    /// Clone().
    /// </summary>
    public class StatusDevices
    {
        public STATUS status { get; set; } = STATUS.initialized;
        public Device firstDevice { get; set; } = new Device { deviceID = 0 };
        public Device secondDevice { get; set; } = new Device { deviceID = 1 };
        public int nrOfDevicesConnected { get; set; }
        public StatusCode StatusCode { get; set; } = StatusCode._NoError;
        public string StatusDesc { get; set; } = "";
        public int Retries { get; set; }
        public string AppVersion { get; set; } = "";
        public bool ServerError { get; set; }
        public bool ActuationsEnabled { get; set; } = true;
        public bool DataLogEnabled { get; set; }
        public bool SensorOnMaskEnabled { get; set; }
        public bool AutoconnectionEnabled { get; set; }
        public TRACKING_ALGO_MODE TrackingMode { get; set; } = TRACKING_ALGO_MODE.local_pc_algo;

        public int GetNumberDeviceConnected()
        {
            int n = 0;
            if (firstDevice != null && firstDevice.isConnected)
                n++;
            if (secondDevice != null && secondDevice.isConnected)
                n++;
            return n;
        }

        /// <summary>
        /// Copies the bracelets' state into firstDevice and secondDevice.
        /// </summary>
        public void UpdateStatusDevices(Bracelet first, Bracelet second)
        {
            firstDevice.UpdateFrom(first);
            secondDevice.UpdateFrom(second);
            nrOfDevicesConnected = GetNumberDeviceConnected();
        }

        /// <summary>
        /// Whether the bracelet worn on that hand is connected with at least one thimble; the
        /// first device is the first bracelet's, on the side Program gave it.
        /// </summary>
        public bool BraceletHasDevices(bool isRightHand)
        {
            Device device = (Program.firstBracelet.handSide == HAND_SIDE.right) == isRightHand ? firstDevice : secondDevice;
            return device.isConnected && (device.isMasterConnected || device.isSlave1Connected || device.isSlave2Connected);
        }

        /// <summary>
        /// Which devices the activation found connected, as the end of "CheckPairedDevices...":
        /// "Both", "First", "Second" or "None".
        /// </summary>
        public string GetActivationStatus()
        {
            if (firstDevice.isConnected && secondDevice.isConnected)
                return "Both";
            if (firstDevice.isConnected)
                return "First";
            return secondDevice.isConnected ? "Second" : "None";
        }

        /// <summary>
        /// Sends the status with its devices (connection flags, pairing mode) to the GUI as
        /// StatusInfo, through Program.SendDevicesStatusAsync, which sends Program's status: the
        /// one this is called on.
        /// </summary>
        public void NotifyDevicesFound()
        {
            _ = Program.SendDevicesStatusAsync();
        }

        /// <summary>
        /// Back to the state at start: status, devices and error. The middleware settings
        /// (app version, server error, actuation, data log, sensor-on-mask, autoconnection,
        /// tracking mode) mirror Program's settings and are kept.
        /// </summary>
        public void Reset()
        {
            status = STATUS.initialized;
            firstDevice = new Device { deviceID = 0 };
            secondDevice = new Device { deviceID = 1 };
            nrOfDevicesConnected = 0;
            StatusCode = StatusCode._NoError;
            StatusDesc = "";
            Retries = 0;
        }

        /// <summary>
        /// Copy with its own devices.
        /// </summary>
        public object Clone()
        {
            var copy = (StatusDevices)MemberwiseClone();
            copy.firstDevice = firstDevice?.Clone();
            copy.secondDevice = secondDevice?.Clone();
            return copy;
        }

        public override bool Equals(object obj)
        {
            return obj is StatusDevices other
                && status == other.status
                && Equals(firstDevice, other.firstDevice)
                && Equals(secondDevice, other.secondDevice)
                && nrOfDevicesConnected == other.nrOfDevicesConnected
                && StatusCode == other.StatusCode
                && StatusDesc == other.StatusDesc
                && Retries == other.Retries
                && AppVersion == other.AppVersion
                && ServerError == other.ServerError
                && ActuationsEnabled == other.ActuationsEnabled
                && DataLogEnabled == other.DataLogEnabled
                && SensorOnMaskEnabled == other.SensorOnMaskEnabled
                && AutoconnectionEnabled == other.AutoconnectionEnabled
                && TrackingMode == other.TrackingMode;
        }

        public override int GetHashCode()
        {
            var hash = new HashCode();
            hash.Add(status);
            hash.Add(firstDevice);
            hash.Add(secondDevice);
            hash.Add(nrOfDevicesConnected);
            hash.Add(StatusCode);
            hash.Add(StatusDesc);
            hash.Add(Retries);
            hash.Add(AppVersion);
            hash.Add(ServerError);
            hash.Add(ActuationsEnabled);
            hash.Add(DataLogEnabled);
            hash.Add(SensorOnMaskEnabled);
            hash.Add(AutoconnectionEnabled);
            hash.Add(TrackingMode);
            return hash.ToHashCode();
        }

        /// <summary>
        /// For example "RUNNING; first device: connected 00:00:00:00:00:00, battery 80; second
        /// device: not connected".
        /// </summary>
        public override string ToString()
        {
            return $"{status}; first device: {firstDevice}; second device: {secondDevice}";
        }

        /// <summary>
        /// Status of one bracelet and its thimbles (master, slave1, slave2).
        /// </summary>
        public class Device
        {
            public int deviceID { get; set; }
            public string macAddress { get; set; } = "";
            /// <summary>Battery percentage as text; "" while unknown.</summary>
            public string batteryLevel { get; set; } = "";
            public bool isConnected { get; set; }
            public bool wiredConnected { get; set; }
            public bool isMasterConnected { get; set; }
            public bool isSlave1Connected { get; set; }
            public bool isSlave2Connected { get; set; }
            public bool isMasterThimbleWrong { get; set; }
            public bool isSlave1ThimbleWrong { get; set; }
            public bool isSlave2ThimbleWrong { get; set; }
            public bool isMasterEepromPresent { get; set; }
            public bool isSlave1EepromPresent { get; set; }
            public bool isSlave2EepromPresent { get; set; }
            /// <summary>The dongle is in pairing mode for this device (set by the wired start).</summary>
            public bool donglePairingMode { get; set; }

            public void UpdateDonglePairingMode(bool pairingMode)
            {
                donglePairingMode = pairingMode;
            }

            /// <summary>
            /// Connection, MAC, id, battery (the master block's) and thimble flags of the
            /// bracelet. A thimble block counts only once a status reply has filled it (a new
            /// block has an empty BatteryLevel); a thimble is wrong when its sensor id is not the
            /// one of its place (master 0, slave1 1, slave2 2).
            /// </summary>
            internal void UpdateFrom(Bracelet bracelet)
            {
                isConnected = bracelet.isConnected;
                macAddress = bracelet.MacAddressString ?? bracelet.MacAddress?.ToString() ?? "";
                deviceID = bracelet.DeviceID;
                batteryLevel = isConnected && HasStatus(bracelet.sensorMaster) ? bracelet.sensorMaster.BatteryLevel : "";

                isMasterConnected = IsThimbleConnected(bracelet.sensorMaster);
                isSlave1Connected = IsThimbleConnected(bracelet.sensorSlave1);
                isSlave2Connected = IsThimbleConnected(bracelet.sensorSlave2);

                isMasterThimbleWrong = isMasterConnected && bracelet.sensorMaster.SensorID != 0;
                isSlave1ThimbleWrong = isSlave1Connected && bracelet.sensorSlave1.SensorID != 1;
                isSlave2ThimbleWrong = isSlave2Connected && bracelet.sensorSlave2.SensorID != 2;

                isMasterEepromPresent = isMasterConnected && bracelet.sensorMaster.EepromFound;
                isSlave1EepromPresent = isSlave1Connected && bracelet.sensorSlave1.EepromFound;
                isSlave2EepromPresent = isSlave2Connected && bracelet.sensorSlave2.EepromFound;
            }

            private bool IsThimbleConnected(ThimbleStatusResponse thimble)
            {
                return isConnected && HasStatus(thimble) && !thimble.SensorIDNotFound;
            }

            private static bool HasStatus(ThimbleStatusResponse thimble)
            {
                return thimble != null && !string.IsNullOrEmpty(thimble.BatteryLevel);
            }

            internal Device Clone()
            {
                return (Device)MemberwiseClone();
            }

            public override bool Equals(object obj)
            {
                return obj is Device other
                    && deviceID == other.deviceID
                    && macAddress == other.macAddress
                    && batteryLevel == other.batteryLevel
                    && isConnected == other.isConnected
                    && wiredConnected == other.wiredConnected
                    && isMasterConnected == other.isMasterConnected
                    && isSlave1Connected == other.isSlave1Connected
                    && isSlave2Connected == other.isSlave2Connected
                    && isMasterThimbleWrong == other.isMasterThimbleWrong
                    && isSlave1ThimbleWrong == other.isSlave1ThimbleWrong
                    && isSlave2ThimbleWrong == other.isSlave2ThimbleWrong
                    && isMasterEepromPresent == other.isMasterEepromPresent
                    && isSlave1EepromPresent == other.isSlave1EepromPresent
                    && isSlave2EepromPresent == other.isSlave2EepromPresent
                    && donglePairingMode == other.donglePairingMode;
            }

            public override int GetHashCode()
            {
                var hash = new HashCode();
                hash.Add(deviceID);
                hash.Add(macAddress);
                hash.Add(batteryLevel);
                hash.Add(isConnected);
                hash.Add(wiredConnected);
                hash.Add(isMasterConnected);
                hash.Add(isSlave1Connected);
                hash.Add(isSlave2Connected);
                hash.Add(isMasterThimbleWrong);
                hash.Add(isSlave1ThimbleWrong);
                hash.Add(isSlave2ThimbleWrong);
                hash.Add(isMasterEepromPresent);
                hash.Add(isSlave1EepromPresent);
                hash.Add(isSlave2EepromPresent);
                hash.Add(donglePairingMode);
                return hash.ToHashCode();
            }

            public override string ToString()
            {
                if (!isConnected)
                    return "not connected";
                return $"connected {macAddress}, battery {(batteryLevel == "" ? "unknown" : batteryLevel)}";
            }
        }
    }
}
