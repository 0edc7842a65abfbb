/*
 * Decodes an analog-sensor data pack from a bracelet and sends each sensor record on as a
 * serialized message. ManageAnalogSensorsRawData reads a three-byte header (device id, record
 * count, diagnostic mask) and maps the device id to a hand through the two bracelets held in
 * Program. It then raises that hand's new-data flag and runs the zero-pattern and diagnostic
 * checks before decoding any record. Each 53-byte record yields three raw temperature/force pairs,
 * which are converted, optionally logged, wrapped by ZenmeTecProtocol and sent through
 * Program.CommandServer.
 */
using System;
using ZenmeTec;
using ZenmeTec.Client;

namespace EvteMex
{
	public class AnalogSensorsFlow
	{
        public static void ManageAnalogSensorsRawData(ZenmeTec.ZenmeTecResponse zenmeTecResponse)
        {
            // One clock reading is taken per pack, and every record's time is derived from it by a
            // fixed offset per record index.
            long actual_timestamp = DateTimeOffset.Now.ToUnixTimeMilliseconds();
            byte[] trackingPack = zenmeTecResponse.DataPack;
            int device_ID = Convert.ToInt32(trackingPack[0]);       // Get Right/Left
            var n_records = Convert.ToInt32(trackingPack[1]);
            var sens_diag_mask = Convert.ToByte(trackingPack[2]);
            bool[] sens_diag_mask_Bit = Utils.GetBitArray(sens_diag_mask);

            // A device id that matches neither bracelet keeps this default, so its data is handled
            // as the left hand.
            bool isHandRight = false;
            if (device_ID == Program.firstBracelet.DeviceID)
            {
                isHandRight = Program.firstBracelet.handSide == HAND_SIDE.RIGHT;
            }
            else if (device_ID == Program.secondBracelet.DeviceID)
            {
                isHandRight = Program.secondBracelet.handSide == HAND_SIDE.RIGHT;
            }

            // New raw values received, needed for tracking failure detection
            if (isHandRight)
            {
                Program.new_data_dx = true;
            }
            else
            {
                Program.new_data_sx = true;
            }

            // Check ZERO sensor data
            int idx_ = CheckForZeros(trackingPack, Program.patternToFind_Zeros);
            // The search covers the whole pack, header bytes included. A match only logs the hand
            // and a hex dump, and decoding still goes on.
            if (idx_ >= 0)
            {
                string right_left_hand = isHandRight ? "RIGHT" : "LEFT";
                Logger.Verbose("ZERO sensor data detected on " + right_left_hand + " Hand");
                Logger.LogRawVerbose(Utils.GetTimestampLog() + "[PACK]     " + Utils.logHexPack(trackingPack) + "\n");
            }

            // The diagnostic result feeds the consecutive-error tracking before any record of this
            // pack is sent.
            bool trackingErrorAsyncSensors = Program.CheckErrorsSensorDiagMask(sens_diag_mask_Bit, device_ID);
            Program.CheckConsecutiveTrackingError(trackingErrorAsyncSensors, device_ID, isHandRight, sens_diag_mask, trackingPack);

            // Records start at offset 3, 53 bytes apart, and record i reads up to index 33 + 53*i.
            // Example: a 140-byte pack gives (140 - 34) / 53 + 1 = 3 records, the third ending at
            // index 139. The header count is clamped to this value so reads stay inside the array.
            int availableRecords = trackingPack.Length >= 34 ? (trackingPack.Length - 34) / 53 + 1 : 0;
            if (n_records > availableRecords)
                n_records = availableRecords;

            for (int i_ = 0; i_ < n_records; i_++)
            {
                int sizeMessage = 53;
                ZenmeTec.AnalogicSensorsData reflexConfig0 = new ZenmeTec.AnalogicSensorsData();
                ZenmeTec.AnalogicSensorsData reflexConfig1 = new ZenmeTec.AnalogicSensorsData();
                ZenmeTec.AnalogicSensorsData SMA = new ZenmeTec.AnalogicSensorsData();

                // The three sensor blocks in a record start 13 bytes apart (offsets 4, 17 and 30
                // plus i*53). Each block holds a little-endian temperature value followed by a
                // force value.
                byte fingerID = trackingPack[3 + (i_ * sizeMessage)];
                reflexConfig0.NTCTemperatureRaw = Utils.ToInt16bitlittleEnd(trackingPack[4 + (i_ * sizeMessage)], trackingPack[5 + (i_ * sizeMessage)]);
                reflexConfig0.ForceSensingRaw = Utils.ToInt16bitlittleEnd(trackingPack[6 + (i_ * sizeMessage)], trackingPack[7 + (i_ * sizeMessage)]);

                reflexConfig1.NTCTemperatureRaw = Utils.ToInt16bitlittleEnd(trackingPack[17 + (i_ * sizeMessage)], trackingPack[18 + (i_ * sizeMessage)]);
                reflexConfig1.ForceSensingRaw = Utils.ToInt16bitlittleEnd(trackingPack[19 + (i_ * sizeMessage)], trackingPack[20 + (i_ * sizeMessage)]);

                SMA.NTCTemperatureRaw = Utils.ToInt16bitlittleEnd(trackingPack[30 + (i_ * sizeMessage)], trackingPack[31 + (i_ * sizeMessage)]);
                SMA.ForceSensingRaw = Utils.ToInt16bitlittleEnd(trackingPack[32 + (i_ * sizeMessage)], trackingPack[33 + (i_ * sizeMessage)]);

                reflexConfig0.NTCTemperatureConverted = Utils.ComputeTemperature(reflexConfig0.NTCTemperatureRaw);
                reflexConfig0.ForceSensingConverted = Utils.ComputeForceSensing(reflexConfig0.ForceSensingRaw);

                reflexConfig1.NTCTemperatureConverted = Utils.ComputeTemperature(reflexConfig1.NTCTemperatureRaw);
                reflexConfig1.ForceSensingConverted = Utils.ComputeForceSensing(reflexConfig1.ForceSensingRaw);

                SMA.NTCTemperatureConverted = Utils.ComputeTemperature(SMA.NTCTemperatureRaw);
                SMA.ForceSensingConverted = Utils.ComputeForceSensing(SMA.ForceSensingRaw);

                // Log timestamps step 10 ms per record index, so record 2 is logged at
                // actual_timestamp + 20.
                double sample_timestamp = actual_timestamp + (10 * i_);

                if (Program._enableRawDataLog)
                    Logger.LogAnalogSensorsData(reflexConfig0, reflexConfig1, SMA, sample_timestamp, i_, isHandRight);

                HAND_SIDE handSide = isHandRight ? HAND_SIDE.RIGHT : HAND_SIDE.LEFT;

                // The message time steps 20 ms per index. FromUnixTimeMilliseconds gives a
                // zero-offset value, so this DateTime holds UTC clock time with an unspecified
                // Kind.
                DateTime dateTime = DateTimeOffset.FromUnixTimeMilliseconds(actual_timestamp + (20 * i_)).DateTime;

                IQuateLinMessage message = ZenmeTecProtocol.GenerateAnalogSensorsRawData(
                    handSide, dateTime,
                    reflexConfig0, reflexConfig1, SMA);

                string json = MessageSerializer.Serialize(message);

                Program.CommandServer.Send(json);
                Logger.Verbose("Analog Sensor Raw Data Serialized: " + json);
            }
        }

        public static int CheckForZeros(byte[] trackingPack, byte[] patternToFind_Zeros)
        {
            // A pattern longer than the pack cannot match; an empty pattern matches at index 0.
            if (patternToFind_Zeros.Length > trackingPack.Length)
                return -1;

            // Every start position is tried, and the inner loop breaks at the first differing
            // byte. The index of the first full match is returned.
            for (int i = 0; i <= trackingPack.Length - patternToFind_Zeros.Length; i++)
            {
                bool found = true;
                for (int j = 0; j < patternToFind_Zeros.Length; j++)
                {
                    if (trackingPack[i + j] != patternToFind_Zeros[j])
                    {
                        found = false;
                        break;
                    }
                }
                if (found)
                    return i;
            }

            return -1;
        }
    }
}
