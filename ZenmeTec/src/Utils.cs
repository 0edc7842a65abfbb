/*
 * Static helpers used across the program. They convert raw sensor and tracking bytes to physical
 * values and pack floats into bytes by clamping and scaling, which the Device setters use for
 * packet bytes. They also format hex, bits and MAC text, parse and print floats independent of
 * culture, delete directories recursively, and write, append to and read files with Rijndael CBC
 * encryption. Most methods depend only on their arguments. The exceptions are ComputeTemperature,
 * which reads the static constants below, and LowPassFilter, which keeps one static previous
 * output across all calls.
 */
using System;
using System.Text;
using System.IO;
using System.Security.Cryptography;
using System.Globalization;

namespace ZenmeTec{
	public class Utils{

		//Nbit for Temperature Sensor
		public static int nBitResolutionRead = 12;

		//2^nBit-1
		public static int NBitResolution = (int)Math.Pow(2.0f, (float) nBitResolutionRead) - 1;
		/// <summary>
		/// These feed ComputeTemperature. R scales the raw reading into a resistance, Rmid is the
		/// resistance expected at Tmid (25 °C expressed in kelvin), and beta is the curve constant.
		/// </summary>
		public static float R = 10000.0f; //Ohm
		public static float beta = 3976.0f; 
		public static float Tmid = 273.15f + 25.0f;
		public static float Rmid = 10000.0f; //Ohm


		public static class FileManagement{
		    //Delete the folder target_dir
		    public static void DeleteDirectory(string target_dir){
		        // A missing directory returns without error, so calling this twice on the same
		        // path does nothing the second time.
		        if (!Directory.Exists(target_dir)){
		            return;
		        }

		        string[] files = Directory.GetFiles(target_dir);
		        string[] dirs = Directory.GetDirectories(target_dir);

		        foreach (string file in files){
		            // Resetting attributes to Normal clears read-only, which would otherwise make
		            // File.Delete throw.
		            File.SetAttributes(file, FileAttributes.Normal);
		            File.Delete(file);
		        }

		        // Subdirectories are emptied recursively first, so the final non-recursive
		        // Directory.Delete only meets an empty folder.
		        foreach (string dir in dirs){
		            DeleteDirectory(dir);
		        }

		        Directory.Delete(target_dir, false);
		    }
		}


		//Writing encrypted string to a file
		public static class Cypher{
		    /// <summary>
		    /// Creates or truncates fileName and writes plainText through a CBC Rijndael encryptor.
		    /// The key must be 16, 24 or 32 bytes and the iv 16 bytes, matching the default 128-bit
		    /// block. Disposing the StreamWriter flushes it and lets the CryptoStream write the
		    /// final PKCS7-padded block, so the file is complete only after the using blocks close.
		    /// </summary>
		    public static void WriteStringToFile(string fileName, string plainText, byte[] key, byte[] iv){
		        using (Rijndael myRijndael = Rijndael.Create()){
		            myRijndael.Key = key;
		            myRijndael.IV = iv;
		            myRijndael.Mode = CipherMode.CBC;
		            myRijndael.Padding = PaddingMode.PKCS7;


		            using (FileStream fsEncrypted = new FileStream(fileName, FileMode.Create, FileAccess.Write)){
		                using (ICryptoTransform encryptor = myRijndael.CreateEncryptor()){
		                    using (CryptoStream csEncrypted = new CryptoStream(fsEncrypted, encryptor, CryptoStreamMode.Write)){
		                        using (StreamWriter swEncrypted = new StreamWriter(csEncrypted)){
		                            swEncrypted.Write(plainText);
		                        }
		                    }
		                }
		            }
		        }
		    }

