/*
 * Turns sensor packs from the two bracelets into per-hand finger closures and thumb and finger
 * abduction values, and queues them as colon-separated strings for clients. RunFingerTrackingAlgo
 * splits each pack into 53-byte samples and scales them. Each sample then passes through two
 * native libraries in a fixed order. FingerTracking.dll turns the sensor data into quaternions,
 * and Mapping.dll turns those into closures, a calibration state and abduction values. Those
 * results are written into a byte pack and into the shared static rotationAngles and
 * rotationValues objects, which the compose methods format into the strings queued in
 * algo_outputs_dx or algo_outputs_sx. Calibration changes are reported to clients as samples are
 * processed, and static counters collect per-session statistics such as counter advances and
 * distance sensor resets.
 */
using System;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Windows.ApplicationModel.AppService;
using Windows.Foundation.Collections;
using ZenmeTec;
using ZenmeTec.Client;
using static EvteMex.Program;
using static ZenmeTec.Utils;
using static ZenmeTec.ZenmeTecConstants;
using static ZenmeTec.ZenmeTecProtocol;

namespace EvteMex
{
    /// <summary>
    /// All state lives in static fields. Right-hand samples update the _dx and _right fields and
    /// left-hand samples the _sx and _left fields. rotationAngles and rotationValues are shared by
    /// both hands and rewritten by every sample, whichever hand it belongs to.
    /// </summary>
    public class QuatelinTracking
    {
        /// <summary>
        /// The X and Z pairs are the bounds passed to Map2Interval when the thumb X and Z angles
        /// are turned into rotationValues, with a target range of 0 to 1.
        /// </summary>
        const float MinThumbAngleX = 60;
        const float MaxThumbAngleX = 195;
        const float MinThumbAngleY = 0;
        const float MaxThumbAngleY = 0;
        const float MinThumbAngleZ = -120;
        const float MaxThumbAngleZ = -100;
        /// <summary>
        /// Source range for the raw thumb X abduction, rescaled by Map2Interval to a target of 0 to
        /// 255. This happens only for TYPE1 clients and only once CALIBRATION_STATUS is above 1.
        /// </summary>
        const float MinValueXYZ = 0;
        const float MaxValueXYZ = 1;
        /// <summary>
        /// Bounds passed to Map2Interval when the index and middle abduction values are turned into
        /// the abduction angles stored in rotationAngles. The middle pair has the same 0 to 30
        /// range as the index pair.
        /// </summary>
        const float MinIndexAngle = 0;
        const float MaxIndexAngle = 30;
        const float MinMiddleAngle = 0;
        const float MaxMiddleAngle = 30;
        const float _betawrist = 0.1f;
        const float _betaindex = 0.1f;
        const float _betathumb = 0.1f;
        const float _betamiddle = 0.1f;



        /// <summary>CORE FUNCTIONS</summary>

