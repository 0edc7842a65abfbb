/*
 * Defines the JSON messages exchanged with SDK clients and the code that writes and reads them.
 * Every message carries a Type property equal to its class name. MessageSerializer writes any
 * message with Json.NET. MessageFactory reads the Type field first and maps it through a fixed
 * table to the class it fills. The status messages are built from a StatusDevices snapshot and
 * compare by value, field by field, with matching hash codes.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ZenmeTec.Client
{
    /// <summary>
    /// A message exchanged with an SDK client; Type names the message class.
    /// </summary>
    public interface IQuateLinMessage
    {
        string Type { get; }
    }

    /// <summary>
    /// Writes a message as a JSON object: "Type" followed by the message's properties.
    /// </summary>
    public static class MessageSerializer
    {
        public static string Serialize(IQuateLinMessage message)
        {
            // Uses Json.NET defaults: the getter-only Type is written, enums such as StatusCode
            // and HandSide appear as numbers, and DateTime values use ISO 8601 form.
            return JsonConvert.SerializeObject(message);
        }
    }

    /// <summary>
    /// Reads a message written by MessageSerializer.
    /// </summary>
    public static class MessageFactory
    {
        /// <summary>
        /// Only these names can be read back. RawSensorDataMessage and AnalogSensorsRawDataMessage
        /// are absent, so Deserialize returns null for them. The lookup is case-sensitive.
        /// </summary>
        private static readonly Dictionary<string, Type> MessageTypes = new Dictionary<string, Type>
        {
            { nameof(RawDataOnMessage), typeof(RawDataOnMessage) },
            { nameof(RawDataOffMessage), typeof(RawDataOffMessage) },
            { nameof(GetMiddlewareStatusMessage), typeof(GetMiddlewareStatusMessage) },
            { nameof(GetDevicesStatusMessage), typeof(GetDevicesStatusMessage) },
            { nameof(RawSensorOnMaskOnMessage), typeof(RawSensorOnMaskOnMessage) },
            { nameof(RawSensorOnMaskOffMessage), typeof(RawSensorOnMaskOffMessage) },
            { nameof(MiddlewareStatusMessage), typeof(MiddlewareStatusMessage) },
            { nameof(DevicesStatusMessage), typeof(DevicesStatusMessage) }
        };

        /// <summary>
        /// The message whose class "Type" names; null for anything else (not JSON, not an
        /// object, unknown type, or properties that do not fit the type).
        /// </summary>
        public static IQuateLinMessage Deserialize(string message)
        {
            if (string.IsNullOrWhiteSpace(message))
                return null;
            // Malformed JSON, and values that do not convert to the property types, raise
            // exceptions derived from JsonException, which the catch turns into null.
            try
            {
                // JToken.Parse accepts any JSON value; arrays and scalars give null here.
                if (!(JToken.Parse(message) is JObject json))
                    return null;
                // Type must be a JSON string; a number or null under Type gives null.
                if (!(json["Type"] is JValue typeValue) || !(typeValue.Value is string typeName))
                    return null;
                if (!MessageTypes.TryGetValue(typeName, out Type type))
                    return null;
                // ToObject fills the settable properties. The Type value in the JSON is not
                // assigned back, because Type is getter-only and fixed by the class.
                return (IQuateLinMessage)json.ToObject(type);
            }
            catch (JsonException)
            {
                return null;
            }
        }
    }

    /// <summary>Client asks for the raw sensor data.</summary>
    public class RawDataOnMessage : IQuateLinMessage
    {
        public string Type => nameof(RawDataOnMessage);
    }

    /// <summary>Client stops the raw sensor data.</summary>
    public class RawDataOffMessage : IQuateLinMessage
    {
        public string Type => nameof(RawDataOffMessage);
    }

    /// <summary>Client asks for the middleware status.</summary>
    public class GetMiddlewareStatusMessage : IQuateLinMessage
    {
        public string Type => nameof(GetMiddlewareStatusMessage);
    }

    /// <summary>Client asks for the devices status.</summary>
    public class GetDevicesStatusMessage : IQuateLinMessage
    {
        public string Type => nameof(GetDevicesStatusMessage);
    }

    /// <summary>Client turns the sensor-on-mask raw data on.</summary>
    public class RawSensorOnMaskOnMessage : IQuateLinMessage
    {
        public string Type => nameof(RawSensorOnMaskOnMessage);
    }

    /// <summary>Client turns the sensor-on-mask raw data off.</summary>
    public class RawSensorOnMaskOffMessage : IQuateLinMessage
    {
        public string Type => nameof(RawSensorOnMaskOffMessage);
    }

    /// <summary>One IMU sample of a hand, sent while the client asked for raw data.</summary>
    public class RawSensorDataMessage : IQuateLinMessage
    {
        public string Type => nameof(RawSensorDataMessage);
        /// <summary>
        /// HandSide tells which hand the four sensor readings below come from.
        /// </summary>
        public HAND_SIDE HandSide { get; set; }
        public DateTime Timestamp { get; set; }
        public SensorsData Thumb { get; set; }
        public SensorsData Index { get; set; }
        public SensorsData Middle { get; set; }
        public SensorsData Palm { get; set; }
    }

    /// <summary>One sensor-on-mask sample of a hand, sent while sensor-on-mask is on.</summary>
    public class AnalogSensorsRawDataMessage : IQuateLinMessage
    {
        public string Type => nameof(AnalogSensorsRawDataMessage);
        public HAND_SIDE HandSide { get; set; }
        public DateTime Timestamp { get; set; }
        public ThimblesAnalogSensorsData Thimbles { get; set; }
    }

    /// <summary>
    /// Middleware-level state sent to the clients.
    /// </summary>
    public class MiddlewareStatusMessage : IQuateLinMessage
    {
        public string Type => nameof(MiddlewareStatusMessage);

        /// <summary>Name of the middleware status.</summary>
        public string Status { get; set; }
        public StatusCode StatusCode { get; set; }
        public string StatusDesc { get; set; }
        public bool ServerError { get; set; }
        public TRACKING_ALGO_MODE TrackingMode { get; set; }
        public bool ActuationsEnabled { get; set; }
        public bool DataLogEnabled { get; set; }
        public bool SensorOnMaskEnabled { get; set; }
        public bool AutoconnectionEnabled { get; set; }
        public string AppVersion { get; set; }

        /// <summary>
        /// Copies each field from the given StatusDevices at call time. A null argument yields null
        /// rather than an exception.
        /// </summary>
        public static MiddlewareStatusMessage FromStatusDevices(EvteMex.StatusDevices statusDevices)
        {
            if (statusDevices == null)
                return null;
            return new MiddlewareStatusMessage
            {
                Status = statusDevices.status.ToString(),
                StatusCode = statusDevices.StatusCode,
                StatusDesc = statusDevices.StatusDesc,
                ServerError = statusDevices.ServerError,
                TrackingMode = statusDevices.TrackingMode,
                ActuationsEnabled = statusDevices.ActuationsEnabled,
                DataLogEnabled = statusDevices.DataLogEnabled,
                SensorOnMaskEnabled = statusDevices.SensorOnMaskEnabled,
                AutoconnectionEnabled = statusDevices.AutoconnectionEnabled,
                AppVersion = statusDevices.AppVersion
            };
        }

        /// <summary>
        /// Compares every property except Type, which is constant for the class. Strings compare by
        /// value, and a null string equals only null.
        /// </summary>
        public override bool Equals(object obj)
        {
            return obj is MiddlewareStatusMessage other
                && Status == other.Status
                && StatusCode == other.StatusCode
                && StatusDesc == other.StatusDesc
                && ServerError == other.ServerError
                && TrackingMode == other.TrackingMode
                && ActuationsEnabled == other.ActuationsEnabled
                && DataLogEnabled == other.DataLogEnabled
                && SensorOnMaskEnabled == other.SensorOnMaskEnabled
                && AutoconnectionEnabled == other.AutoconnectionEnabled
                && AppVersion == other.AppVersion;
        }

        /// <summary>
        /// Uses the same properties as Equals, so equal messages always have equal hash codes.
        /// </summary>
        public override int GetHashCode()
        {
            var hash = new HashCode();
            hash.Add(Status);
            hash.Add(StatusCode);
            hash.Add(StatusDesc);
            hash.Add(ServerError);
            hash.Add(TrackingMode);
            hash.Add(ActuationsEnabled);
            hash.Add(DataLogEnabled);
            hash.Add(SensorOnMaskEnabled);
            hash.Add(AutoconnectionEnabled);
            hash.Add(AppVersion);
            return hash.ToHashCode();
        }
    }

    /// <summary>
    /// State of the two devices sent to the clients.
    /// </summary>
    public class DevicesStatusMessage : IQuateLinMessage
    {
        public string Type => nameof(DevicesStatusMessage);

        public DeviceStatus FirstDevice { get; set; }
        public DeviceStatus SecondDevice { get; set; }

        /// <summary>
        /// A null StatusDevices yields null. A null device inside it yields a null DeviceStatus in
        /// that position.
        /// </summary>
        public static DevicesStatusMessage FromStatus(EvteMex.StatusDevices statusDevices)
        {
            if (statusDevices == null)
                return null;
            return new DevicesStatusMessage
            {
                FirstDevice = DeviceStatus.From(statusDevices.firstDevice),
                SecondDevice = DeviceStatus.From(statusDevices.secondDevice)
            };
        }

        public override bool Equals(object obj)
        {
            // The static object.Equals treats two null devices as equal and otherwise calls
            // DeviceStatus.Equals.
            return obj is DevicesStatusMessage other
                && Equals(FirstDevice, other.FirstDevice)
                && Equals(SecondDevice, other.SecondDevice);
        }

        public override int GetHashCode()
        {
            // Combines the DeviceStatus hashes, which cover the same fields as their Equals.
            return HashCode.Combine(FirstDevice, SecondDevice);
        }

        /// <summary>
        /// Connection, MAC, battery and thimbles of one device.
        /// </summary>
        public class DeviceStatus
        {
            public bool Connected { get; set; }
            public string MacAddress { get; set; }
            /// <summary>Battery percentage as text; "" while unknown.</summary>
            public string Battery { get; set; }
            public bool MasterConnected { get; set; }
            public bool Slave1Connected { get; set; }
            public bool Slave2Connected { get; set; }

            /// <summary>
            /// Maps the device's field names onto the message's. Being internal, it can only be
            /// called from this assembly.
            /// </summary>
            internal static DeviceStatus From(EvteMex.StatusDevices.Device device)
            {
                if (device == null)
                    return null;
                return new DeviceStatus
                {
                    Connected = device.isConnected,
                    MacAddress = device.macAddress,
                    Battery = device.batteryLevel,
                    MasterConnected = device.isMasterConnected,
                    Slave1Connected = device.isSlave1Connected,
                    Slave2Connected = device.isSlave2Connected
                };
            }

            public override bool Equals(object obj)
            {
                // Value equality over all six properties, with MacAddress and Battery compared as
                // strings.
                return obj is DeviceStatus other
                    && Connected == other.Connected
                    && MacAddress == other.MacAddress
                    && Battery == other.Battery
                    && MasterConnected == other.MasterConnected
                    && Slave1Connected == other.Slave1Connected
                    && Slave2Connected == other.Slave2Connected;
            }

            public override int GetHashCode()
            {
                // Combines the same six properties that Equals compares, so equal statuses hash
                // alike.
                return HashCode.Combine(Connected, MacAddress, Battery, MasterConnected, Slave1Connected, Slave2Connected);
            }
        }
    }
}
