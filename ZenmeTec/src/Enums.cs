using System;

namespace ZenmeTec
{
    /// <summary>
    /// Hand a bracelet is worn on. The code spells each side several ways; the spellings are
    /// aliases of one value. ToString() gives the first name declared for a value (RIGHT, LEFT).
    /// On the wire: 0 right, 1 left, 0xFF none.
    /// </summary>
    public enum HAND_SIDE
    {
        RIGHT = 0,
        right = RIGHT,
        MANO_DX = RIGHT,
        HAND_RIGHT = RIGHT,
        LEFT = 1,
        left = LEFT,
        none = 0xFF
    }

    /// <summary>
    /// Feedback point of a device.
    /// </summary>
    public enum ACTUATION_POINT
    {
        THUMB,
        INDEX,
        MIDDLE,
        PALM
    }

    /// <summary>
    /// Force/temperature loop mode. Int-based: the GUI sends it as a boxed Int32 that is unboxed
    /// straight to this type.
    /// </summary>
    public enum MODE_LOOP
    {
        OPEN = 0,
        CLOSE = 1
    }

    /// <summary>
    /// Log levels ordered by value: the Logger drops a message whose level is above LOG_PRIORITY.
    /// NONE is always written; RAW (request/response packet dumps) shows from DEBUG up, not at
    /// MINIMAL.
    /// </summary>
    public enum LOG_TYPE
    {
        NONE = 0,
        ERROR = 1,
        MINIMAL = 2,
        RAW = 3,
        DEBUG = 4,
        VERBOSE = 5
    }

    /// <summary>
    /// Kind of dongle behind the serial port. The GUI sends it as a boxed int and gets the name
    /// back.
    /// </summary>
    public enum DongleType
    {
        Unknown = 0,
        USB = 1,
        Ble = 2,
        WIRED = 3,
        UI = 4,
        TwoHandsDongle = 5,
        TACTILE = 6,
        QUATELIN_START_DONGLE = 7
    }

    /// <summary>
    /// Where the hand tracking is computed; sent to the device as a byte. 0: closures computed on
    /// the glove and sent in the pack ("default tracking"); 1: raw IMU samples, the PC algorithm
    /// computes the hand (with thumb abduction, calibrated on the PC).
    /// </summary>
    public enum TRACKING_ALGO_MODE
    {
        local_pc_algo = 0,
        LOCAL = local_pc_algo,
        GLOVE_BASED = local_pc_algo,
        remote = 1,
        CUSTOM = remote,
        INTERNAL = remote,
        IMU = remote,
        MODE_1 = remote,
        VIBRO_ACTUATOR_ONLY = 2,
        NONE = 3
    }

    /// <summary>
    /// Tracking data selection; sent to the device as a byte. 0-3 say which sensing value the
    /// local pack carries (two spellings each), then normalisation and hand selection.
    /// </summary>
    public enum TRACK_DATA_SELECTION
    {
        IMU_temperature = 0,
        DATA_IMU_TEMPERATURE = IMU_temperature,
        toF_range = 1,
        DATA_RANGE = toF_range,
        sensor_temperature = 2,
        DATA_TEMP_RAW = sensor_temperature,
        f_s_a_R = 3,
        DATA_FSAR_RAW = f_s_a_R,
        Raw = 4,
        Normalised = 5,
        BOTH = 6,
        LEFT = 7,
        RIGHT = 8,
        NONE = 9
    }

    /// <summary>
    /// Status byte of a reply frame (byte 4). 0 means no error.
    /// </summary>
    public enum STATUS_CODE
    {
        SUCCESS = 0x00,
        CONNECTION_OK = SUCCESS,
        COULD_NOT_START_DEVICE = 0x01,
        BRACELET_ALWAYS_MOVING = 0x02,
        CONNECTION_KO = 0xFF
    }