        //VERSION
        [DllImport("FingerTracking.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void tracking_version(StringBuilder str, int len);

        //DX HAND
        [DllImport("FingerTracking.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void tracking_initialize_right();

        /// <summary>
        /// RunFingerTrackingAlgo calls this once per right-hand sample, on a separate
        /// highest-priority thread. The call comes after tracking_set_input_right and before
        /// tracking_get_output_right, and the caller joins the thread before reading the output.
        /// </summary>
        [DllImport("FingerTracking.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void tracking_step_right();

        [DllImport("FingerTracking.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void tracking_terminate_right();

        [DllImport("FingerTracking.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void tracking_timer2zero_right();

        /// <summary>
        /// Takes the wrapper struct by ref, so the native side receives its address and reads
        /// InputsBus in its declared field order.
        /// </summary>
        [DllImport("FingerTracking.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void tracking_set_input_right(ref ExtU_State_Identification_Gen_T input);

        /// <summary>
        /// The caller passes a freshly zeroed ExtY_State_Identification_Gen_T, which this fills by
        /// ref. Only outputbus_b is read back, inside the same lock that the step thread used.
        /// </summary>
        [DllImport("FingerTracking.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void tracking_get_output_right(ref ExtY_State_Identification_Gen_T output);

        [DllImport("FingerTracking.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void return_input_right(ref ExtU_State_Identification_Gen_T input1);


        //SX HAND
        [DllImport("FingerTracking.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void tracking_initialize_left();

        /// <summary>
        /// Left-hand counterpart of tracking_step_right, called in the same set-input, step,
        /// get-output order for samples whose device maps to the left hand.
        /// </summary>
        [DllImport("FingerTracking.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void tracking_step_left();

        [DllImport("FingerTracking.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void tracking_terminate_left();

        [DllImport("FingerTracking.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void tracking_timer2zero_left();

        /// <summary>
        /// Used for left-hand samples with the same InputsBus layout as the right hand. ID_Hand is
        /// 1 instead of 0 and the closures come from _PERCENTAGE_CLOSURES_SX.
        /// </summary>
        [DllImport("FingerTracking.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void tracking_set_input_left(ref ExtU_State_Identification_Gen_T input_sx);

        [DllImport("FingerTracking.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void tracking_get_output_left(ref ExtY_State_Identification_Gen_T output_sx);

        [DllImport("FingerTracking.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void return_input_left(ref ExtU_State_Identification_Gen_T input1_sx);


        /// <summary>
        /// CLAP ALGO FUNCTIONS
        /// </summary>

        //VERSION
        [DllImport("Mapping.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void tracking_version_clap(StringBuilder str, int len);


        //DX HAND
        [DllImport("Mapping.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void clap_initialize_right();

        /// <summary>
        /// Called after clap_set_input_right with a struct built from the tracking output of the
        /// same sample. Mapping.dll therefore works on the quaternions computed for that sample.
        /// </summary>
        [DllImport("Mapping.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void clap_step_right();

        [DllImport("Mapping.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void clap_set_input_right(ref ExtU_State_Identification_Gen_T_Clap input);

        /// <summary>
        /// Fills OutputBus_Clap by ref. The caller stores its PERCENTAGE_CLOSURES for the next
        /// tracking step before leaving the lock.
        /// </summary>
        [DllImport("Mapping.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void clap_get_output_right(ref ExtY_State_Identification_Gen_T_Clap output);


        //SX HAND
        [DllImport("Mapping.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void clap_initialize_left();

        /// <summary>
        /// Left-hand clap step, run on its own thread and joined before clap_get_output_left reads
        /// the result.
        /// </summary>
        [DllImport("Mapping.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void clap_step_left();

        [DllImport("Mapping.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void clap_set_input_left(ref ExtU_State_Identification_Gen_T_Clap input_sx);

        [DllImport("Mapping.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void clap_get_output_left(ref ExtY_State_Identification_Gen_T_Clap output_sx);

        //Flag variables to manage CALIBRATION MESSAGE:
        public static bool sendCalibrationResult_dx = false;
        public static bool sendResetWarning_dx = false;
        /// <summary>
        /// Last CALIBRATION_STATUS seen by ManageClientCalibrationMessage for right-hand samples.
        /// It starts at -1, which a byte status can never equal, so the first call for the right
        /// hand always sends a CalibrationStatus message.
        /// </summary>
        public static int prevCalibrationState_dx = -1;
        public static int prevResetEvent_dx = -1;
        public static int prevWarningValue_dx = -1;

        /// <summary>
        /// sendCalibrationResult_sx becomes true once the left-hand CalibrationResult has been
        /// sent. Nothing in this class resets it, so a later calibration in the same run sends no
        /// new result for that hand.
        /// </summary>
        public static bool sendCalibrationResult_sx = false;
        public static bool sendResetWarning_sx = false;
        /// <summary>
        /// Left-hand counterpart of prevCalibrationState_dx, also starting at -1 so the first left
        /// status is always reported.
        /// </summary>
        public static int prevCalibrationState_sx = -1;
        public static int prevResetEvent_sx = -1;
        public static int prevWarningValue_sx = -1;

        /// <summary>
        /// One instance shared by both hands. Each processed sample overwrites the fields of both
        /// sides and zeroes the side the sample does not belong to, before the values are formatted
        /// into that sample's output string.
        /// </summary>
        public static RotationAngles rotationAngles = new RotationAngles();
        /// <summary>
        /// Shared like rotationAngles. A right-hand sample sets the right abduction and thumb
        /// values and zeroes the left ones, and a left-hand sample fills the left fields instead.
        /// </summary>
        public static RotationValues rotationValues = new RotationValues();

        /// <summary>
        /// Counting how many reset TOF were done in a session
        /// </summary>
        public static int Reset_TOF_Count_Right = 0;
        public static int Reset_TOF_Count_Left = 0;
        /// <summary>
        /// Structure for computing mean SendRate at the end of session
        /// </summary>

        //MEAN CALCULATION
        public static int previous_bsc_right = 0;
        /// <summary>
        /// Running sum of how far the right-hand sample counter has advanced, with the wrap past
        /// 255 taken into account. Compared with algo_steps_right, it shows how many counter steps
        /// each processed sample covered.
        /// </summary>
        public static int total_bsc_right = 0;

        /// <summary>
        /// Last counter byte seen for the left hand. It starts at 0, so the first left sample adds
        /// its whole counter value to total_bsc_left.
        /// </summary>
        public static int previous_bsc_left = 0;
        public static int total_bsc_left = 0;

        /// <summary>
        /// Number of samples run through the algorithm per hand. These only grow while
        /// remote_algo_activated is set, so samples that are only logged are not counted.
        /// </summary>
        public static int algo_steps_right = 0;
        public static int algo_steps_left = 0;

        /// <summary>
        /// Counter value minus one, taken from the first processed sample of each hand and held by
        /// the _checkedFirstBSC flags. For example, a first counter of 42 stores 41.
        /// </summary>
        public static float _firstBSCRight = 0;
        public static float _firstBSCLeft = 0;
        public static bool _checkedFirstBSC_Right = false;
        public static bool _checkedFirstBSC_Left = false;

        /// <summary>
        /// Set on the first UI_PERCH activation of a run, with the time it happened.
        /// </summary>
        public static bool firstTimeActivation;
        public static DateTime first_time;


        /// <summary>
        /// Each wrapper holds a single bus field and is what the native set and get functions take
        /// by ref. The bus structs below define the layout that is actually exchanged.
        /// </summary>
        public struct ExtU_State_Identification_Gen_T
        {
            public InputsBus inputsbus_b;
        }
        public struct ExtU_State_Identification_Gen_T_Clap
        {
            public InputsBus_Clap inputsbus_b_clap;
        }

        public struct ExtY_State_Identification_Gen_T
        {
            public OutputBus outputbus_b;
        }

        public struct ExtY_State_Identification_Gen_T_Clap
        {
            public OutputBus_Clap outputbus_b_clap;
        }

        /// <summary>
        /// Passed by ref to tracking_set_input_right and tracking_set_input_left. C# structs
        /// default to sequential layout, so the declared order and types of these fields are what
        /// the native side reads, and reordering or retyping them changes what it receives.
        /// PERCENTAGE_CLOSURES carries the previous clap closures back into tracking.
        /// </summary>
        public struct InputsBus
        {
            public Vector3 Accel_Bracciale;
            public Vector3 Gyro_Bracciale;
            public Vector3 Accel_DitaleP;
            public Vector3 Gyro_DitaleP;
            public float Tof_P;
            public Vector3 Accel_DitaleI;
            public Vector3 Gyro_DitaleI;
            public float Tof_I;
            public Vector3 Accel_DitaleM;
            public Vector3 Gyro_DitaleM;
            public float Tof_M;
            public float ID_Hand;
            public float BETA_WRIST;
            public float BETA_THUMB;
            public float BETA_INDEX;
            public float BETA_MIDDLE;
            public Vector3 PERCENTAGE_CLOSURES;
        }

        /// <summary>
        /// The six quaternions plus ID_HAND, STATUS and RESET_TH are copied one to one from
        /// OutputBus. HAND_MODEL is the only field set from the client settings rather than from
        /// the tracking output.
        /// </summary>
        public struct InputsBus_Clap
        {
            public Vector4 QUATERNION_WRIST_INDEX;
            public Vector4 QUATERNION_WRIST_MIDDLE;
            public Vector4 QUATERNION_WRIST_THUMB;
            public Vector4 QUATERNION_INDEX;
            public Vector4 QUATERNION_MIDDLE;
            public Vector4 QUATERNION_THUMB;
            public float ID_HAND;
            public float STATUS;
            public float RESET_TH;
            public float HAND_MODEL;
        }

        /// <summary>
        /// Filled by tracking_get_output_right or tracking_get_output_left. Every field is copied
        /// into InputsBus_Clap for the clap step of the same sample.
        /// </summary>
        public struct OutputBus
        {
            public Vector4 QUATERNION_WRIST_INDEX;
            public Vector4 QUATERNION_WRIST_MIDDLE;
            public Vector4 QUATERNION_WRIST_THUMB;
            public Vector4 QUATERNION_INDEX;
            public Vector4 QUATERNION_MIDDLE;
            public Vector4 QUATERNION_THUMB;
            public float ID_HAND;
            public float STATUS;
            public float RESET_TH;
        }

        /// <summary>
        /// The three OUTPUT bytes become the index, thumb and middle closures, unless a sensor is
        /// missing. CALIBRATION_STATUS and CALIBRATION_WRONG drive the calibration messages, and
        /// RESET_TOF_COUNT feeds the reset counters. The float fields become the thumb angles and
        /// the index and middle abduction values.
        /// </summary>
        public struct OutputBus_Clap
        {
            public byte OUTPUT_I;
            public byte OUTPUT_P;
            public byte OUTPUT_M;
            public byte CALIBRATION_STATUS;
            public byte CALIBRATION_WRONG;
            public byte RESET_TOF_COUNT;

            public float ABDUCTION_THUMB_Y;
            public float ABDUCTION_THUMB_X;
            public float ABDUCTION_THUMB_Z;
            public float ABDUCTION_INDEX;
            public float ABDUCTION_MIDDLE;
            public Vector3 PERCENTAGE_CLOSURES;
        }

        /// <summary>
        /// Handles one pack from a bracelet. The pack is mapped to a hand, checked for zero data
        /// and diagnostic errors, and then each sample is decoded. If remote_algo_activated is set,
        /// each sample is also run through tracking and clap in that order, and the result is
        /// published: closures, calibration messages, a composed byte pack, rotation values, and a
        /// string in the hand's output queue. With the algorithm inactive, samples are only decoded
        /// and optionally raw-logged.
        /// </summary>
        public static void RunFingerTrackingAlgo(ZenmeTecResponse zenmeTecResponse)
        {
            // Taken once per pack, and sample times are derived from it by index. The raw file log
            // adds 10 ms per sample index and the raw data sent to clients adds 20 ms.
            long samplingCallbackTimestamp = DateTimeOffset.Now.ToUnixTimeMilliseconds();

            // PACK FROM SDK strucure:
            // Device(left or right), number of sample and 53 bytes for each sample

            byte[] oldToSDK;
            // The client settings are read once: the pack is picked and composed from the same
            // values, even when a client changes them while the samples are computed.
            CLIENT_VERSION clientVersion = _clientVersion;
            TRACKING_CLIENT_VERSION desiredClient = _desiredClient;
            if (clientVersion == CLIENT_VERSION.MANUAL)
            {
                if (desiredClient == TRACKING_CLIENT_VERSION.STANDARD)
                {
                    oldToSDK = oldToSDK_DefaultClient;
                }
                else
                {
                    oldToSDK = oldToSDK_SpecifiedClient;
                }
            }
            else
            {
                oldToSDK = oldToSDK_DefaultClient;
            }

            // Pack layout: byte 0 is the device ID, byte 1 the sample count, byte 2 the sensor
            // diagnostic mask, and nSamples blocks of 53 bytes follow from offset 3. The pack must
            // hold at least 3 + 53 * nSamples bytes, or the indexing in the loop throws.
            byte[] packFromDevice = zenmeTecResponse.DataPack;


            // 1 Byte Device ID
            int DeviceID = System.Convert.ToInt32(packFromDevice[0]);

            // 1 Byte no of sample
            int nSamples = System.Convert.ToInt32(packFromDevice[1]);

            // 1 Byte: sensor diagnostic mask
            byte sensorDiagMask = packFromDevice[2];
            // The mask is also read as individual bits, for the sensor diagnostic check below.
            bool[] bitDiagMask = Utils.GetBitArray(sensorDiagMask);


            // A device ID that matches neither bracelet leaves isRight false, so its samples are
            // handled as left-hand data.
            bool isRight = false;
            if (DeviceID == firstBracelet.DeviceID)
            {
                isRight = firstBracelet.handSide == HAND_SIDE.RIGHT ? true : false;
            }
            else if (DeviceID == secondBracelet.DeviceID)
            {
                isRight = secondBracelet.handSide == HAND_SIDE.RIGHT ? true : false;
            }

            // Marks that a new pack arrived for this hand. The first sample queued below sees the
            // flag, empties the hand's queue and clears the flag, so the queue holds strings from
            // the latest pack only.
            if (isRight) new_data_dx = true; else new_data_sx = true;

            // CheckForZeros returns the start index of the zero pattern or -1. A result above 0
            // only logs the hand and the whole pack in hex, and the samples are still processed.
            if (CheckForZeros(packFromDevice, patternToFind_Zeros) > 0)
            {
                string handName = isRight ? "RIGHT" : "LEFT";
                Logger.Verbose("ZERO sensor data detected on " + handName + " Hand");
                Logger.LogRawVerbose($"{GetTimestampLog()}[PACK]     {logHexPack(packFromDevice)}\n");
            }

            // Runs once per pack, before the sample loop, using the single diagnostic mask byte
            // shared by all of the pack's samples.
            CheckConsecutiveTrackingError(CheckErrorsSensorDiagMask(bitDiagMask, DeviceID), DeviceID, isRight, sensorDiagMask, packFromDevice);

            for (int i = 0; i < nSamples; i++)
            {
                // Each sample is 1 counter byte followed by four 13-byte sensor blocks for thumb,
                // index, middle and palm. Each block holds six 16-bit values and one TOF byte, so
                // 1 + 4 * 13 = 53. Sample i starts at 3 + 53 * i. For i = 1 that is byte 56, so
                // its thumb accelX comes from bytes 57 and 58 and its palm TOF is byte 108.
                int sampleSize = 53;

                TrackingData thumbData = new TrackingData();
                TrackingData indexData = new TrackingData();
                TrackingData middleData = new TrackingData();
                TrackingData palmData = new TrackingData();


                // Counter byte from 0 to 255. It sets the first-counter offset and the send-rate
                // totals below.
                int bsc = packFromDevice[3 + i * sampleSize];

                //----- SENSOR THUMB ----- simmetrici
                thumbData.accelX = (float)(0.000122 * ToInt16bitlittleEnd(packFromDevice[4 + i * sampleSize], packFromDevice[5 + i * sampleSize]));//we dont need to put it in if, because we dont actually care about the sensor number
                // Accelerometer axes are the 16-bit value from ToInt16bitlittleEnd times 0.000122,
                // and gyro axes the value times 0.07, both cast to float. For example, a raw accel
                // of 8192 gives about 0.9994 and a raw gyro of 100 gives 7.
                thumbData.accelY = (float)(0.000122 * ToInt16bitlittleEnd(packFromDevice[6 + i * sampleSize], packFromDevice[7 + i * sampleSize]));
                thumbData.accelZ = (float)(0.000122 * ToInt16bitlittleEnd(packFromDevice[8 + i * sampleSize], packFromDevice[9 + i * sampleSize]));
                thumbData.gyroX = (float)(0.07 * ToInt16bitlittleEnd(packFromDevice[10 + i * sampleSize], packFromDevice[11 + i * sampleSize]));
                thumbData.gyroY = (float)(0.07 * ToInt16bitlittleEnd(packFromDevice[12 + i * sampleSize], packFromDevice[13 + i * sampleSize]));
                thumbData.gyroZ = (float)(0.07 * ToInt16bitlittleEnd(packFromDevice[14 + i * sampleSize], packFromDevice[15 + i * sampleSize]));
                // The TOF reading is the last byte of each sensor block and is stored without
                // scaling.
                thumbData.TOF = packFromDevice[16 + i * sampleSize];

                //----- SENSOR INDEX -----
                indexData.accelX = (float)(0.000122 * ToInt16bitlittleEnd(packFromDevice[17 + i * sampleSize], packFromDevice[18 + i * sampleSize]));
                indexData.accelY = (float)(0.000122 * ToInt16bitlittleEnd(packFromDevice[19 + i * sampleSize], packFromDevice[20 + i * sampleSize]));
                indexData.accelZ = (float)(0.000122 * ToInt16bitlittleEnd(packFromDevice[21 + i * sampleSize], packFromDevice[22 + i * sampleSize]));
                indexData.gyroX = (float)(0.07 * ToInt16bitlittleEnd(packFromDevice[23 + i * sampleSize], packFromDevice[24 + i * sampleSize]));
                indexData.gyroY = (float)(0.07 * ToInt16bitlittleEnd(packFromDevice[25 + i * sampleSize], packFromDevice[26 + i * sampleSize]));
                indexData.gyroZ = (float)(0.07 * ToInt16bitlittleEnd(packFromDevice[27 + i * sampleSize], packFromDevice[28 + i * sampleSize]));
                indexData.TOF = packFromDevice[29 + i * sampleSize];

                //----- SENSOR MIDDLE -----
                middleData.accelX = (float)(0.000122 * ToInt16bitlittleEnd(packFromDevice[30 + i * sampleSize], packFromDevice[31 + i * sampleSize]));
                middleData.accelY = (float)(0.000122 * ToInt16bitlittleEnd(packFromDevice[32 + i * sampleSize], packFromDevice[33 + i * sampleSize]));
                middleData.accelZ = (float)(0.000122 * ToInt16bitlittleEnd(packFromDevice[34 + i * sampleSize], packFromDevice[35 + i * sampleSize]));
                middleData.gyroX = (float)(0.07 * ToInt16bitlittleEnd(packFromDevice[36 + i * sampleSize], packFromDevice[37 + i * sampleSize]));
                middleData.gyroY = (float)(0.07 * ToInt16bitlittleEnd(packFromDevice[38 + i * sampleSize], packFromDevice[39 + i * sampleSize]));
                middleData.gyroZ = (float)(0.07 * ToInt16bitlittleEnd(packFromDevice[40 + i * sampleSize], packFromDevice[41 + i * sampleSize]));
                middleData.TOF = packFromDevice[42 + i * sampleSize];

                //----- SENSOR PALM -----
                palmData.accelX = (float)(0.000122 * ToInt16bitlittleEnd(packFromDevice[43 + i * sampleSize], packFromDevice[44 + i * sampleSize]));
                palmData.accelY = (float)(0.000122 * ToInt16bitlittleEnd(packFromDevice[45 + i * sampleSize], packFromDevice[46 + i * sampleSize]));
                palmData.accelZ = (float)(0.000122 * ToInt16bitlittleEnd(packFromDevice[47 + i * sampleSize], packFromDevice[48 + i * sampleSize]));
                palmData.gyroX = (float)(0.07 * ToInt16bitlittleEnd(packFromDevice[49 + i * sampleSize], packFromDevice[50 + i * sampleSize]));
                palmData.gyroY = (float)(0.07 * ToInt16bitlittleEnd(packFromDevice[51 + i * sampleSize], packFromDevice[52 + i * sampleSize]));
                palmData.gyroZ = (float)(0.07 * ToInt16bitlittleEnd(packFromDevice[53 + i * sampleSize], packFromDevice[54 + i * sampleSize]));
                palmData.TOF = packFromDevice[55 + i * sampleSize];


                // Raw logging runs for every sample whether or not the algorithm is active, so the
                // file holds the scaled sensor values even when no tracking output is produced.
                if (_enableRawDataLog)
                {
                    //Logging RAW data in a file

                    double _sampleTimestampMillis = samplingCallbackTimestamp + 10 * i;
                    Logger.LogRawData(thumbData, indexData, middleData, palmData, _sampleTimestampMillis, i, isRight);
                }




                //Computing the algorithm
                if (remote_algo_activated)
                {

                    //Calculating BSC_1 offset at start session. Check not performed => threshold is 0
                    if (isRight)
                    {
                        // The flag is set on the first processed sample of each hand and nothing
                        // in this class clears it, so the stored offset stays for the rest of the
                        // run.
                        if (!_checkedFirstBSC_Right)
                        {
                            _firstBSCRight = bsc - 1;
                            _checkedFirstBSC_Right = true;
                        }
                    }
                    else
                    {
                        if (!_checkedFirstBSC_Left)
                        {
                            _firstBSCLeft = bsc - 1;
                            _checkedFirstBSC_Left = true;
                        }
                    }




                    //Calculating SendRate at end 
                    if (isRight)
                    {
                        algo_steps_right++;
                        // The sample counter is one byte, so a negative difference means it
                        // wrapped past 255. In that case the code adds 256 - previous + bsc to
                        // the total. Example: previous 250 and bsc 4 adds 10. Without a wrap,
                        // previous 10 and bsc 15 adds 5. previous_bsc_right starts at 0, so the
                        // first sample adds its own bsc value.
                        if (bsc - previous_bsc_right < 0)
                        {
                            total_bsc_right = 256 - previous_bsc_right + bsc + total_bsc_right;
                        }
                        else
                        {
                            total_bsc_right = (bsc - previous_bsc_right) + total_bsc_right;
                        }
                        previous_bsc_right = bsc;
                    }
                    else
                    {
                        algo_steps_left++;
                        // Same wrap handling as the right hand, applied to the left-hand counter
                        // and total.
                        if (bsc - previous_bsc_left < 0)
                        {
                            total_bsc_left = 256 - previous_bsc_left + bsc + total_bsc_left;
                        }
                        else
                        {
                            total_bsc_left = (bsc - previous_bsc_left) + total_bsc_left;
                        }
                        previous_bsc_left = bsc;
                    }

                    //Forwarding raw sensor data to the client
                    if (rawData2Client)
                    {
                        // Sent once per processed sample through CommandServer, before any native
                        // call. Raw data only reaches clients while remote_algo_activated is set.
                        HAND_SIDE rawHandSide = isRight ? HAND_SIDE.RIGHT : HAND_SIDE.LEFT;
                        DateTime rawSampleTime = DateTimeOffset.FromUnixTimeMilliseconds(samplingCallbackTimestamp + 20 * i).DateTime;
                        string rawDataMessage = MessageSerializer.Serialize(GenerateRawSensorData(rawHandSide, rawSampleTime, thumbData, indexData, middleData, palmData));
                        Program.CommandServer.Send(rawDataMessage);
                    }

                    // The first sensor block, read into thumbData, fills the Accel_DitaleI,
                    // Gyro_DitaleI and Tof_I fields. The second block, indexData, fills the
                    // DitaleP fields. The middle block goes to the DitaleM fields and the palm
                    // block to the _Bracciale fields. The palm TOF is not copied because InputsBus
                    // has no field for it.
                    ExtU_State_Identification_Gen_T trackingInput = new ExtU_State_Identification_Gen_T();


                    //----- INDEX -----
                    trackingInput.inputsbus_b.Accel_DitaleI.X = thumbData.accelX;
                    trackingInput.inputsbus_b.Accel_DitaleI.Y = thumbData.accelY;
                    trackingInput.inputsbus_b.Accel_DitaleI.Z = thumbData.accelZ;

                    trackingInput.inputsbus_b.Gyro_DitaleI.X = thumbData.gyroX;
                    trackingInput.inputsbus_b.Gyro_DitaleI.Y = thumbData.gyroY;
                    trackingInput.inputsbus_b.Gyro_DitaleI.Z = thumbData.gyroZ;

                    trackingInput.inputsbus_b.Tof_I = thumbData.TOF;

                    //----- THUMB -----
                    trackingInput.inputsbus_b.Accel_DitaleP.X = indexData.accelX;
                    trackingInput.inputsbus_b.Accel_DitaleP.Y = indexData.accelY;
                    trackingInput.inputsbus_b.Accel_DitaleP.Z = indexData.accelZ;

                    trackingInput.inputsbus_b.Gyro_DitaleP.X = indexData.gyroX;
                    trackingInput.inputsbus_b.Gyro_DitaleP.Y = indexData.gyroY;
                    trackingInput.inputsbus_b.Gyro_DitaleP.Z = indexData.gyroZ;

                    trackingInput.inputsbus_b.Tof_P = indexData.TOF;
                    //----- MIDDLE -----
                    trackingInput.inputsbus_b.Accel_DitaleM.X = middleData.accelX;
                    trackingInput.inputsbus_b.Accel_DitaleM.Y = middleData.accelY;
                    trackingInput.inputsbus_b.Accel_DitaleM.Z = middleData.accelZ;

                    trackingInput.inputsbus_b.Gyro_DitaleM.X = middleData.gyroX;
                    trackingInput.inputsbus_b.Gyro_DitaleM.Y = middleData.gyroY;
                    trackingInput.inputsbus_b.Gyro_DitaleM.Z = middleData.gyroZ;

                    trackingInput.inputsbus_b.Tof_M = middleData.TOF;
                    //----- WRIST -----
                    trackingInput.inputsbus_b.Accel_Bracciale.X = palmData.accelX;
                    trackingInput.inputsbus_b.Accel_Bracciale.Y = palmData.accelY;
                    trackingInput.inputsbus_b.Accel_Bracciale.Z = palmData.accelZ;

                    trackingInput.inputsbus_b.Gyro_Bracciale.X = palmData.gyroX;
                    trackingInput.inputsbus_b.Gyro_Bracciale.Y = palmData.gyroY;
                    trackingInput.inputsbus_b.Gyro_Bracciale.Z = palmData.gyroZ;


                    // Stored as a float: 0 for a right-hand sample and 1 for a left-hand one.
                    trackingInput.inputsbus_b.ID_Hand = isRight ? 0 : 1;
                    // These are fixed gains of 0.1, the _beta constants declared at the top of the
                    // class.
                    trackingInput.inputsbus_b.BETA_WRIST = _betawrist;
                    trackingInput.inputsbus_b.BETA_THUMB = _betathumb;
                    trackingInput.inputsbus_b.BETA_INDEX = _betaindex;
                    trackingInput.inputsbus_b.BETA_MIDDLE = _betamiddle;
                    // Feeds back the closures from the previous clap output of the same hand,
                    // which are stored when the clap output is fetched below. Each tracking step
                    // therefore sees the result of the one before it. For a hand's first sample
                    // this is whatever the static field held at that time.
                    trackingInput.inputsbus_b.PERCENTAGE_CLOSURES = isRight ? _PERCENTAGE_CLOSURES : _PERCENTAGE_CLOSURES_SX;

                    if (isRight)
                    {
                        tracking_set_input_right(ref trackingInput);
                    }
                    else
                    {
                        tracking_set_input_left(ref trackingInput);
                    }

                    // A new lock object is created for each sample. The step threads and the
                    // output fetches lock it, and Join makes sure each step has finished before
                    // its output is read.
                    object lockObject = new object();


                    Thread thread;

                    if (isRight)
                    {
                        // The native step runs on its own thread at Highest priority, but the
                        // caller blocks on Join right after Start. The step therefore stays in
                        // order between set_input before it and get_output after it.
                        thread = new Thread(() =>
                        {
                            lock (lockObject)
                            {
                                tracking_step_right();
                            }
                        });
                        thread.Priority = ThreadPriority.Highest;
                        thread.Start();
                    }
                    else
                    {
                        thread = new Thread(() =>
                        {
                            lock (lockObject)
                            {
                                tracking_step_left();
                            }
                        });
                        thread.Priority = ThreadPriority.Highest;
                        thread.Start();
                    }


                    thread.Join(); // Wait until the thread is done

                    // Starts zeroed. tracking_get_output_right or tracking_get_output_left fills
                    // it by ref.
                    ExtY_State_Identification_Gen_T trackingOutput = new ExtY_State_Identification_Gen_T();

                    //IMPORTANT: Lock used to avoid the output to be changed before getting fetched
                    lock (lockObject)
                    {
                        if (isRight)
                        {
                            tracking_get_output_right(ref trackingOutput);
                        }
                        else
                        {
                            tracking_get_output_left(ref trackingOutput);
                        }
                    }

                    // Built only from this sample's tracking output and the client settings, so
                    // the clap step never sees data from the other hand.
                    ExtU_State_Identification_Gen_T_Clap clapInput = new ExtU_State_Identification_Gen_T_Clap();


                    clapInput.inputsbus_b_clap.QUATERNION_WRIST_INDEX = trackingOutput.outputbus_b.QUATERNION_WRIST_INDEX;
                    clapInput.inputsbus_b_clap.QUATERNION_WRIST_MIDDLE = trackingOutput.outputbus_b.QUATERNION_WRIST_MIDDLE;
                    clapInput.inputsbus_b_clap.QUATERNION_WRIST_THUMB = trackingOutput.outputbus_b.QUATERNION_WRIST_THUMB;

                    clapInput.inputsbus_b_clap.QUATERNION_INDEX = trackingOutput.outputbus_b.QUATERNION_INDEX;
                    clapInput.inputsbus_b_clap.QUATERNION_MIDDLE = trackingOutput.outputbus_b.QUATERNION_MIDDLE;
                    clapInput.inputsbus_b_clap.QUATERNION_THUMB = trackingOutput.outputbus_b.QUATERNION_THUMB;



                    // ID_HAND, STATUS and RESET_TH pass from the tracking output to the clap input
                    // unchanged.
                    clapInput.inputsbus_b_clap.ID_HAND = trackingOutput.outputbus_b.ID_HAND;
                    clapInput.inputsbus_b_clap.STATUS = trackingOutput.outputbus_b.STATUS;
                    clapInput.inputsbus_b_clap.RESET_TH = trackingOutput.outputbus_b.RESET_TH;

                    // In MANUAL mode HAND_MODEL is the numeric value of _desiredClient, and both
                    // inner branches give the same result. In any other mode it is 0.
                    if (_clientVersion == CLIENT_VERSION.MANUAL)
                    {
                        if (_desiredClient == TRACKING_CLIENT_VERSION.DEFAULT)
                        {
                            clapInput.inputsbus_b_clap.HAND_MODEL = (int)_desiredClient;
                        }
                        else
                        {
                            clapInput.inputsbus_b_clap.HAND_MODEL = (int)_desiredClient;
                        }
                    }
                    else
                    {
                        clapInput.inputsbus_b_clap.HAND_MODEL = 0;
                    }

                    if (isRight)
                    {
                        clap_set_input_right(ref clapInput);
                    }
                    else
                    {
                        clap_set_input_left(ref clapInput);
                    }

                    // Same pattern as the tracking step: a highest-priority thread runs the clap
                    // step under the lock, and Join below waits for it before the output is read.
                    Thread clapStepThread;

                    if (isRight)
                    {
                        clapStepThread = new Thread(() =>
                        {
                            lock (lockObject)
                            {
                                clap_step_right();
                            }
                        });

                        clapStepThread.Priority = ThreadPriority.Highest;
                        clapStepThread.Start();
                    }
                    else
                    {
                        clapStepThread = new Thread(() =>
                        {
                            lock (lockObject)
                            {
                                clap_step_left();
                            }
                        });
                        clapStepThread.Priority = ThreadPriority.Highest;

                        clapStepThread.Start();
                    }

                    clapStepThread.Join(); // Wait until the clapStepThread is done

                    //Output of clap algo:
                    ExtY_State_Identification_Gen_T_Clap clapOutput = new ExtY_State_Identification_Gen_T_Clap();
                    //IMPORTANT: Lock used to avoid the output to be changed before getting fetched

                    lock (lockObject)
                    {
                        if (isRight)
                        {


                            clap_get_output_right(ref clapOutput);
                            // Stores the right-hand clap closures for the next right-hand tracking
                            // input. This happens inside the lock, right after the fetch.
                            _PERCENTAGE_CLOSURES = clapOutput.outputbus_b_clap.PERCENTAGE_CLOSURES;


                        }
                        else
                        {

                            clap_get_output_left(ref clapOutput);
                            _PERCENTAGE_CLOSURES_SX = clapOutput.outputbus_b_clap.PERCENTAGE_CLOSURES;
                        }

                    }
                    // A STATE_RUN status from either hand sets the stop and start calibration
                    // flags for both hands at once.
                    if (clapOutput.outputbus_b_clap.CALIBRATION_STATUS.Equals(Calibration.STATE_RUN)) //Calibration is done, can restart receiving
                    {
                        StopReceivingStopCalibration_dx = true;
                        StopReceivingStopCalibration_sx = true;
                        StopReceivingStartCalibration_dx = false;
                        StopReceivingStartCalibration_sx = false;
                    }




                    if (isRight)
                    {
                        // Picks the bracelet for this hand: firstBracelet when it is set to right
                        // and connected, otherwise secondBracelet. For each finger whose sensor
                        // has SensorIDNotFound set, _fingerClosure, truncated to int and then
                        // narrowed to byte, replaces the clap output. sensorMaster covers index,
                        // sensorSlave1 thumb and sensorSlave2 middle. Palm is always 0.
                        if (firstBracelet.handSide == HAND_SIDE.RIGHT && firstBracelet.isConnected == true)
                        {
                            closurePercentageIndex = firstBracelet.sensorMaster.SensorIDNotFound ? (byte)(int)_fingerClosure : clapOutput.outputbus_b_clap.OUTPUT_I;
                            closurePercentageThumb = firstBracelet.sensorSlave1.SensorIDNotFound ? (byte)(int)_fingerClosure : clapOutput.outputbus_b_clap.OUTPUT_P;
                            closurePercentageMiddle = firstBracelet.sensorSlave2.SensorIDNotFound ? (byte)(int)_fingerClosure : clapOutput.outputbus_b_clap.OUTPUT_M;
                            closurePercentagePalm = 0;
                        }
                        else
                        {
                            closurePercentageIndex = secondBracelet.sensorMaster.SensorIDNotFound ? (byte)(int)_fingerClosure : clapOutput.outputbus_b_clap.OUTPUT_I;
                            closurePercentageThumb = secondBracelet.sensorSlave1.SensorIDNotFound ? (byte)(int)_fingerClosure : clapOutput.outputbus_b_clap.OUTPUT_P;
                            closurePercentageMiddle = secondBracelet.sensorSlave2.SensorIDNotFound ? (byte)(int)_fingerClosure : clapOutput.outputbus_b_clap.OUTPUT_M;
                            closurePercentagePalm = 0;

                        }


                    }
                    else
                    {
                        // Same selection for the left hand: firstBracelet when it is set to left
                        // and connected, otherwise secondBracelet, with the same per-sensor
                        // substitution by _fingerClosure.
                        if (firstBracelet.handSide == HAND_SIDE.LEFT && firstBracelet.isConnected)
                        {
                            closurePercentageIndex = firstBracelet.sensorMaster.SensorIDNotFound ? (byte)(int)_fingerClosure : clapOutput.outputbus_b_clap.OUTPUT_I;
                            closurePercentageThumb = firstBracelet.sensorSlave1.SensorIDNotFound ? (byte)(int)_fingerClosure : clapOutput.outputbus_b_clap.OUTPUT_P;
                            closurePercentageMiddle = firstBracelet.sensorSlave2.SensorIDNotFound ? (byte)(int)_fingerClosure : clapOutput.outputbus_b_clap.OUTPUT_M;
                            closurePercentagePalm = 0;
                        }
                        else
                        {
                            closurePercentageIndex = secondBracelet.sensorMaster.SensorIDNotFound ? (byte)(int)_fingerClosure : clapOutput.outputbus_b_clap.OUTPUT_I;
                            closurePercentageThumb = secondBracelet.sensorSlave1.SensorIDNotFound ? (byte)(int)_fingerClosure : clapOutput.outputbus_b_clap.OUTPUT_P;
                            closurePercentageMiddle = secondBracelet.sensorSlave2.SensorIDNotFound ? (byte)(int)_fingerClosure : clapOutput.outputbus_b_clap.OUTPUT_M;
                            closurePercentagePalm = 0;

                        }
                    }

                    //Calibration status and result management
                    if (isRight)
                    {
                        // Reports status changes and the one-time result to clients over
                        // CommandServer. The reset-warning argument is 0 on both calls.
                        ManageClientCalibrationMessage(HAND_SIDE.RIGHT,
                                                    clapOutput.outputbus_b_clap.CALIBRATION_STATUS,
                                                    clapOutput.outputbus_b_clap.CALIBRATION_WRONG,
                                                    clapOutput.outputbus_b_clap.RESET_TOF_COUNT, 0);
                    }
                    else
                    {
                        ManageClientCalibrationMessage(HAND_SIDE.LEFT,
                                            clapOutput.outputbus_b_clap.CALIBRATION_STATUS,
                                            clapOutput.outputbus_b_clap.CALIBRATION_WRONG,
                                            clapOutput.outputbus_b_clap.RESET_TOF_COUNT, 0);
                    }


                    //Send Calibration message only when state switch from state_not=2 to state_done=2 and checking for an error in calibration
                    if (!(isRight ? lastCalibrationStatus_dx : lastCalibrationStatus_sx).Equals(clapOutput.outputbus_b_clap.CALIBRATION_STATUS) && clapOutput.outputbus_b_clap.CALIBRATION_STATUS.Equals(Calibration.STATE_RUN) && clapOutput.outputbus_b_clap.CALIBRATION_WRONG.Equals(1))
                    {
                        // Only a transition into STATE_RUN counts here, because the stored last
                        // status for this hand must differ from the new one. A wrong calibration
                        // sets lastCalibrationGoneWrong and firstSession, and sends
                        // CalibrationWrong over the app service connection without awaiting it.
                        lastCalibrationGoneWrong = true;
                        firstSession = true;

                        conn.SendMessageAsync(new ValueSet { { "Command", "CalibrationWrong" } });
                    }
                    else if (!(isRight ? lastCalibrationStatus_dx : lastCalibrationStatus_sx).Equals(clapOutput.outputbus_b_clap.CALIBRATION_STATUS)
                      && clapOutput.outputbus_b_clap.CALIBRATION_STATUS.Equals(Calibration.STATE_RUN)
                      && !clapOutput.outputbus_b_clap.CALIBRATION_WRONG.Equals(1))
                    {
                        // A good transition into STATE_RUN clears both flags. Staying in STATE_RUN
                        // on later samples changes nothing, because the status no longer differs
                        // from the stored one.
                        lastCalibrationGoneWrong = false;
                        firstSession = false;
                    }

                    // CalibrationStarted goes out once, the first time a status of 1 is seen.
                    // calibrationStartedSent is not cleared in this class, so later calibrations
                    // in the run do not send it again.
                    if (clapOutput.outputbus_b_clap.CALIBRATION_STATUS.Equals(1) && !calibrationStartedSent)
                    {
                        calibrationStartedSent = true;
                        conn.SendMessageAsync(new ValueSet { { "Command", "CalibrationStarted" } });

                    }

                    // Stored after the transition checks above. Storing it earlier would make the
                    // stored and new status equal, and no transition into STATE_RUN would ever be
                    // detected.
                    if (isRight) lastCalibrationStatus_dx = clapOutput.outputbus_b_clap.CALIBRATION_STATUS; else lastCalibrationStatus_sx = clapOutput.outputbus_b_clap.CALIBRATION_STATUS;

                    // Any nonzero RESET_TOF_COUNT byte counts as one reset, on the counter of the
                    // sample's hand.
                    if (clapOutput.outputbus_b_clap.RESET_TOF_COUNT != 0)
                    {
                        // These are the same counters described in the summary on
                        // Reset_TOF_Count_Right. They only change while the algorithm runs.
                        if (isRight) Reset_TOF_Count_Right++; else Reset_TOF_Count_Left++;
                    }

                    // Uses the settings copied at the top, so the pack composed here matches the
                    // one selected there. The DefaultClient composer writes four bytes at offset 0
                    // for the right hand or 4 for the left. The SpecifiedClient composer writes
                    // three bytes at offset 0 or 3.
                    if (clientVersion == CLIENT_VERSION.MANUAL)
                    {
                        if (desiredClient == TRACKING_CLIENT_VERSION.STANDARD)
                        {
                            oldToSDK = ComposeTrackingPackToSDK_DefaultClient(oldToSDK, isRight,
                                                                 closurePercentageIndex, //_INDEX
                                                                 closurePercentageMiddle, //_MIDDLE
                                                                 closurePercentageThumb, //_THUMB
                                                                 closurePercentagePalm //_PALM
                                                                 );
                        }
                        else
                        {
                            oldToSDK = ComposeTrackingPackToSDK_SpecifiedClient(oldToSDK, isRight,
                                                                 closurePercentageIndex, //_INDEX
                                                                 closurePercentageThumb, //_THUMB
                                                                 closurePercentageMiddle //_MIDDLE
                                                                 );
                        }

                    }
                    else
                    {
                        oldToSDK = ComposeTrackingPackToSDK_DefaultClient(oldToSDK, isRight,
                                                 closurePercentageIndex, //_INDEX
                                                 closurePercentageMiddle, //_MIDDLE
                                                 closurePercentageThumb, //_THUMB
                                                 closurePercentagePalm //_PALM
                                                 );
                    }
                    // For TYPE1 clients the raw ABDUCTION_THUMB_X is passed to Map2Interval with
                    // source 0 to 1 and target 0 to 255 once CALIBRATION_STATUS is above 1, and
                    // the result is truncated to int. At status 0 or 1 the raw value is only
                    // truncated. Other clients get the raw float.
                    if (isRight)
                    {

                        //Adding the thumb abduction:
                        if (_desiredClient == TRACKING_CLIENT_VERSION.TYPE1 && clapOutput.outputbus_b_clap.CALIBRATION_STATUS > 1)
                        {
                            rotationAngles._rightAngleX = (int)Map2Interval(clapOutput.outputbus_b_clap.ABDUCTION_THUMB_X, MinValueXYZ, MaxValueXYZ, 0, 255);
                        }
                        else if (_desiredClient == TRACKING_CLIENT_VERSION.TYPE1 && clapOutput.outputbus_b_clap.CALIBRATION_STATUS < 2)
                        {
                            rotationAngles._rightAngleX = (int)clapOutput.outputbus_b_clap.ABDUCTION_THUMB_X;
                        }
                        else
                        {
                            rotationAngles._rightAngleX = clapOutput.outputbus_b_clap.ABDUCTION_THUMB_X;
                        }


                        // If the thumb sensor (sensorSlave1) of this hand's bracelet is missing,
                        // the thumb X angle becomes 132. For TYPE1 the bracelet is chosen by
                        // handSide alone, while for other clients firstBracelet must also be
                        // connected.
                        if (_desiredClient == TRACKING_CLIENT_VERSION.TYPE1)
                        {
                            if (firstBracelet.handSide == HAND_SIDE.RIGHT)
                            {
                                rotationAngles._rightAngleX = firstBracelet.sensorSlave1.SensorIDNotFound ? 132 : rotationAngles._rightAngleX;
                            }
                            else
                            {
                                rotationAngles._rightAngleX = secondBracelet.sensorSlave1.SensorIDNotFound ? 132 : rotationAngles._rightAngleX;
                            }
                        }
                        else
                        {
                            if (firstBracelet.handSide == HAND_SIDE.RIGHT && firstBracelet.isConnected)
                            {
                                rotationAngles._rightAngleX = firstBracelet.sensorSlave1.SensorIDNotFound ? 132 : rotationAngles._rightAngleX;
                            }
                            else
                            {
                                rotationAngles._rightAngleX = secondBracelet.sensorSlave1.SensorIDNotFound ? 132 : rotationAngles._rightAngleX;
                            }
                        }
                        // Y and Z come straight from the clap output. For non-TYPE1 clients, a
                        // missing thumb sensor sets Z to -110.
                        rotationAngles._rightAngleY = clapOutput.outputbus_b_clap.ABDUCTION_THUMB_Y;
                        rotationAngles._rightAngleZ = clapOutput.outputbus_b_clap.ABDUCTION_THUMB_Z;
                        if (_desiredClient != TRACKING_CLIENT_VERSION.TYPE1)
                        {
                            if (firstBracelet.handSide == HAND_SIDE.RIGHT && firstBracelet.isConnected)
                            {
                                rotationAngles._rightAngleZ = firstBracelet.sensorSlave1.SensorIDNotFound ? -110 : rotationAngles._rightAngleZ;
                            }
                            else
                            {
                                rotationAngles._rightAngleZ = secondBracelet.sensorSlave1.SensorIDNotFound ? -110 : rotationAngles._rightAngleZ;
                            }
                        }

                        // Zeroing the left fields leaves only right-hand values in the shared
                        // objects. The string composed for this sample therefore carries zeros for
                        // the other hand.
                        rotationAngles._leftAngleX = 0;
                        rotationAngles._leftAngleY = 0;
                        rotationAngles._leftAngleZ = 0;

                        rotationValues._rightIndexAbductionValue = clapOutput.outputbus_b_clap.ABDUCTION_INDEX;
                        rotationValues._rightMiddleAbductionValue = clapOutput.outputbus_b_clap.ABDUCTION_MIDDLE;
                        rotationValues._leftIndexAbductionValue = 0;
                        rotationValues._leftMiddleAbductionValue = 0;

                        // The thumb X angle is mapped with bounds 60 to 195 and the Z angle with
                        // bounds -120 to -100, both to a 0 to 1 target. Y is fixed at 0.
                        rotationValues._rightValueX = Map2Interval(rotationAngles._rightAngleX, MinThumbAngleX, MaxThumbAngleX, 0, 1);
                        rotationValues._rightValueY = 0;
                        rotationValues._rightValueZ = Map2Interval(rotationAngles._rightAngleZ, MinThumbAngleZ, MaxThumbAngleZ, 0, 1);

                        rotationValues._leftValueX = 0;
                        rotationValues._leftValueY = 0;
                        rotationValues._leftValueZ = 0;

                        // Index and middle abduction values are mapped with bounds 0 to 30 and a 0
                        // to 1 target. The results are stored in rotationAngles, the reverse of
                        // the thumb direction, where angles become values.
                        rotationAngles._rightIndexAbductionAngle = Map2Interval(rotationValues._rightIndexAbductionValue, MinIndexAngle, MaxIndexAngle, 0, 1);
                        rotationAngles._rightMiddleAbductionAngle = Map2Interval(rotationValues._rightMiddleAbductionValue, MinMiddleAngle, MaxMiddleAngle, 0, 1);

                        rotationAngles._leftIndexAbductionAngle = 0;
                        rotationAngles._leftMiddleAbductionAngle = 0;

                    }
                    else
                    {
                        // Left-hand sample: the right angles are zeroed first, so the composed
                        // string carries zeros for the right side.
                        rotationAngles._rightAngleX = 0;
                        rotationAngles._rightAngleY = 0;
                        rotationAngles._rightAngleZ = 0;



                        // Same TYPE1 rescaling and truncation of the thumb X abduction as in the
                        // right-hand branch, applied to the left angle.
                        if (_desiredClient == TRACKING_CLIENT_VERSION.TYPE1 && clapOutput.outputbus_b_clap.CALIBRATION_STATUS > 1)
                        {
                            rotationAngles._leftAngleX = (int)Map2Interval(clapOutput.outputbus_b_clap.ABDUCTION_THUMB_X, MinValueXYZ, MaxValueXYZ, 0, 255);
                        }
                        else if (_desiredClient == TRACKING_CLIENT_VERSION.TYPE1 && clapOutput.outputbus_b_clap.CALIBRATION_STATUS < 2)
                        {
                            rotationAngles._leftAngleX = (int)clapOutput.outputbus_b_clap.ABDUCTION_THUMB_X;
                        }
                        else
                        {
                            rotationAngles._leftAngleX = clapOutput.outputbus_b_clap.ABDUCTION_THUMB_X;
                        }


                        if (_desiredClient == TRACKING_CLIENT_VERSION.TYPE1)
                        {
                            // Unlike the right-hand branch, TYPE1 here also requires firstBracelet
                            // to be connected, so both client kinds pick the bracelet the same
                            // way. A missing thumb sensor gives 132.
                            if (firstBracelet.handSide == HAND_SIDE.LEFT && firstBracelet.isConnected)
                            {
                                rotationAngles._leftAngleX = firstBracelet.sensorSlave1.SensorIDNotFound ? 132 : rotationAngles._leftAngleX;
                            }
                            else
                            {
                                rotationAngles._leftAngleX = secondBracelet.sensorSlave1.SensorIDNotFound ? 132 : rotationAngles._leftAngleX;
                            }
                        }
                        else
                        {
                            if (firstBracelet.handSide == HAND_SIDE.LEFT && firstBracelet.isConnected)
                            {
                                rotationAngles._leftAngleX = firstBracelet.sensorSlave1.SensorIDNotFound ? 132 : rotationAngles._leftAngleX;
                            }
                            else
                            {
                                rotationAngles._leftAngleX = secondBracelet.sensorSlave1.SensorIDNotFound ? 132 : rotationAngles._leftAngleX;
                            }
                        }


                        rotationAngles._leftAngleY = clapOutput.outputbus_b_clap.ABDUCTION_THUMB_Y;//CAN BE 0 FOR SAFETY
                        rotationAngles._leftAngleZ = clapOutput.outputbus_b_clap.ABDUCTION_THUMB_Z;

                        // For non-TYPE1 clients, a missing left thumb sensor sets Z to -110,
                        // matching the right-hand branch.
                        if (_desiredClient != TRACKING_CLIENT_VERSION.TYPE1)
                        {
                            if (firstBracelet.handSide == HAND_SIDE.LEFT && firstBracelet.isConnected)
                            {
                                rotationAngles._leftAngleZ = firstBracelet.sensorSlave1.SensorIDNotFound ? -110 : rotationAngles._leftAngleZ;
                            }
                            else
                            {
                                rotationAngles._leftAngleZ = secondBracelet.sensorSlave1.SensorIDNotFound ? -110 : rotationAngles._leftAngleZ;

                            }
                        }

                        // The right abduction values are zeroed, and the right-side derived fields
                        // are then passed to Map2Interval with all bounds set to 0.
                        rotationValues._rightIndexAbductionValue = 0;
                        rotationValues._rightMiddleAbductionValue = 0;
                        rotationValues._leftIndexAbductionValue = clapOutput.outputbus_b_clap.ABDUCTION_INDEX;
                        rotationValues._leftMiddleAbductionValue = clapOutput.outputbus_b_clap.ABDUCTION_MIDDLE;

                        rotationValues._rightValueX = Map2Interval(rotationAngles._leftAngleX, 0, 0, 0, 0);
                        rotationValues._rightValueY = Map2Interval(rotationAngles._leftAngleY, 0, 0, 0, 0);
                        rotationValues._rightValueZ = Map2Interval(rotationAngles._leftAngleZ, 0, 0, 0, 0);

                        // Left thumb X and Z use the same 60 to 195 and -120 to -100 bounds as the
                        // right hand, and the left abduction angles use the 0 to 30 bounds. Left Y
                        // is passed with zero bounds.
                        rotationValues._leftValueX = Map2Interval(rotationAngles._leftAngleX, MinThumbAngleX, MaxThumbAngleX, 0, 1);
                        rotationValues._leftValueY = Map2Interval(rotationAngles._leftAngleY, 0, 0, 0, 0);
                        rotationValues._leftValueZ = Map2Interval(rotationAngles._leftAngleZ, MinThumbAngleZ, MaxThumbAngleZ, 0, 1);

                        rotationAngles._rightIndexAbductionAngle = Map2Interval(rotationValues._rightIndexAbductionValue, 0, 0, 0, 0);
                        rotationAngles._rightMiddleAbductionAngle = Map2Interval(rotationValues._rightMiddleAbductionValue, 0, 0, 0, 0);

                        rotationAngles._leftIndexAbductionAngle = Map2Interval(rotationValues._leftIndexAbductionValue, MinIndexAngle, MaxIndexAngle, 0, 1);
                        rotationAngles._leftMiddleAbductionAngle = Map2Interval(rotationValues._leftMiddleAbductionValue, MinMiddleAngle, MaxMiddleAngle, 0, 1);

                    }




                    //Modifico il pacchetto adattato da inviare

                    byte[] calibratedPack = oldToSDK;



                    //Send Algo output in the Algo output queue

                    if (isRight)
                    {
                        // The queue is locked while it is emptied and filled. MANUAL mode formats
                        // with ComposeTrackingStringWithThumbAbduction, keyed by _desiredClient.
                        // Other modes use ComposeTrackingStringWithThumbAbduction_Manual, keyed by
                        // _clientVersion. For example, a pack of 3 samples leaves at most those 3
                        // strings in the queue, fewer if a reader dequeues meanwhile.
                        lock (algo_outputs_dx)
                        {
                            if (_clientVersion == CLIENT_VERSION.MANUAL)
                            {
                                if (new_data_dx)
                                {
                                    algo_outputs_dx.Clear();
                                    string clapString = ComposeTrackingStringWithThumbAbduction(calibratedPack, rotationAngles, rotationValues, _desiredClient);
                                    algo_outputs_dx.Enqueue(clapString);
                                    new_data_dx = false;

                                }
                                else
                                {
                                    string clapString = ComposeTrackingStringWithThumbAbduction(calibratedPack, rotationAngles, rotationValues, _desiredClient);
                                    algo_outputs_dx.Enqueue(clapString);
                                }
                            }
                            else
                            {
                                if (new_data_dx)
                                {
                                    algo_outputs_dx.Clear();
                                    string clapString = ComposeTrackingStringWithThumbAbduction_Manual(calibratedPack, rotationAngles, rotationValues, _clientVersion);
                                    algo_outputs_dx.Enqueue(clapString);
                                    new_data_dx = false;

                                }
                                else
                                {
                                    string clapString = ComposeTrackingStringWithThumbAbduction_Manual(calibratedPack, rotationAngles, rotationValues, _clientVersion);
                                    algo_outputs_dx.Enqueue(clapString);
                                }
                            }


                        }
                    }
                    else
                    {
                        // Left-hand queue, handled like the right: the first sample of a pack
                        // empties it, and later samples append.
                        lock (algo_outputs_sx)
                        {
                            if (_clientVersion == CLIENT_VERSION.MANUAL)
                            {
                                if (new_data_sx)
                                {
                                    algo_outputs_sx.Clear();
                                    string clapString = ComposeTrackingStringWithThumbAbduction(calibratedPack, rotationAngles, rotationValues, _desiredClient);
                                    algo_outputs_sx.Enqueue(clapString);
                                    new_data_sx = false;
                                }
                                else
                                {
                                    string clapString = ComposeTrackingStringWithThumbAbduction(calibratedPack, rotationAngles, rotationValues, _desiredClient);
                                    algo_outputs_sx.Enqueue(clapString);
                                }
                            }
                            else
                            {
                                //Register new clap algo output on SX
                                if (new_data_sx)
                                {
                                    algo_outputs_sx.Clear();
                                    string clapString = ComposeTrackingStringWithThumbAbduction_Manual(calibratedPack, rotationAngles, rotationValues, _clientVersion);
                                    algo_outputs_sx.Enqueue(clapString);
                                    new_data_sx = false;
                                }
                                else
                                {
                                    string clapString = ComposeTrackingStringWithThumbAbduction_Manual(calibratedPack, rotationAngles, rotationValues, _clientVersion);
                                    algo_outputs_sx.Enqueue(clapString);
                                }
                            }


                        }
                    }

                }
            }
        }



        /// <summary>
        /// Sends a CalibrationStatus message for the hand whenever the status differs from the one
        /// stored for it. A CalibrationResult message is sent the first time the status equals
        /// STATE_RUN and is then held off by the hand's sendCalibrationResult flag. Example: the
        /// statuses 0, 0, 1, STATE_RUN, STATE_RUN send status messages for 0, 1 and STATE_RUN, plus
        /// one result.
        /// </summary>
        public static void ManageClientCalibrationMessage(HAND_SIDE handSide, int calibrationStatus, int calibrationResult, int resetDoneState, int resetWarningState)
        {

            if (handSide == HAND_SIDE.RIGHT)
            {
                if (prevCalibrationState_dx != calibrationStatus)
                {
                    // Composing the Message for Calibration Status
                    byte[] message = ComposeCalibrationMessage(HAND_SIDE.RIGHT, "CalibrationStatus", calibrationStatus);
                    Program.CommandServer.Send(message);
                    Logger.Debug("Calibration Status: " + calibrationStatus);
                }
                // Stored on every call, so repeated identical statuses send nothing.
                prevCalibrationState_dx = calibrationStatus;

                if (!sendCalibrationResult_dx && calibrationStatus == Calibration.STATE_RUN)
                {
                    byte[] message = ComposeCalibrationMessage(HAND_SIDE.RIGHT, "CalibrationResult", calibrationResult);
                    Program.CommandServer.Send(message);

                    sendCalibrationResult_dx = true;
                    Logger.Debug("Calibration Result: " + calibrationResult);


                }
            }
            else
            {
                if (prevCalibrationState_sx != calibrationStatus)
                {
                    // Composing the Message for Calibration Status
                    byte[] message = ComposeCalibrationMessage(HAND_SIDE.LEFT, "CalibrationStatus", calibrationStatus);
                    Program.CommandServer.Send(message);
                    Logger.Debug("Calibration Status: " + calibrationStatus);

                }
                // Left-hand status stored on every call, as for the right hand.
                prevCalibrationState_sx = calibrationStatus;


                if (!sendCalibrationResult_sx && calibrationStatus == Calibration.STATE_RUN)
                {
                    byte[] message = ComposeCalibrationMessage(HAND_SIDE.LEFT, "CalibrationResult", calibrationResult);
                    Program.CommandServer.Send(message);

                    sendCalibrationResult_sx = true;
                    Logger.Debug("Calibration Result: " + calibrationResult);

                }
            }
        }

        /// <summary>
        /// Allocates a zeroed pack for the chosen client layout. In MANUAL mode, SPECIFIED3 gets a
        /// 6-byte pack, three bytes per hand. Every other case gets an 8-byte pack, four bytes per
        /// hand. Only one of the two static packs is replaced per call, and the other keeps its
        /// contents. RunFingerTrackingAlgo copies the selected pack and its composers write up to
        /// offset 7 or 5, so the matching size has to be allocated first.
        /// </summary>
        public static void InitializeTrackingDATA(TRACKING_CLIENT_VERSION desiredClient)
        {
            if (_clientVersion == CLIENT_VERSION.MANUAL)
            {
                if (desiredClient == TRACKING_CLIENT_VERSION.STANDARD)
                {
                    oldToSDK_DefaultClient = new byte[8];
                }
                else if (desiredClient == TRACKING_CLIENT_VERSION.SPECIFIED3)
                {
                    oldToSDK_SpecifiedClient = new byte[6];
                }
                else
                {
                    oldToSDK_DefaultClient = new byte[8];
                }
            }
            else
            {
                oldToSDK_DefaultClient = new byte[8];
            }
        }

        /// <summary>
        /// Splits both strings on ':' and adds them field by field as floats through ParseFloat and
        /// FloatToString. Fields are counted from the right-hand string: the left string needs at
        /// least as many fields, and its extra fields are dropped. Example: "10:0.5" and "0:0.25"
        /// give 10 and 0.75, each formatted by FloatToString. A field that is zero in one string
        /// keeps the other string's value.
        /// </summary>
        public static string CombineTrackingPack(string string_dx, string string_sx)
        {
            string[] array_str_dx = string_dx.Split(':');
            string[] array_str_sx = string_sx.Split(':');
            // Create a new array to store the summed values as strings
            string[] result_arrayofstring = new string[array_str_dx.Length];

            // Convert each string value to a float, sum both hands and store it in the result array
            for (int i = 0; i < array_str_dx.Length; i++)
            {
                float float_dx = ParseFloat(array_str_dx[i]);
                float float_sx = ParseFloat(array_str_sx[i]);

                float result_float = float_dx + float_sx;

                result_arrayofstring[i] = FloatToString(result_float);
            }

            return string.Join(":", result_arrayofstring);
        }

        /// <summary>
        /// Adds a prefix chosen by algorithm mode and client version, then the data, then "~". Only
        /// MODE_1 with DEFAULT or TYPE1 gets "TrackType0:" or "TrackType1:", and every other case
        /// gets "Tracking:". Example: data "12:34" in a non-MODE_1 mode gives "Tracking:12:34~".
        /// </summary>
        public static string LogTrackingString(string trackingData, TRACKING_ALGO_MODE trackingAlgoMode, TRACKING_CLIENT_VERSION trackingClientVersion)
        {
            string _trackingString = "";

            /**
             * TRACKING_MODE: 0 -> Default Tracking
             * TRACKING_MODE: 1 -> Tracking with thumb abduction
             * **/

            if (trackingAlgoMode == TRACKING_ALGO_MODE.MODE_1)
            {
                switch (trackingClientVersion)
                {
                    case TRACKING_CLIENT_VERSION.DEFAULT:
                        _trackingString = "TrackType0:";
                        break;
                    case TRACKING_CLIENT_VERSION.TYPE1:
                        _trackingString = "TrackType1:";
                        break;
                    case TRACKING_CLIENT_VERSION.STANDARD:
                        _trackingString = "Tracking:";
                        break;
                    default:
                        _trackingString = "Tracking:";
                        break;
                }
            }
            else
            {
                _trackingString = "Tracking:";
            }

            _trackingString = _trackingString + trackingData;
            _trackingString = _trackingString + "~";

            return _trackingString;
        }



        /// <summary>
        /// Formats a composed pack and the shared rotation objects as a colon-separated string for
        /// MANUAL mode, with a layout chosen by client version. Any client version not handled in
        /// the switch returns an empty string.
        /// </summary>
        public static string ComposeTrackingStringWithThumbAbduction(byte[] packToSDK,
                                                                    RotationAngles rotationAngles,
                                                                    RotationValues rotationValues,
                                                                    TRACKING_CLIENT_VERSION desiredClient)
        {
            string trackingString = "";

            // DEFAULT and TYPE1 read bytes 0 to 5 only, so they need a pack of at least 6 bytes
            // and ignore any bytes after that. STANDARD uses the whole pack, whatever its length.
            switch (desiredClient)
            {
                /* THIS CASE LACKS FULL-EXTENSION THRESHOLD TRACKING*/
                case TRACKING_CLIENT_VERSION.DEFAULT:
                    // DEFAULT layout: index byte and right index abduction, thumb byte and right
                    // thumb X/Y/Z, middle byte and right middle abduction, then the same six groups
                    // for the left hand. The last field has no trailing colon.
                    trackingString += System.Convert.ToInt32(packToSDK[0]).ToString() + ":";
                    trackingString += FloatToString(rotationValues._rightIndexAbductionValue) + ":";

                    trackingString += System.Convert.ToInt32(packToSDK[1]).ToString() + ":";
                    trackingString += FloatToString(rotationAngles._rightAngleX) + ":";
                    trackingString += FloatToString(rotationAngles._rightAngleY) + ":";
                    trackingString += FloatToString(rotationAngles._rightAngleZ) + ":";

                    trackingString += System.Convert.ToInt32(packToSDK[2]).ToString() + ":";
                    trackingString += FloatToString(rotationValues._rightMiddleAbductionValue) + ":";

                    trackingString += System.Convert.ToInt32(packToSDK[3]).ToString() + ":";
                    trackingString += FloatToString(rotationValues._leftIndexAbductionValue) + ":";

                    trackingString += System.Convert.ToInt32(packToSDK[4]).ToString() + ":";
                    trackingString += FloatToString(rotationAngles._leftAngleX) + ":";
                    trackingString += FloatToString(rotationAngles._leftAngleY) + ":";
                    trackingString += FloatToString(rotationAngles._leftAngleZ) + ":";

                    trackingString += System.Convert.ToInt32(packToSDK[5]).ToString() + ":";
                    trackingString += FloatToString(rotationValues._leftMiddleAbductionValue);

                    break;

                /* THIS CASE LACKS FULL-EXTENSION THRESHOLD TRACKING*/
                case TRACKING_CLIENT_VERSION.TYPE1:
                    // TYPE1 layout: the six pack bytes in order, with the right thumb X angle
                    // inserted after byte 1 and the left thumb X angle after byte 4, giving 8
                    // fields. No closing colon follows the last byte.
                    trackingString += System.Convert.ToInt32(packToSDK[0]).ToString() + ":";

                    trackingString += System.Convert.ToInt32(packToSDK[1]).ToString() + ":";
                    trackingString += FloatToString(rotationAngles._rightAngleX) + ":";

                    trackingString += System.Convert.ToInt32(packToSDK[2]).ToString() + ":";

                    trackingString += System.Convert.ToInt32(packToSDK[3]).ToString() + ":";

                    trackingString += System.Convert.ToInt32(packToSDK[4]).ToString() + ":";
                    trackingString += FloatToString(rotationAngles._leftAngleX) + ":";

                    trackingString += System.Convert.ToInt32(packToSDK[5]).ToString();

                    break;
                /* THIS CASE INCLUDES FULL-EXTENSION THRESHOLD TRACKING*/
                case TRACKING_CLIENT_VERSION.STANDARD:
                    // Every byte of the pack, separated by colons, with none after the last. An
                    // 8-byte pack gives 8 fields, and an empty pack gives an empty string.
                    trackingString = "";

                    for (int i = 0; i < packToSDK.Length; i++)
                    {
                        if (i < packToSDK.Length - 1)
                        { //must put ":" everywhere except on last curvature
                            byte valueBeforeColon = packToSDK[i];
                            trackingString += System.Convert.ToInt32(valueBeforeColon).ToString() + ":";
                        }
                        else
                        { // the last one doesn't need ":"
                            byte valueBeforeColon = packToSDK[i];
                            trackingString += System.Convert.ToInt32(valueBeforeColon).ToString();
                        }
                    }
                    break;
            }

            return trackingString;
        }

        /// <summary>
        /// Used outside MANUAL mode, keyed by CLIENT_VERSION. VERSION_1, VERSION_2 and VERSION_3
        /// all produce the same layout, and any other version returns an empty string. With an
        /// 8-byte pack the output is b0:b1:b2:b3, then right index and middle abduction and right
        /// thumb X, Y, Z, then b4 to b7, then the same five left values, 18 fields in all.
        /// </summary>
        public static string ComposeTrackingStringWithThumbAbduction_Manual(byte[] packToSDK,
                                                                RotationAngles rotationAngles,
                                                                RotationValues rotationValues,
                                                                CLIENT_VERSION clientVersion)
        {
            string trackingString = "";

            switch (clientVersion)
            {
                /*This case is the standard: indices|params_R|indices|params_l*/
                case CLIENT_VERSION.VERSION_1:
                    trackingString = "";

                    for (int i = 0; i < packToSDK.Length; i++)
                    {
                        // The right-hand block goes in just before byte 4, after the first four
                        // bytes. A pack shorter than 5 bytes never reaches this branch and gets no
                        // right-hand block, although the left block is still appended.
                        if (i == 4)
                        {
                            //Put here the param using thumb from the four sensors
                            trackingString += FloatToString(rotationValues._rightIndexAbductionValue) + ":";
                            trackingString += FloatToString(rotationValues._rightMiddleAbductionValue) + ":";
                            trackingString += FloatToString(rotationAngles._rightAngleX) + ":";
                            trackingString += FloatToString(rotationAngles._rightAngleY) + ":";
                            trackingString += FloatToString(rotationAngles._rightAngleZ) + ":";

                            byte valueBeforeColon = packToSDK[i];
                            trackingString += System.Convert.ToInt32(valueBeforeColon).ToString() + ":";
                        }
                        else
                        {
                            byte valueBeforeColon = packToSDK[i];
                            trackingString += System.Convert.ToInt32(valueBeforeColon).ToString() + ":";
                        }
                    }

                    // The left-hand block closes the string, and its last field has no trailing
                    // colon. Every pack byte is followed by a colon, because the left block always
                    // comes after it.
                    trackingString += FloatToString(rotationValues._leftIndexAbductionValue) + ":";
                    trackingString += FloatToString(rotationValues._leftMiddleAbductionValue) + ":";
                    trackingString += FloatToString(rotationAngles._leftAngleX) + ":";
                    trackingString += FloatToString(rotationAngles._leftAngleY) + ":";
                    trackingString += FloatToString(rotationAngles._leftAngleZ);

                    break;

                /* THIS CASE INCLUDES FULL-EXTENSION THRESHOLD TRACKING*/
                case CLIENT_VERSION.VERSION_3:

                    // Same loop and layout as VERSION_1, including the right block before byte 4
                    // and the left block at the end.
                    for (int i = 0; i < packToSDK.Length; i++)
                    {
                        if (i == 4)
                        {
                            //Put here the param using thumb from the four sensors
                            trackingString += FloatToString(rotationValues._rightIndexAbductionValue) + ":";
                            trackingString += FloatToString(rotationValues._rightMiddleAbductionValue) + ":";
                            trackingString += FloatToString(rotationAngles._rightAngleX) + ":";
                            trackingString += FloatToString(rotationAngles._rightAngleY) + ":";
                            trackingString += FloatToString(rotationAngles._rightAngleZ) + ":";

                            byte valueBeforeColon = packToSDK[i];
                            trackingString += System.Convert.ToInt32(valueBeforeColon).ToString() + ":";
                        }
                        else
                        {
                            byte valueBeforeColon = packToSDK[i];
                            trackingString += System.Convert.ToInt32(valueBeforeColon).ToString() + ":";
                        }
                    }

                    trackingString += FloatToString(rotationValues._leftIndexAbductionValue) + ":";
                    trackingString += FloatToString(rotationValues._leftMiddleAbductionValue) + ":";
                    trackingString += FloatToString(rotationAngles._leftAngleX) + ":";
                    trackingString += FloatToString(rotationAngles._leftAngleY) + ":";
                    trackingString += FloatToString(rotationAngles._leftAngleZ);
                    break;

                /* THIS CASE INCLUDES FULL-EXTENSION THRESHOLD TRACKING*/
                case CLIENT_VERSION.VERSION_2:

                    // VERSION_2 repeats the same layout again, so all three versions give
                    // identical strings for the same input.
                    for (int i = 0; i < packToSDK.Length; i++)
                    {
                        if (i == 4)
                        {
                            //Put here the param using thumb from the four sensors
                            trackingString += FloatToString(rotationValues._rightIndexAbductionValue) + ":";
                            trackingString += FloatToString(rotationValues._rightMiddleAbductionValue) + ":";
                            trackingString += FloatToString(rotationAngles._rightAngleX) + ":";
                            trackingString += FloatToString(rotationAngles._rightAngleY) + ":";
                            trackingString += FloatToString(rotationAngles._rightAngleZ) + ":";

                            byte valueBeforeColon = packToSDK[i];
                            trackingString += System.Convert.ToInt32(valueBeforeColon).ToString() + ":";
                        }
                        else
                        {
                            byte valueBeforeColon = packToSDK[i];
                            trackingString += System.Convert.ToInt32(valueBeforeColon).ToString() + ":";
                        }
                    }

                    trackingString += FloatToString(rotationValues._leftIndexAbductionValue) + ":";
                    trackingString += FloatToString(rotationValues._leftMiddleAbductionValue) + ":";
                    trackingString += FloatToString(rotationAngles._leftAngleX) + ":";
                    trackingString += FloatToString(rotationAngles._leftAngleY) + ":";
                    trackingString += FloatToString(rotationAngles._leftAngleZ);
                    break;
            }

            return trackingString;
        }
        //Adapt byte[] pack coming from the Algo with the old structure of manual calibration data:
        public static byte[] ComposeTrackingPackToSDK_DefaultClient(byte[] packToSDK, bool isRight,
                                                    byte indexClosure, byte middleClosure, byte thumbClosure, byte palmClosure)
        {
            // Works on a copy made by ToArray, so the array passed in is left unchanged and the
            // caller must use the returned array. The right hand writes offsets 0 to 3 and the
            // left hand 4 to 7. For example, a left call with thumb 10, index 20, middle 30 and
            // palm 0 sets bytes 4 to 7 to 10, 20, 30, 0, and bytes 0 to 3 are copied from the
            // input.
            byte[] packComposed;
            packComposed = packToSDK.ToArray();

            int side = isRight ? 0 : 4;

            for (int i = 0; i < 4; i++)
            {
                byte valueToSet = 0;
                switch (i)
                {
                    case 0:
                        valueToSet = thumbClosure;
                        break;
                    case 1:
                        valueToSet = indexClosure;
                        break;
                    case 2:
                        valueToSet = middleClosure;
                        break;
                    case 3:
                        valueToSet = palmClosure;
                        break;
                    default:
                        valueToSet = 0;
                        break;

                }
                packComposed[side + i] = valueToSet;
            }

            return packComposed;
        }
        public static byte[] ComposeTrackingPackToSDK_SpecifiedClient(byte[] packToSDK, bool isRight,
                                 byte indexClosure,byte thumbClosure, byte middleClosure)
        {
            byte[] packComposed;
            packComposed = packToSDK.ToArray();

            // Same copy-and-write pattern with three bytes per hand, in the order index, thumb,
            // middle, at offset 0 for the right hand and 3 for the left. A right call with 5, 6, 7
            // sets bytes 0 to 2 and copies bytes 3 to 5 from the input.
            int side = isRight ? 0 : 3;

            for (int i = 0; i < 3; i++)
            {
                byte valueToSet = 0;
                switch (i)
                {
                    case 0:
                        valueToSet = indexClosure;
                        break;
                    
                    case 1:
                        valueToSet = thumbClosure;
                        break;
                    case 2:
                        valueToSet = middleClosure;
                        break;
                        

                }
                packComposed[side + i] = valueToSet;
            }

            return packComposed;
        }
        // Find the zero pattern in the trackingPack
        public static int CheckForZeros(byte[] trackingPack, byte[] patternToFind_Zeros)
        {

            // Ensure the pattern is not larger than the data
            if (patternToFind_Zeros.Length > trackingPack.Length)
            {
                // A pattern longer than the pack cannot match anywhere, so the search is skipped.
                return -1; // Pattern not found
            }

            // Iterate through the data to find the pattern
            for (int i = 0; i <= trackingPack.Length - patternToFind_Zeros.Length; i++)
            {
                // At each start index the pattern is compared byte by byte, stopping at the first
                // mismatch, and the first full match wins. Example: pack 5,0,0,0 with pattern 0,0
                // returns 1. An empty pattern matches at index 0.
                bool isMatch = true;

                // Check if the pattern matches at the current position
                for (int j = 0; j < patternToFind_Zeros.Length; j++)
                {
                    if (trackingPack[i + j] != patternToFind_Zeros[j])
                    {
                        isMatch = false;
                        break;
                    }
                }

                // If the pattern is found, return the index
                if (isMatch)
                {
                    return i;
                }
            }

            // If the pattern is not found, return -1
            return -1;
        }


    }
}