		    /// <summary>
		    /// Appends to an existing CBC-encrypted file without decrypting all of it. Only the
		    /// last ciphertext block is decrypted, to recover the partial plaintext tail. Writing
		    /// then restarts at that block, re-encrypting the tail followed by plainText, chained
		    /// from the preceding ciphertext block. The whole file therefore still reads back as
		    /// one stream through ReadStringFromFile with the same key and base IV.
		    /// </summary>
		    public static void AppendStringToFile(string fileName, string plainText){
		        byte[] key = System.Text.Encoding.UTF8.GetBytes("ENCRYPTION_KEY");
		        byte[] iv = System.Text.Encoding.UTF8.GetBytes("ENCRYPTION_IV");



		        // Array.Resize truncates or pads with zero bytes to 16, giving a 128-bit key and
		        // an IV that fits the 16-byte block. Readers of this file need these same resized
		        // bytes.
		        Array.Resize(ref key, 16);
		        Array.Resize(ref iv, 16);

		        using (Rijndael myRijndael = Rijndael.Create()){
		            myRijndael.Key = key;
		            myRijndael.Mode = CipherMode.CBC;
		            myRijndael.Padding = PaddingMode.PKCS7;

		            // OpenOrCreate with read-write access lets one stream read the existing tail
		            // and then overwrite it. A new empty file takes the else branch and starts the
		            // chain with the base IV.
		            using (FileStream fsEncrypted = new FileStream(fileName, FileMode.OpenOrCreate, FileAccess.ReadWrite)){
		                byte[] decryptedBytes = null;
		                int letters_read = 0;



		                long length = fsEncrypted.Length;
		                if (length != 0){
		                    byte[] myIv = new byte[iv.Length];
		                    // In CBC, the IV for decrypting the last block is the ciphertext block
		                    // before it, 32 bytes from the end of a whole-block file. When the
		                    // file holds a single block, that block was chained from the base IV,
		                    // so the position moves to its start instead.
		                    if (length >= iv.Length * 2){
		                        fsEncrypted.Position = length - iv.Length * 2;
		                        fsEncrypted.Read(myIv, 0, myIv.Length);
		                        myRijndael.IV = myIv;
		                    } else{
		                        fsEncrypted.Position = length - iv.Length;
		                        myRijndael.IV = iv;
		                    }



		                    // myIv is reused as the buffer for the last ciphertext block. The
		                    // position then returns to that block's start so the encryptor
		                    // overwrites it rather than writing after it.
		                    fsEncrypted.Read(myIv, 0, myIv.Length);
		                    fsEncrypted.Position = length - iv.Length;


		                    // Decrypting that one block with PKCS7 strips its padding, so
		                    // letters_read is the number of plaintext bytes in the final block, 0
		                    // to 15.
		                    using (MemoryStream memoryStream = new MemoryStream(myIv)){
		                        using (ICryptoTransform decryptor = myRijndael.CreateDecryptor()){
		                            using (CryptoStream csDecrypted = new CryptoStream(memoryStream, decryptor, CryptoStreamMode.Read)){
		                                decryptedBytes = new byte[iv.Length];
		                                letters_read = csDecrypted.Read(decryptedBytes, 0, decryptedBytes.Length);
		                            }
		                        }
		                    }
		                } else{
		                    myRijndael.IV = iv;
		                }


		                // The encryptor uses the IV chosen above, so the rewritten block chains
		                // from the preceding ciphertext.
		                using (ICryptoTransform encryptor = myRijndael.CreateEncryptor()){
		                    using (CryptoStream csEncrypted = new CryptoStream(fsEncrypted, encryptor, CryptoStreamMode.Write)){
		                        using (StreamWriter swEncrypted = new StreamWriter(csEncrypted)){
		                            if (letters_read != 0){
		                                // The recovered tail goes straight into the CryptoStream
		                                // before the StreamWriter flushes, so it lands ahead of
		                                // plainText. Closing the writer emits fresh padding at the
		                                // new end.
		                                csEncrypted.Write(decryptedBytes, 0, letters_read);
		                            }

		                            swEncrypted.Write(plainText);
		                        }
		                    }
		                }
		            }
		        }
		    }


		    //Read string from encrypted file
		    public static string ReadStringFromFile(string fileName, byte[] key, byte[] iv){
		        string plainText;

		        // key and iv must be the bytes used when the file was written. The decryptor
		        // removes the PKCS7 padding, and ReadToEnd returns the whole plaintext as one
		        // string.
		        using (Rijndael rijAlg = Rijndael.Create()){
		            rijAlg.Key = key;
		            rijAlg.IV = iv;
		            rijAlg.Mode = CipherMode.CBC;
		            rijAlg.Padding = PaddingMode.PKCS7;


		            using (FileStream fsDecrypted = new FileStream(fileName, FileMode.Open, FileAccess.Read)){
		                using (ICryptoTransform encryptor = rijAlg.CreateDecryptor()){
		                    using (CryptoStream csDecrypted = new CryptoStream(fsDecrypted, encryptor, CryptoStreamMode.Read)){
		                        using (StreamReader swDecrypted = new StreamReader(csDecrypted)){
		                            plainText = swDecrypted.ReadToEnd();
		                        }
		                    }
		                }
		            }
		        }

		        return plainText;
		    }
		}

