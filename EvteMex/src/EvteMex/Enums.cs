namespace EvteMex
{
    /// <summary>
    /// Running mode, set by the two "ChangeRunningMode" handlers, each in its own field. Program.cs
    /// casts the GUI's int into _runningMode: 0 wireless, 1 wired, which the dongle requests of
    /// Program.cs read. Program.GuiRequests.cs maps its int by name into _trackingMode (0 TRACKED,
    /// any other UNTRACKED), which a session Start reads: it sets tracking up again only in
    /// UNTRACKED.
    /// </summary>
    public enum RUNNING_MODE
    {
        wireless = 0,
        wired = 1,
        TRACKED = 2,
        UNTRACKED = 3
    }

    /// <summary>
    /// Middleware status. Several generations of names are aliases of one value where they
    /// mean the same state; ToString() gives the first name declared for a value.
    /// </summary>
    public enum STATUS
    {
        /// <summary>
        /// No session running, ready for commands (devices may be linked). The scan timer scans
        /// only in initialized while BLEScan polls only in DISCONNECTED, and the GUI gates test
        /// initialized after flows that end in DISCONNECTED, IDLE, MIDDLEWARE_IDLE or READY.
        /// </summary>
        IDLE = 0,
        initialized = IDLE,
        DISCONNECTED = IDLE,
        MIDDLEWARE_IDLE = IDLE,
        READY = IDLE,
        DEVICE_NOT_CONNECTED = IDLE,
        scanning = IDLE,
        /// <summary>
        /// Devices connected and idle: the status in which StartIMUCalibration starts a
        /// calibration and handleImuCalibrationResult takes its result.
        /// </summary>
        Connected = IDLE,

        /// <summary>A device is being connected from the GUI (set while BLEConnDev / BLEConnSingleDev run).</summary>
        CONNECTED = 1,
        connected = CONNECTED,
        DEVICE_CONNECTED = CONNECTED,

        CONNECTING = 2,
        CONNECTING_IN_PROGRESS = CONNECTING,

        syncing = 3,

        START_CHECKS = 4,

        /// <summary>Session running: actuation and tracking flow.</summary>
        RUNNING = 5,
        activated = RUNNING,
        MIDDLEWARE_RUNNING = RUNNING,

        STOPPING = 6,

        calibration = 7,
        Calibrating = calibration,
        CALIBRATION_IMU = calibration,

        texture_upload_screen = 8,

        WRITING = 9,

        /// <summary>The dongle port is closed.</summary>
        WAITING = 10,

        Error = 11,
        errorConnection = Error,

        /// <summary>No dongle port could be found.</summary>
        MIDDLEWARE_FAIL = 12
    }

    /// <summary>
    /// Tracking client layout; names are parsed from GUI strings and the value is the hand model
    /// passed to the native algorithm.
    /// </summary>
    public enum TRACKING_CLIENT_VERSION
    {
        DEFAULT = 0,
        TYPE1 = 1,
        STANDARD = 2,
        SPECIFIED3 = 3,
        UNITY = 4,
        WEBGL = 5
    }

    /// <summary>
    /// Client version set by the GUI (0 to 3). While none is set (UNDEFINED, or 0 from the GUI)
    /// the layout is MANUAL: driven by the desired tracking client that the client SDK asks for.
    /// </summary>
    public enum CLIENT_VERSION
    {
        UNDEFINED = 0,
        MANUAL = UNDEFINED,
        VERSION_1 = 1,
        VERSION_2 = 2,
        VERSION_3 = 3
    }

    /// <summary>
    /// Kind of device on a bracelet; a serial number starting with "TK" is a TouchKey (TDK),
    /// any other a TouchDiver (TD).
    /// </summary>
    public enum DeviceType
    {
        TouchDiver = 0,
        TD = TouchDiver,
        TouchKey = 1,
        TDK = TouchKey
    }

    /// <summary>
    /// Closure percentage sent for a finger whose sensor was not found.
    /// </summary>
    public enum FINGER_CLOSURE
    {
        DEFAULT = 0,
        OUTER = 100
    }

    /// <summary>
    /// Kind of write on the wireless serial characteristic.
    /// </summary>
    public enum RequestType
    {
        UpdatePerch,
        CheckAllConnections,
        PerchReady,
        CheckDonglePort,
        CheckResponse
    }

    /// <summary>
    /// IMU calibration result code of one unit.
    /// </summary>
    public enum CalibrationResults
    {
        OK = 0,
        END_EFFECTOR_MOVED = 1,
        CONTROL_UNIT_MOVED = 2,
        ALL_MODULES_MOVED = 3,
        END_EFFECTOR_INCLINED = 4,
        CONTROL_UNIT_INCLINED = 5,
        ALL_MODULES_INCLINED = 6
    }

    /// <summary>
    /// Pack ids (low 5 bits of frame byte 1) of the requests whose replies Program checks.
    /// </summary>
    public enum ProtocolPackIDs
    {
        GET_CONFIG_PARAM = 0x02,
        GET_DEVICE_STATUS = 0x04,
        CALIBRATE_IMU = 0x06,
        TEXTURE_UPLOAD = 0x10,
        TEXTURE_DATA_UPLOAD = 0x11,
        STOP_TEXTURE_UPLOAD = 0x12
    }
}
