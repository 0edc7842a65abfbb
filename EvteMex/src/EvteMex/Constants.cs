using System.Collections.Generic;
using System.Text;
using ZenmeTec;

namespace EvteMex
{
    /// <summary>
    /// States of the tracking algorithm's calibration.
    /// </summary>
    public static class Calibration
    {
        public const int STATE_RUN = 2;
    }

    /// <summary>
    /// Fixed values of the middleware.
    /// </summary>
    public static class Constant
    {
        /// <summary>
        /// Passed as the number of expected replies (the first one is used) and as the unused
        /// timeout argument of Dongle.WritePackAndWaitResponseAsync, and as the last argument of
        /// WriteOnSerialCharacteristicsAsync, where the other callers pass 1.
        /// </summary>
        public const int SLEEP_TIME = 1;
        /// <summary>Reply timeout in ms (the default of Dongle.WritePackAndWaitResponseAsync).</summary>
        public const int RESPONSE_TIMEOUT = 2000;
        public const string UI_COM_PORT = "COM_UI";
        public const string COM_PREFIX = "COM";
        public const string TACTILE_TEXTURES_FILE_EXT = "*.json";
        public const byte RESPONSE_CONFIG_PARAMS = 2;
        public const byte DEFAULT_CONFIG_SENSITIVITY_123 = 0;
        /// <summary>ASCII text, like the other payloads of WriteOnSerialCharacteristicsAsync.</summary>
        public static readonly byte[] PERCH_RELEASE_CODE = Encoding.ASCII.GetBytes("PerchRelease");
    }

    /// <summary>
    /// GUI command names used as case labels of the command switch.
    /// </summary>
    public static class CommandStrings
    {
        public const string CHECK_SENSOR_ON_MASK_RAW_DATA_REQUEST = "CHECK_SENSOR_ON_MASK_RAW_DATA_REQUEST";
        public const string UI_PERCH = "UI_PERCH";
        public const string ACTIVATE_ALGO = "ACTIVATE_ALGO";
        public const string UI_CHECK_AGAIN = "UI_CHECK_AGAIN";
        public const string DISCONNECTED = "DISCONNECTED";
        public const string CHECK_CONNECTION_DONGLE = "CHECK_CONNECTION_DONGLE";
        public const string READY_TO_SYNC = "READY_TO_SYNC";
        public const string SHUTDOWN_APP_REQUESTED = "SHUTDOWN_APP_REQUESTED";
        public const string OPEN_SYSTEM_EXPLORER = "OPEN_SYSTEM_EXPLORER";
    }

    /// <summary>
    /// Notices sent to the GUI.
    /// </summary>
    public static class MessageStrings
    {
        public const string DISABLE_LOADING_SCREEN_ERROR_ACTIVATION = "DisableLoadingScreenErrorActivation";
    }

    /// <summary>
    /// Keys of GUI request values.
    /// </summary>
    public static class PipesParams
    {
        public const string TEXTURE_EXPLORER_PATH = "TEXTURE_EXPLORER_PATH";
    }

    /// <summary>
    /// Values shared with the GUI.
    /// </summary>
    public static class QuateLinTypes
    {
        /// <summary>Every GUI request must carry this password.</summary>
        public const string PASSWORD = "EvteMexGui";
    }

    /// <summary>
    /// Device configuration parameters.
    /// </summary>
    public static class HwConfigParams
    {
        // Value lengths in bytes; aliases share a value, so their entries coincide.
        private static readonly Dictionary<ConfigParam, int> Lengths = new Dictionary<ConfigParam, int>
        {
            [ConfigParam.FIRMWARE_REVISION] = 6,
            [ConfigParam.SERIAL_NUMBER] = 19,
            [ConfigParam.SERIAL] = 19,
            [ConfigParam.AM_RW_SERIAL_NUMBER_1] = 19,
            [ConfigParam.IMU_SAMPLING_RATE] = 4,
            [ConfigParam.AM_RW_DATA_IMU_CONFIG] = 4,
            [ConfigParam.SENSOR_ON_MASK] = 1,
            [ConfigParam.TEXTURE] = 25,
            [ConfigParam.sync] = 25,
            [ConfigParam.TEXT_LOADED] = 25,
            [ConfigParam.timeout] = 2,
            [ConfigParam.algo] = 1,
            [ConfigParam.STATUS] = 1,
            [ConfigParam.SET_STATUS] = 1,
            [ConfigParam.HW_REV] = 3,
            [ConfigParam.SERVO_POSITION] = 6,
            [ConfigParam.SERVO_DEFAULT_POSITION] = 6,
            [ConfigParam.PTP] = 3,
            [ConfigParam.PART_TO_PART_RANGE_OFFSET] = 3,
            [ConfigParam.XTCR] = 6,
            [ConfigParam.CROSSTALK_COMPENSATION_RATE] = 6,
            [ConfigParam.GYRO_X] = 6,
            [ConfigParam.ACC_X] = 6,
            [ConfigParam.CPU_TEMPERATURE] = 3,
            [ConfigParam.ICO] = 96
        };

        /// <summary>
        /// Length in bytes of the parameter's value (all thimbles together where it has one
        /// value per thimble).
        /// </summary>
        public static int ConfigParamLength(ConfigParam param)
        {
            return Lengths[param];
        }
    }
}