		//float to byte conversion
		public  static  byte convert(float v, float vMin, float vMax){
		    float value;

		    // v is clamped to [0, 1], scaled into [vMin, vMax], then floored. For example,
		    // convert(0.5, 126, 250) gives 126 + 62 = 188, and an input of 1.7 is treated as 1,
		    // giving vMax.
		    if (v < 0) value = 0;
		    else if (v > 1) value = 1;
		    else value = v;

		    return Convert.ToByte(Math.Floor(vMin + value * (vMax - vMin)));
			}


			//Convert sensor reading to temperature
			public static float ComputeTemperature(float u){
			    // u is a raw reading against NBitResolution, which is 4095 for 12 bits. The ratio
			    // gives a resistance, and the rearranged beta equation 1/T = 1/Tmid +
			    // ln(resistance/Rmid)/beta gives kelvin; subtracting 273.15 gives Celsius. For u =
			    // 2047.5, 4095 / 2047.5 − 1 = 1, so resistance is 10000, ln(1) = 0, and the result
			    // is 25 °C.
			    float resistance = R * (NBitResolution / u - 1);
			    return beta * Tmid /
			           ((float) Math.Log(resistance / Rmid) * Tmid + beta) - 273.15f;
			}

			public static float ComputeForceSensing(float sensorValue){
			    float tot;
			    // Readings are split into bands, and each band passes its own input bounds and
			    // output bounds to Map2Interval. Successive output ranges are 0–0.5, 0.5–1, then
			    // one unit each up to 10, so the output rises with the reading. Negative readings
			    // fall into the first band, and readings of 3225 or more return 10 directly.
			    if (sensorValue < 1024){
			        tot = ZenmeTecProtocol.Map2Interval(sensorValue, 0, 1023, 0, 0.5f);
			    }

			    else if (sensorValue >= 1024 && sensorValue < 1575){
			        tot = ZenmeTecProtocol.Map2Interval(sensorValue, 1024, 1574, 0.5f, 1);
			    }

			    else if (sensorValue >= 1575 && sensorValue < 2214){
			        tot = ZenmeTecProtocol.Map2Interval(sensorValue, 1574, 2213, 1, 2);
			    }

			    else if (sensorValue >= 2214 && sensorValue < 2482){
			        tot = ZenmeTecProtocol.Map2Interval(sensorValue, 2214, 2481, 2, 3);
			    }

			    else if (sensorValue >= 2482 && sensorValue < 2731){
			        tot = ZenmeTecProtocol.Map2Interval(sensorValue, 2482, 2730, 3, 4);
			    }

			    else if (sensorValue >= 2731 && sensorValue < 2925){
			        tot = ZenmeTecProtocol.Map2Interval(sensorValue, 2731, 2924, 4, 5);
			    }

			    else if (sensorValue >= 2925 && sensorValue < 2990){
			        tot = ZenmeTecProtocol.Map2Interval(sensorValue, 2925, 2989, 5, 6);
			    }

			    else if (sensorValue >= 2990 && sensorValue < 3079){
			        tot = ZenmeTecProtocol.Map2Interval(sensorValue, 2990, 3078, 6, 7);
			    }

			    else if (sensorValue >= 3079 && sensorValue < 3150){
			        tot = ZenmeTecProtocol.Map2Interval(sensorValue, 3079, 3149, 7, 8);
			    }

			    else if (sensorValue >= 3150 && sensorValue < 3200){
			        tot = ZenmeTecProtocol.Map2Interval(sensorValue, 3150, 3199, 8, 9);
			    }

			    else if (sensorValue >= 3200 && sensorValue < 3225){
			        tot = ZenmeTecProtocol.Map2Interval(sensorValue, 3200, 3224, 9, 10);
			    }

			    else{
			        tot = 10;
			    }

			    return tot;
			}

