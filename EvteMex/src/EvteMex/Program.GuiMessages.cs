/*
 * Sends status and outcome messages to the app-service connection in the shared static `conn`,
 * each as a ValueSet whose "Command" entry names the message, and saves texture items to local app
 * data as JSON. Methods that change the device state set `_statusDevices.status`, call
 * NotifyStatus, then send their own outcome message. UpdateSerial scans, writes a serial number to
 * the first bracelet, and on success reads it back and queries nine-axis info. The IMU setup
 * method writes the sample rate, then either reads it back or reports FAIL, depending on
 * `imuSampleRateRetries`.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Resources;
using System.Threading;
using System.Threading.Tasks;
using Windows.ApplicationModel.AppService;
using Windows.Foundation.Collections;
using Windows.Storage;
using ZenmeTec;
using System.Management;
using System.IO.Compression;
using Windows.Storage.Streams;

namespace EvteMex
{
  internal partial class Program
  {
    /// <summary>
    /// Saves the current configuration to file
    /// </summary>
    private async Task SaveTextureItemsConfigurationToFile()
    {
      //Create the file IFF it doesn't exist already. Otherwise will throw FileNotFoundException if the file is missing
      string filePath = Path.Combine(Windows.Storage.ApplicationData.Current.LocalFolder.Path, "custom_texture_items.json");
      StorageFile file = null;
      try
      {
        // Opening by path throws FileNotFoundException when the file is absent, which drives the
        // create branch below.
        file = await StorageFile.GetFileFromPathAsync(filePath);
      }
      catch (FileNotFoundException)
      {
        await ApplicationData.Current.LocalFolder.CreateFileAsync("custom_texture_items.json");
        // The file is fetched again by path after creating it, so `file` refers to the same
        // local-folder file in both branches.
        file = await StorageFile.GetFileFromPathAsync(filePath);
      }

      // The whole `textureItemsByMacAddress` map is serialized, and WriteTextAsync replaces the
      // file's text, so each save writes the full configuration.
      string jsonString = JsonConvert.SerializeObject(textureItemsByMacAddress);
      await FileIO.WriteTextAsync(file, jsonString);
    }

    public static async Task<bool> SendFirstAndSecondCalibrated(bool firstCalibrated, bool secondCalibrated)
    {

      // Any exception from the send is swallowed, so callers learn of a failure only through the
      // false return value.
      try
      {
        await conn.SendMessageAsync(new ValueSet
        {
          { "Command", "CalibrationOffsetInfo" },
          { "FirstCalibrated", firstCalibrated },
          { "SecondCalibrated", secondCalibrated }
        });
        return true;
      }
      catch
      {
      }

      return false;
    }

    internal async static Task<bool> SendDevicesStatusAsync()
    {
      // Serialization happens outside the try, so a serialization exception reaches the caller
      // instead of producing false.
      string statusDevices = JsonConvert.SerializeObject(_statusDevices);
      try
      {
        await conn.SendMessageAsync(new ValueSet
        {
          {
            "Command",
            "StatusInfo"
          },
          {
            "Info",
            statusDevices
          },
        });
        return true;
      }
      catch
      {
      }
      return false;
    }

    private async static Task NotifyCalibrationResult(string actuationPoint, bool ok, string message)
    {
      Logger.Debug($"Sending calibration result {actuationPoint}, {ok}, {message}");

      // The command name is built from the actuation point; for example, "A" gives
      // "A_Calibration_Result". There is no try here, so a failed send propagates to the caller.
      await conn.SendMessageAsync(new ValueSet
        {
          {
            "Command",
            $"{actuationPoint}_Calibration_Result"
          },
          {
            "Value",
            ok ? "OK" : "FAIL"
          },
          {
            "Description",
            message
          }
        });

      Logger.Debug("Sent calibration result for " + actuationPoint);
    }

    public async static Task ResetStatus()
    {
      // The status is set to IDLE explicitly after Reset and announced before the buffers-emptied
      // message is sent.
      _statusDevices.Reset();
      _statusDevices.status = STATUS.IDLE;
      NotifyStatus();
      await conn.SendMessageAsync(new ValueSet
      {
        {
          "Command",
          "donglePortBuffersEmptied"
        }
      });
    }

    private async Task UpdateSerial(string serialNumber)
    {
      // WRITING is announced before the scan and write, and every path below returns the status to
      // IDLE before sending SetSerialOutcome.
      _statusDevices.status = STATUS.WRITING;
      NotifyStatus();
      await BLEScan();
      // 2 braccialetti non supportati in Standalone
      Bracelet bracelet = firstBracelet;
      // WriteParam's boolean result alone picks the outcome; on false, nothing is read back and
      // "Fail" is sent.
      if (!await donglePort.WriteParam(bracelet.DeviceID, ConfigParam.AM_RW_SERIAL_NUMBER_1, zenmeTecProtocol.SerialNumberParam(serialNumber), 1))
      {
        _statusDevices.status = STATUS.IDLE;
        NotifyStatus();
        await conn.SendMessageAsync(new ValueSet
                        {
                            {
                                "Command",
                                "SetSerialOutcome"
                            },
                            {
                                "Value",
                                "Fail"
                            }
                        });
      }
      else
      {
        // On success, the serial number is read back, then the two nine-axis calls run 500 ms
        // apart, all before IDLE and "Success" are sent.
        await ReadSerialNumber(bracelet);

        await NineAxisAcquisition.getNineEulerOnlyProductID(); //get 9 Axis Functionality (Bitwise) 
        await Task.Delay(500);
        await NineAxisAcquisition.getNineEulerAngleOnly(); //get the bitwise value which the mw has read 

        _statusDevices.status = STATUS.IDLE;
        NotifyStatus();
        await conn.SendMessageAsync(new ValueSet
                        {
                            {
                                "Command",
                                "SetSerialOutcome"
                            },
                            {
                                "Value",
                                "Success"
                            }
                        });
      }
    }

    private async static Task InitializeBraceletIMUForStandaloneDevice(int count, Bracelet bracelet)
    {
      string packTag = "SetConfigParamImuSampleRate";
      byte[] tx = zenmeTecProtocol.RequestSetParam(ConfigParam.AM_RW_DATA_IMU_CONFIG, zenmeTecProtocol.SetImuSampleRatePack(_imuSampleRate_Standalone));
      // The same request is sent with `count` passed along, and the collected response packets are
      // returned for checking below.
      List<byte[]> responses = await donglePort.WritePackAndWaitResponseAsync(packTag, tx, count, 1000, Constant.RESPONSE_TIMEOUT);
      Thread.Sleep(100);
      foreach (byte[] item in responses)
      {

        // Each response is parsed as a config-parameter reply, and an internal error is only
        // logged; it does not stop the read-back or the FAIL path.
        if (zenmeTecProtocol.ProcessResponseDataProtocol(item, (byte)ProtocolTag.ConfigParamsSetup).InternalError)
        {
          Logger.Error(packTag + " Error Setting Imu Sample Rate to TARGET Sample Rate (100 Hz)");
        }
      }

      // When imuSampleRateRetries is 0 or 1, the rate is read back and checked. At 2 or more, the
      // counter is reset and a FAIL is reported instead.
      if(imuSampleRateRetries < 2)
      {
        await ReadImuSampleRate(bracelet, count);
      }
      else
      {
        // The counter is cleared before FAIL is reported, so a later call starts again at the
        // read-back branch.
        imuSampleRateRetries = 0;
        await conn.SendMessageAsync(new ValueSet
        {
            {
                        "Command",
                        "ImuSampleRateSelection"
            },
            {
                        "Value",
                        "FAIL"
            },
            {
                        "Description",
                        "Imu Sample Rate check failed!"
            }
        });
      }

    }

  }
}