    /// <summary>
    /// Middleware status code sent to the GUI and clients. Each member carries its QuateLinError
    /// information; Ok, _NoError and _NONE are one value meaning "no error".
    /// </summary>
    public enum StatusCode
    {
        [QuateLinError(true, "No error")]
        Ok = 0,
        [QuateLinError(true, "No error")]
        _NoError = Ok,
        [QuateLinError(true, "No error")]
        _NONE = Ok,
        [QuateLinError(true, "Could not connect the devices")]
        CouldNotConnectDevices = 1,
        [QuateLinError(true, "Could not retrieve the device parameters")]
        CouldNotRetrieveDeviceParameters = 2,
        [QuateLinError(true, "Cannot start: the flashing process (sensor-on mask) is active")]
        FlashingProcessActive = 3,
        [QuateLinError(true, "Cannot start: not enough battery")]
        NotEnoughBattery = 4,
        [QuateLinError(true, "Cannot start: no thimble connected")]
        NoThimbleConnected = 5,
        [QuateLinError(true, "Cannot start: thimbles swapped")]
        ThimbleSwapped = 6,
        [QuateLinError(true, "Cannot start: bracelet always moving")]
        BraceletAlwaysMoving = 7,
        [QuateLinError(true, "Could not start the device")]
        CouldNotStartDevice = 8,
        [QuateLinError(true, "Error while stopping the tracking")]
        ErrorStoppingTracking = 9,
        [QuateLinError(true, "Connection error with the dongle: too many consecutive sensor errors")]
        CONNECTION_ERROR_DONGLE = 10
    }

    /// <summary>
    /// Device configuration parameter ids (DataPack[1] of a config reply). Aliases share the id
    /// and the tag; the name the GUI uses is declared first, so ToString() echoes it.
    /// </summary>
    public enum ConfigParam
    {
        [TDConfigParam("FW")]
        FIRMWARE_REVISION = 0x01,
        [TDConfigParam("SN")]
        SERIAL = 0x02,
        [TDConfigParam("SN")]
        SERIAL_NUMBER = SERIAL,
        [TDConfigParam("SN")]
        AM_RW_SERIAL_NUMBER_1 = SERIAL,
        [TDConfigParam("IMU")]
        IMU_SAMPLING_RATE = 0x03,
        [TDConfigParam("IMU")]
        AM_RW_DATA_IMU_CONFIG = IMU_SAMPLING_RATE,
        [TDConfigParam("SOM")]
        SENSOR_ON_MASK = 0x04,
        [TDConfigParam("TXT")]
        TEXTURE = 0x05,
        [TDConfigParam("TXT")]
        sync = TEXTURE,
        [TDConfigParam("TXT")]
        TEXT_LOADED = TEXTURE,
        [TDConfigParam("TMO")]
        timeout = 0x06,
        [TDConfigParam("ALGO")]
        algo = 0x07,
        [TDConfigParam("STS")]
        STATUS = 0x08,
        [TDConfigParam("STS")]
        SET_STATUS = STATUS,
        [TDConfigParam("HWREV")]
        HW_REV = 0x09,
        [TDConfigParam("SERVO")]
        SERVO_POSITION = 0x0A,
        [TDConfigParam("SERVO")]
        SERVO_DEFAULT_POSITION = SERVO_POSITION,
        [TDConfigParam("PTP")]
        PTP = 0x0B,
        [TDConfigParam("PTP")]
        PART_TO_PART_RANGE_OFFSET = PTP,
        [TDConfigParam("XTCR")]
        XTCR = 0x0C,
        [TDConfigParam("XTCR")]
        CROSSTALK_COMPENSATION_RATE = XTCR,
        [TDConfigParam("GYRO")]
        GYRO_X = 0x0D,
        [TDConfigParam("ACC")]
        ACC_X = 0x0E,
        [TDConfigParam("CPUT")]
        CPU_TEMPERATURE = 0x0F,
        /// <summary>
        /// IMU calibration offsets: 24 float32, master then slaves 1-3, each accel X/Y/Z then gyro
        /// X/Y/Z (the DeviceOffsetsJSON order).
        /// </summary>
        [TDConfigParam("ICO")]
        ICO = 0x10
    }

    /// <summary>
    /// Pack ids (low 5 bits of frame byte 1) that Dongle expects in replies.
    /// </summary>
    public enum ProtocolTag
    {
        FWREV_TAG = 0x01,
        ConfigParams = 0x02,
        ConfigParamsSetup = 0x03,
        EnableRunning = 0x05,
        PING_TAG = 0x07,
        BleScan = 0x08,
        BleScanResults = 0x09,
        BleConnect = 0x0A,
        BleConnectedDevList = 0x0B,
        ReleaseBleDevice = 0x0C
    }

    /// <summary>
    /// Kind of task a batch of requests belongs to.
    /// </summary>
    public enum TaskType
    {
        CONFIG
    }
}