			//Converts an array of bytes to hexadecimal string
			public static string hexToString(byte[] bytes){
			    // BitConverter gives text like "0A-FF". Removing the dashes and lowering the case
			    // yields "0aff".
			    return BitConverter.ToString(bytes).Replace("-", string.Empty).ToLower();
			}


			//Return a log packet for verbose
			public static string logHexPack(byte[] bytes){
			    string hex_str = "";
			    foreach (byte current in bytes){
			        // Each byte becomes two uppercase hex digits followed by two spaces, so {0x0A,
			        // 0xFF} gives "0A  FF  ".
			        hex_str += BitConverter.ToString(new byte[] {current}).ToUpper() + "  ";
			    }

			    return hex_str;
			}


			//Get mac address from an array of bytes
			public static string GetMacAddressString(byte[] byteMacAddress){
			    StringBuilder macAddressString = new StringBuilder(18);
			    foreach (byte b in byteMacAddress){
			        // A colon goes before every byte except the first, giving lowercase text like
			        // "0a:1b:2c". The capacity of 18 fits six bytes with their colons.
			        if (macAddressString.Length > 0){
			            macAddressString.Append(":");
			        }

			        macAddressString.Append(hexToString(new byte[] {b}));
			    }

			    return macAddressString.ToString();
			}

			//Compare two mac addresses; null equals only null
			public static bool isAddressEqual(MacAddress a, MacAddress b){
			    return a == null ? b == null : a.Equals(b);
			}

			//Convert two bits to one decimal value
			public static int GetDecimalFromBit(int bit_0, int bit_1){
			    // Each argument should be 0 or 1. They are joined as a binary string and parsed in
			    // base 2, so (1, 0) gives "10", which is 2.
			    return Convert.ToInt32(Convert.ToString(bit_0) + Convert.ToString(bit_1), 2);
			}


			//Get an array of bits
			public static bool[] GetBitArray(byte b){
			    //Convert byte to bit string
			    char[] bits = Convert.ToString(Convert.ToInt32(hexToString(new byte[]{ b }), 16), 2)
			                        .PadLeft(8, '0').ToCharArray();
			    // The bit string has the most significant bit first, so reversing it puts the
			    // least significant bit at index 0. For example, 0x05 gives "00000101", reversed
			    // to "10100000", so result[0] and result[2] are true.
			    Array.Reverse(bits, 0, bits.Length);
			    bool[] result = new bool[8];

			    for (int i = 0; i < result.Length; i++){
			        //Convert.ToBoolean() => bits[i] = "1" ==> true; bits[i] = "0" ==> false
			        result[i] = Convert.ToBoolean(Convert.ToInt32(bits[i].ToString()));
			    }
			    return result;
			}


			public static byte[] StringToByteArray(String hex){
			    int NumberChars = hex.Length;
			    byte[] bytes = new byte[NumberChars / 2];
			    // Two characters make one byte, read in base 16, so "0aFF" gives {0x0A, 0xFF}. The
			    // input should hold an even number of hex digits.
			    for (int i = 0; i < NumberChars; i += 2){
			        bytes[i / 2] = Convert.ToByte(hex.Substring(i, 2), 16);
			    }

			    return bytes;
			}

			//Print timestamp
			public static String GetTimestampLog(){
			    // UTC and the invariant culture keep the same millisecond format on every machine.
			    // The bracket and trailing space make the result ready to prefix a log line.
			    String timestamp = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
			    return "[" + timestamp + "] ";
			}

			//Parse string in float
			public static float ParseFloat(string floatString, float defaultValue = 0){
			    // Commas become dots, so both "3,5" and "3.5" parse as 3.5 under the invariant
			    // culture. Text that still fails to parse returns defaultValue instead of
			    // throwing.
			    floatString = floatString.Replace(',', '.');
			    float result;
			    if (!float.TryParse(floatString, System.Globalization.NumberStyles.Any, CultureInfo.InvariantCulture,
			        out result)){
			        result = defaultValue;
			    }

			    return result;
			}

			//Float to string
			public static string FloatToString(float floatValue){
			    // ToString follows the current culture, which may print a comma as the decimal
			    // separator. Replacing it with a dot keeps the output readable by ParseFloat.
			    return floatValue.ToString().Replace(',', '.');
			}

