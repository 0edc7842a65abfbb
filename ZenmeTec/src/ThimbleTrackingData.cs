/*
 * Plain containers for sensor readings from a master thimble and its slaves, plus text formatting
 * for logs. ThimblesTrackingData groups one master and three slave TrackingData records.
 * ThimblesAnalogSensorsData groups one master and two slave analog records, each created up front
 * so that no slot starts null. getLogString builds labelled text, while getPackLog joins the bare
 * values with a shared SEPARATOR in a fixed order for compact logs.
 */
using System;

namespace ZenmeTec
{
    public class ThimblesTrackingData
    {
        public TrackingData master = new TrackingData ();
        public TrackingData slave1 = new TrackingData();
        public TrackingData slave2 = new TrackingData();
        public TrackingData slave3 = new TrackingData();

    }

	

    public class ThimblesAnalogSensorsData
    {
        public AnalogicSensorsData master = new AnalogicSensorsData();
        public AnalogicSensorsData slave1 = new AnalogicSensorsData();
        public AnalogicSensorsData slave2 = new AnalogicSensorsData();
    }
    public class TrackingData
    {
        /// <summary>
        /// True only when all three gyro axes are exactly zero, using exact float equality.
        /// </summary>
        public bool AreGyrosZero
        {
            get
            {
                return (gyroX == 0 && gyroY == 0 && gyroZ == 0);
            }
        }

        public float accelX;
        public float accelY;
        public float accelZ;
        public float gyroX;
        public float gyroY;
        public float gyroZ;
        public int TOF;

        public string getLogString()
        {
            return "accX: " + accelX + " - accY: " + accelY + " - accZ: " + accelZ
              + " - gryoX: " + gyroX + " - gyroY: " + gyroY + " - gyroZ: " + gyroZ + " - TOF: " + TOF;
        }

        /// <summary>
        /// Static and writable, so changing it alters the packed output of every TrackingData
        /// instance.
        /// </summary>
        public static string SEPARATOR = ":";

        public string getPackLog()
        {
            // The order is accelX, accelY, accelZ, gyroX, gyroY, gyroZ, TOF; for example, all
            // zeros with TOF 120 give 0:0:0:0:0:0:120. Floats are formatted with the current
            // culture, which can put a comma inside a value.
            return accelX + SEPARATOR + accelY + SEPARATOR + accelZ + SEPARATOR
                + gyroX + SEPARATOR + gyroY + SEPARATOR + gyroZ + SEPARATOR + TOF;
        }
    }

    public class TrackingDataLocal
    {
        public float closure;
        public float trackDataSelection;

        public string getLogString()
        {
            // The second value is printed under the label tofDistance.
            return "closure: " + closure + " - tofDistance: " + trackDataSelection;
        }

        public static string SEPARATOR = ":";

        public string getPackLog()
        {
            return closure + SEPARATOR + trackDataSelection;
        }
    }

    public class Accelerometer
    {
        public float X { get; set; }

        public float Y { get; set; }

        public float Z { get; set; }
    }

    public class Gyroscope
    {
        public float X { get; set; }

        public float Y { get; set; }

        public float Z { get; set; }
    }

    public class TimeOfFlight
    {
        public int Distance { get; set; }
    }

    /// <summary>
    /// Groups the three sensor objects as properties that stay null until assigned.
    /// </summary>
    public class SensorsData
    {
        public Accelerometer Accelerometer { get; set; }

        public Gyroscope Gyroscope { get; set; }

        public TimeOfFlight TimeOfFlight { get; set; }
    }

    public class AnalogicSensorsData
    {
        public float NTCTemperatureRaw { get; set; }

        public float NTCTemperatureConverted { get; set; }

        public float ForceSensingRaw { get; set; }

        public float ForceSensingConverted { get; set; }

        public static string SEPARATOR = ":";
        public string getPackLog()
        {
            // The order is raw then converted temperature, followed by raw then converted force.
            return NTCTemperatureRaw + SEPARATOR + NTCTemperatureConverted + SEPARATOR
                + ForceSensingRaw + SEPARATOR + ForceSensingConverted;
        }
    }

}