			//Convert two bytes to a signed 16-bit little-endian value
			public static int ToInt16bitlittleEnd(byte data_l, byte data_h)
			{
			    int data_low = Convert.ToInt32(data_l);
			    int data_high = Convert.ToInt32(data_h);
			    // Adding 32768, taking the remainder mod 65536 and subtracting 32768 turns the
			    // unsigned 16-bit value into its signed form. For low 0xFF and high 0xFF: 65535 +
			    // 32768 = 98303, 98303 % 65536 = 32767, minus 32768 gives −1. For low 0x34 and
			    // high 0x12, 4660 comes back unchanged.
			    return (data_low + (data_high << 8) + 32768) % 65536 - 32768;
			}

			public static float ConvertTrackDataSelection(byte[] data,TRACK_DATA_SELECTION type)
			{
			    // Each selection reads its own bytes from data; a selection not listed here
			    // returns 0.
			    switch (type)
			    {
			        case TRACK_DATA_SELECTION.IMU_temperature:
			            return ConvertImuTemperature(data);
			        case TRACK_DATA_SELECTION.toF_range:
			            return ConvertToFRange(data);
			        case TRACK_DATA_SELECTION.sensor_temperature:
			            return ConvertSensorTemperature(data);
			        case TRACK_DATA_SELECTION.f_s_a_R:
			            return ConvertFSAR(data);
			        default:
			            return 0;
			    }
			}

			public static float ConvertImuTemperature(byte[] data)
			{
			    var data_l = data[0];
			    var data_h = data[1];
			    int data_low = Convert.ToInt32(data_l);
			    int data_high = Convert.ToInt32(data_h);
			    // The branch depends on whether the high byte is at most 127, and each branch
			    // applies different offsets. For high 0 and low 128, the result is 128 / 256 + 25
			    // = 25.5, rounded to two decimals.
			    if (data_high <= 127)
			    {
			        return (float)Math.Round(((float)(data_high * 10 + data_low) * (1.0 / 256.0) + 25), 2);
			    }
			    else
			    {
			        return (float)Math.Round((((float)(data_high - 5) * 10 + data_low - 13) * (1.0 / 256.0) + 25), 2);
			    }
			}

			public static float ConvertToFRange(byte[] data)
			{
			    // Only the first byte is used, giving a value from 0 to 255.
			    return Convert.ToInt32(data[0]);
			}


			public static float ConvertSensorTemperature(byte[] data)
			{
			    var data_l = data[0];
			    var data_h = data[1];
			    int data_low = Convert.ToInt32(data_l);
			    int data_high = Convert.ToInt32(data_h);

			    // The high byte is weighted by 10, not 256, so high 2 and low 5 give 25.
			    return data_high * 10 + data_low;
			}

			public static float ConvertFSAR(byte[] data)
			{
			    var data_l = data[0]; var data_h = data[1]; int data_low = Convert.ToInt32(data_l);
			    int data_high = Convert.ToInt32(data_h);
			    // Same arithmetic as ConvertSensorTemperature: high * 10 + low.
			    return data_high * 10 + data_low;
			}

			public static float ConvertLocalClosureValue(byte data)
			{
			    
			    // Scales a byte to a percentage rounded to two decimals: 255 gives 100 and 128
			    // gives 50.2.
			    return (float)Math.Round((Convert.ToInt32(data) *100f/ 255f), 2);
			}
			/// <summary>
			/// One filter state exists for the whole process and starts at 0, so every caller of
			/// LowPassFilter feeds the same running output.
			/// </summary>
			static double previousOutput = 0;
			public static byte LowPassFilter(byte inputData, double sampleRate, double cutoffFreq)
			{
			    double rc = 1 / (2 * Math.PI * cutoffFreq);
			    double dt = 1 / sampleRate;
			    // alpha = dt / (RC + dt) is the weight of a first-order RC low-pass filter. At 100
			    // Hz sampling and a 10 Hz cutoff, RC ≈ 0.0159 and dt = 0.01, so alpha ≈ 0.386. An
			    // input of 100 after a zero state then gives about 38.6.
			    double alpha = dt / (rc + dt);
			    // previousOutput keeps the last output from one call to the next.
			    double output = alpha * inputData + (1 - alpha) * previousOutput;
			    previousOutput = output;
			    // The stored state keeps the fraction, but the byte cast truncates it, so that
			    // example returns 38. The result stays within 0–255 because it blends two values
			    // in that range.
			    return (byte)output;
			}


		

	}
}
