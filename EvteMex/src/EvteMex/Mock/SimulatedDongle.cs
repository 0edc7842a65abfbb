/*
 * Simulates the dongle firmware behind a serial port, entirely in memory. Attach binds a port and
 * starts a background thread, and Receive appends the bytes the program writes. On each pass of
 * Run, under one lock, ParseRequests cuts whole frames out of those bytes. Dispatch then updates
 * the shared link, scan and device state and queues replies with a due time. The pass then
 * delivers the replies that are due and the periodic tracking frames. Detach drops pending bytes
 * and replies, but device links, scan settings and the seeded charge sequence carry over to the
 * next Attach.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using ZenmeTec;

namespace EvteMex.Mock
{
    /// <summary>
    /// Firmware of the simulated dongle behind port "COM3" (protocol.md §4): it parses the request
    /// frames written to the port and answers from its own state, on its own thread, through the
    /// two simulated devices it can link. State lives as long as the program, across port reopens.
    /// </summary>
    internal partial class SimulatedDongle
    {
        internal const string PortName = "COM3";
        internal static SimulatedDongle Instance { get; } = new SimulatedDongle();

        // Pack ids and status codes the ZenmeTec enums do not name.
        private const ProtocolTag ConnectionConfirm = (ProtocolTag)0x00;
        private const ProtocolTag DeviceStatus = (ProtocolTag)0x04;
        private const ProtocolTag CalibrateImu = (ProtocolTag)0x06;
        private const ProtocolTag EnableSlaveBle = (ProtocolTag)0x0D;
        private const ProtocolTag TrackingAlgo = (ProtocolTag)0x0E;
        private const ProtocolTag ActAndTrackData = (ProtocolTag)0x0F;
        private const ProtocolTag TextureUpload = (ProtocolTag)0x10;
        private const ProtocolTag TextureDataUpload = (ProtocolTag)0x11;
        private const ProtocolTag StopTextureUpload = (ProtocolTag)0x12;
        private const STATUS_CODE INVALID_REQUEST = (STATUS_CODE)0x03;
        private const STATUS_CODE DEVICE_NOT_FOUND = (STATUS_CODE)0x04;
        private const STATUS_CODE IMU_CALIBRATION_STARTED = (STATUS_CODE)0x07;

        private const byte SOF = 0x55;
        /// <summary>
        /// Frame sets this bit in the PID of every reply. ParseRequests keeps only the low five
        /// bits of a request's PID, so the bit is ignored on input.
        /// </summary>
        private const byte REPLY_FLAG = 0x80;
        /// <summary>
        /// In a request's target byte it selects every linked device. A failed connect or confirm
        /// reply sends it in place of a device id.
        /// </summary>
        private const byte ALL_DEVICES = 0xFF;
        /// <summary>
        /// Time between two tracking frames of one streaming device, and also the wait before the
        /// first frame after EnableRunning.
        /// </summary>
        private const int STREAM_PERIOD_MS = 20;
        /// <summary>
        /// Delays, counted from queueing, of the ConnectionConfirm that follows a successful
        /// BleConnect reply and of the second CalibrateImu reply.
        /// </summary>
        private const int CONFIRM_DELAY_MS = 100;
        private const int CALIBRATION_MS = 2000;
        // A request left incomplete this long is dropped (firmware frame timeout).
        private const long STALE_REQUEST_MS = 100;

        /// <summary>
        /// Device A (MAC 00:00:00:00:00:00) and device B (01:01:01:01:01:01).
        /// </summary>
        internal SimulatedDevice[] Devices { get; } =
        {
            new SimulatedDevice(0x00, "TD-SIM-0000-0000-0A"),
            new SimulatedDevice(0x01, "TD-SIM-0000-0000-0B"),
        };
        /// <summary>
        /// Only a BleScan request sets this. While it is false, BleScanResults answers with no
        /// MACs.
        /// </summary>
        internal bool ScanEnabled { get; private set; }

        // EVTEMEX_SIM_DONGLE_FIRMWARE in the program's environment gives another version, in hex
        // (e.g. "0209" for 2.9).
        internal byte[] FirmwareVersion { get; set; } = Environment.GetEnvironmentVariable("EVTEMEX_SIM_DONGLE_FIRMWARE") is string hex ? Convert.FromHexString(hex) : new byte[] { 2, 15 };
        /// <summary>
        /// Name prefix a device must start with to be listed by BleScanResults. It holds the bytes
        /// after the enable flag of the last BleScan, read as ASCII.
        /// </summary>
        private string scanName = "";
        // Slot k holds the device linked with id k.
        private readonly SimulatedDevice[] slots = new SimulatedDevice[2];

        /// <summary>
        /// Guards all state below, the queues and the devices. Run holds it for a whole pass, so a
        /// request is never parsed while Receive is appending bytes.
        /// </summary>
        private readonly object sync = new object();
        /// <summary>
        /// Single millisecond time base for request staleness, reply due times and stream sampling,
        /// counted from the creation of the instance.
        /// </summary>
        private readonly Stopwatch clock = Stopwatch.StartNew();
        /// <summary>
        /// Received bytes not yet taken as frames. ParseRequests removes the prefix it has
        /// consumed.
        /// </summary>
        private readonly List<byte> request = new List<byte>();
        /// <summary>
        /// Clock time of the latest Receive call, used to drop a request that stalled.
        /// </summary>
        private long lastRequestByte;
        /// <summary>
        /// Replies waiting for their due time. Frames that are due leave in the order they were
        /// queued.
        /// </summary>
        private readonly List<(long Due, byte[] Frame)> output = new List<(long Due, byte[] Frame)>();
        /// <summary>
        /// The attached port. It is null between Detach and the next Attach, and while it is null
        /// the firmware thread stops.
        /// </summary>
        private SerialPort port;
        /// <summary>
        /// Each Attach increments this. A thread whose captured value no longer matches exits, so a
        /// quick Detach and Attach never leaves two threads running.
        /// </summary>
        private int generation;

        /// <summary>
        /// The fixed seed makes the charging flags repeat the same sequence on every run.
        /// </summary>
        private Random charge = new Random(23432);

        /// <summary>
        /// Connects the port and starts the firmware thread; a second open port is refused as a
        /// real port in use is.
        /// </summary>
        internal void Attach(SerialPort p)
        {
            // Checked and set under the lock, so two concurrent Attach calls cannot both take the
            // port.
            lock (sync)
            {
                if (port != null)
                {
                    throw new UnauthorizedAccessException($"Access to the port '{PortName}' is denied.");
                }
                // The new thread captures this generation. Any older thread sees the newer value
                // on its next pass and returns.
                port = p;
                LeaveBootloader();
                int gen = ++generation;
                new Thread(() => Run(gen)) { IsBackground = true, Name = "Simulated dongle" }.Start();
            }
        }

        /// <summary>
        /// Disconnects the port; what was still to be sent is lost. Device state stays.
        /// </summary>
        internal void Detach(SerialPort p)
        {
            lock (sync)
            {
                // Only the port that attached can detach. A call from any other port instance
                // changes nothing.
                if (port != p)
                {
                    return;
                }
                port = null;
                // Clearing both queues keeps a half-received request, and replies not yet due,
                // from reaching the next attached port.
                request.Clear();
                output.Clear();
                EnterBootloader();
            }
        }

        internal void Receive(byte[] buffer, int offset, int count)
        {
            lock (sync)
            {
                // If more than STALE_REQUEST_MS passed since the previous byte, the unfinished
                // bytes are dropped first, so a partial frame never merges with a later one. For
                // example, bytes arriving at 50 ms and then at 200 ms start afresh.
                if (clock.ElapsedMilliseconds - lastRequestByte > STALE_REQUEST_MS)
                {
                    request.Clear();
                }
                request.AddRange(new ArraySegment<byte>(buffer, offset, count));
                lastRequestByte = clock.ElapsedMilliseconds;
            }
        }

        private void Run(int gen)
        {
            while (true)
            {
                lock (sync)
                {
                    // Exits when a newer Attach has replaced this thread or the port was detached.
                    if (gen != generation || port == null)
                    {
                        return;
                    }
                    ParseRequests();

                    // This is read after ParseRequests, so replies queued in this pass with no
                    // delay are already due and leave before the sleep.
                    long now = clock.ElapsedMilliseconds;
                    // Due replies leave in queue order. The i-- keeps the index on the entry that
                    // moved into the removed position.
                    for (int i = 0; i < output.Count; i++)
                    {
                        if (output[i].Due <= now)
                        {
                            port.Deliver(output[i].Frame);
                            output.RemoveAt(i--);
                        }
                    }
                    // Streaming frames bypass the output queue. NextSample is set from the current
                    // time, so a late pass shifts later samples instead of sending a burst to
                    // catch up.
                    foreach (SimulatedDevice d in slots)
                    {
                        if (d != null && d.Streaming && now >= d.NextSample)
                        {
                            d.NextSample = now + STREAM_PERIOD_MS;
                            port.Deliver(Frame(ActAndTrackData, STATUS_CODE.SUCCESS, d.TrackingPack()));
                        }
                    }
                }
                // The sleep happens outside the lock, so Receive, Attach and Detach can run
                // between passes.
                Thread.Sleep(2);
            }
        }

        /// <summary>
        /// Takes every whole frame from the received bytes. A frame with a bad PIDC or checksum is
        /// ignored; the search goes on after its SOF (bad PIDC) or after the frame (bad checksum).
        /// </summary>
        private void ParseRequests()
        {
            // i is the scan position; every byte before it is consumed.
            int i = 0;
            while (true)
            {
                while (i < request.Count && request[i] != SOF)
                {
                    i++;
                }
                // With fewer than five bytes from the SOF, the header cannot be checked yet. The
                // remaining bytes stay in request until more arrive.
                if (request.Count - i < 5)
                {
                    break;
                }
                // PIDC must be the bitwise complement of PID. A mismatch means this SOF byte did
                // not start a frame, so the search resumes one byte later.
                if (request[i + 2] != (byte)~request[i + 1])
                {
                    i++;
                    continue;
                }
                // A frame is LEN data bytes plus six: SOF, PID, PIDC, LEN, the byte after LEN, and
                // CKS. For example, LEN 2 gives 8 bytes, and an incomplete frame waits for more
                // data.
                int length = request[i + 3] + 6;
                if (request.Count - i < length)
                {
                    break;
                }
                byte[] frame = request.GetRange(i, length).ToArray();
                i += length;
                if (frame[^1] == getCrc(frame))
                {
                    // The low five bits of PID select the request. DATA is everything between the
                    // byte after LEN and the checksum.
                    Dispatch((ProtocolTag)(frame[1] & 0x1F), frame[5..^1]);
                }
            }
            // Drops consumed bytes, including skipped noise and frames with a bad checksum. An
            // unfinished frame stays at the front.
            request.RemoveRange(0, i);
        }

        private void Dispatch(ProtocolTag id, byte[] d)
        {
            // Shortest DATA each request needs; a shorter one is answered as invalid.
            int needed = id switch
            {
                ProtocolTag.BleScan or ProtocolTag.ReleaseBleDevice => 1,
                ProtocolTag.ConfigParams or ProtocolTag.ConfigParamsSetup or EnableSlaveBle or TextureDataUpload or StopTextureUpload => 2,
                TrackingAlgo => 3,
                TextureUpload => 4,
                ProtocolTag.PING_TAG => 6,
                ProtocolTag.EnableRunning => 1,
                _ => 0
            };
            // For example, a PING_TAG with four DATA bytes gets INVALID_REQUEST and changes no
            // state.
            if (d.Length < needed)
            {
                Send(0, id, INVALID_REQUEST);
                return;
            }

            // Snapshot of the linked devices taken before the switch. A release with ALL frees
            // exactly these devices.
            List<SimulatedDevice> linked = slots.Where(s => s != null).ToList();
            switch (id)
            {
                case ProtocolTag.FWREV_TAG:
                    Send(0, id, STATUS_CODE.SUCCESS, FirmwareVersion);
                    break;
                case ProtocolTag.BleScan: // [enable, name filter]
                    ScanEnabled = d[0] != 0;
                    scanName = Encoding.ASCII.GetString(d, 1, d.Length - 1);
                    Send(0, id, STATUS_CODE.SUCCESS);
                    break;
                case ProtocolTag.BleScanResults:
                    // Lists devices only while scanning is on, and only those with no slot whose
                    // Name starts with the filter. The MACs are concatenated without separators.
                    Send(0, id, STATUS_CODE.SUCCESS, Devices
                        .Where(v => ScanEnabled && v.Slot < 0 && v.Name.StartsWith(scanName))
                        .SelectMany(v => v.Mac.Bytes).ToArray());
                    break;
                case ProtocolTag.BleConnect: // k × MAC, answered in that order
                    // Each complete six-byte MAC gets its own reply, and trailing bytes shorter
                    // than a MAC are ignored, so 14 DATA bytes give two replies. Empty DATA passes
                    // the length check and gets no reply.
                    for (int i = 0; i + 6 <= d.Length; i += 6)
                    {
                        byte[] mac = d[i..(i + 6)];
                        SimulatedDevice v = Devices.FirstOrDefault(x => x.Mac.Bytes.SequenceEqual(mac));
                        // Index of the first empty slot, which becomes the device's id. It is -1
                        // when both slots are taken.
                        int free = Array.IndexOf(slots, null);
                        if (v != null && v.Slot < 0 && free >= 0)
                        {
                            v.Slot = free;
                            slots[free] = v;
                        }
                        // An unknown MAC, or an unlinked device with no free slot, gets
                        // CONNECTION_KO with ALL_DEVICES instead of an id. An already linked
                        // device keeps its slot and gets SUCCESS again.
                        if (v == null || v.Slot < 0)
                        {
                            Send(0, id, STATUS_CODE.CONNECTION_KO, Prepend(ALL_DEVICES, mac));
                            continue;
                        }
                        Send(0, id, STATUS_CODE.SUCCESS, Prepend(v.Id, mac));
                        // Besides the immediate reply, a ConnectionConfirm for the same device is
                        // queued CONFIRM_DELAY_MS later.
                        Send(CONFIRM_DELAY_MS, ConnectionConfirm, STATUS_CODE.SUCCESS, Prepend(v.Id, mac));
                    }
                    break;
                case ConnectionConfirm:
                    // With no linked device, a single CONNECTION_KO reply carries ALL_DEVICES and
                    // six zero bytes. Otherwise each linked device gets one SUCCESS reply.
                    if (linked.Count == 0)
                    {
                        Send(0, id, STATUS_CODE.CONNECTION_KO, Prepend(ALL_DEVICES, new byte[6]));
                    }
                    foreach (SimulatedDevice v in linked)
                    {
                        Send(0, id, STATUS_CODE.SUCCESS, Prepend(v.Id, v.Mac.Bytes));
                    }
                    break;
                case ProtocolTag.BleConnectedDevList:
                    Send(0, id, STATUS_CODE.SUCCESS, linked.SelectMany(v => v.Mac.Bytes).ToArray());
                    break;
                case ProtocolTag.ReleaseBleDevice: // [SEL_ADDRESS, MAC] or [ALL]
                    // A selective release needs a MAC in DATA bytes 1 to 6; shorter DATA releases
                    // nothing. Releasing empties the slot, sets Slot to -1 and stops the stream.
                    List<SimulatedDevice> released = d[0] == RELEASE_DEVICE.ALL ? linked : linked.Where(v => d.Length >= 7 && v.Mac.Bytes.SequenceEqual(d[1..7])).ToList();
                    foreach (SimulatedDevice v in released)
                    {
                        slots[v.Slot] = null;
                        v.Slot = -1;
                        v.Streaming = false;
                    }
                    // ALL always succeeds, even with nothing linked. A selective release that
                    // matched no device gets DEVICE_NOT_FOUND.
                    Send(0, id, d[0] == RELEASE_DEVICE.ALL || released.Count > 0 ? STATUS_CODE.SUCCESS : DEVICE_NOT_FOUND);
                    break;
                case ProtocolTag.PING_TAG: // MAC
                    SimulatedDevice pinged = linked.FirstOrDefault(v => v.Mac.Bytes.SequenceEqual(d[0..6]));
                    if (pinged == null)
                    {
                        Send(0, id, DEVICE_NOT_FOUND);
                    }
                    else
                    {
                        Send(0, id, STATUS_CODE.SUCCESS, pinged.Id);
                        Buzz(pinged);
                    }
                    break;
                case DeviceStatus:
                    // One reply per linked device. Each reply draws the next value from charge, so
                    // the sequence advances by the number of linked devices per request.
                    foreach (SimulatedDevice v in linked)
                    {
                        // ChargeComplete of the master follows the seeded sequence.
                        Send(0, id, STATUS_CODE.SUCCESS, v.StatusPack(charge.Next(0, 2) == 1));
                    }
                    break;
                case ProtocolTag.ConfigParams: // [target, param]
                case ProtocolTag.ConfigParamsSetup: // [target, param, value]
                    // The target byte ALL_DEVICES selects every linked device; any other value
                    // selects the device whose Id equals it. With no match, one DEVICE_NOT_FOUND
                    // reply echoes the target and parameter.
                    List<SimulatedDevice> targets = linked.Where(v => d[0] == ALL_DEVICES || d[0] == v.Id).ToList();
                    if (targets.Count == 0)
                    {
                        Send(0, id, DEVICE_NOT_FOUND, d[0], d[1]);
                    }
                    foreach (SimulatedDevice v in targets)
                    {
                        ConfigParam param = (ConfigParam)d[1];
                        byte[] value = v.GetParam(param);
                        // A read answers with the id, parameter and stored value. When GetParam
                        // returns null, the read gets INVALID_REQUEST. A setup always goes to the
                        // else branch, which reports whether SetParam accepted the bytes after the
                        // parameter.
                        if (id == ProtocolTag.ConfigParams && value != null)
                        {
                            Send(0, id, STATUS_CODE.SUCCESS, Prepend(v.Id, Prepend(d[1], value)));
                        }
                        else
                        {
                            bool ok = id == ProtocolTag.ConfigParamsSetup && v.SetParam(param, d[2..]);
                            Send(0, id, ok ? STATUS_CODE.SUCCESS : INVALID_REQUEST, v.Id, d[1]);
                        }
                    }
                    break;
                case ProtocolTag.EnableRunning: // [enable, twoHands, selection, algo, side1, side2]
                    foreach (SimulatedDevice v in linked)
                    {
                        // Applies to every linked device, whatever the selection byte. The first
                        // tracking frame comes STREAM_PERIOD_MS after the request. The algorithm
                        // byte is read only when DATA has at least four bytes.
                        v.Streaming = d[0] != 0;
                        v.NextSample = clock.ElapsedMilliseconds + STREAM_PERIOD_MS;
                        if (d.Length > 3)
                        {
                            v.TrackingAlgo = (TRACKING_ALGO_MODE)d[3];
                        }
                        Send(0, id, STATUS_CODE.SUCCESS, v.Id);
                    }
                    break;
                case CalibrateImu: // [period]: ack at once, result later
                    foreach (SimulatedDevice v in linked)
                    {
                        Send(0, id, IMU_CALIBRATION_STARTED, v.Id);
                        // For each linked device, the IMU_CALIBRATION_STARTED ack leaves at once,
                        // and a SUCCESS reply with three zero bytes follows CALIBRATION_MS later.
                        Send(CALIBRATION_MS, id, STATUS_CODE.SUCCESS, v.Id, 0, 0, 0);
                    }
                    break;
                case EnableSlaveBle: // [slave1, slave2]
                    foreach (SimulatedDevice v in linked)
                    {
                        // The first two DATA bytes become the two slave flags, with nonzero
                        // meaning on.
                        v.SlaveBle = new[] { d[0] != 0, d[1] != 0 };
                        Send(0, id, STATUS_CODE.SUCCESS, v.Id);
                    }
                    break;
                case TrackingAlgo: // [device, algo, selection], no reply
                    // The target byte works as for ConfigParams. With no match nothing changes,
                    // and like every TrackingAlgo request nothing is sent back.
                    foreach (SimulatedDevice v in linked.Where(v => d[0] == ALL_DEVICES || d[0] == v.Id))
                    {
                        v.TrackingAlgo = (TRACKING_ALGO_MODE)d[1];
                    }
                    break;
                case ActAndTrackData: // actuation block, no reply
                    foreach (SimulatedDevice v in linked)
                    {
                        // Each device takes the 32-byte block starting at Id × 32. Device 1 gets
                        // DATA bytes 32 to 63, and a shorter DATA yields a shorter or empty block.
                        v.LastActuation = d.Skip(v.Id * 32).Take(32).ToArray();
                    }
                    break;
                case TextureUpload: // [texture id, loop, length u16]
                    foreach (SimulatedDevice v in linked)
                    {
                        // The length is little-endian: DATA bytes 0x10 and 0x01 at positions 2 and
                        // 3 give 0x0110, which is 272. Each linked device answers according to
                        // whether StartTexture accepted it.
                        Send(0, id, v.StartTexture(d[0], d[2] | d[3] << 8) ? STATUS_CODE.SUCCESS : INVALID_REQUEST, v.Id);
                    }
                    break;
                case TextureDataUpload: // [pack u16, values]
                    foreach (SimulatedDevice v in linked)
                    {
                        Send(0, id, v.AddTexturePack() ? STATUS_CODE.SUCCESS : INVALID_REQUEST, v.Id);
                    }
                    break;
                case StopTextureUpload: // [texture id, abort]
                    foreach (SimulatedDevice v in linked)
                    {
                        v.StopTexture(d[0], d[1] != 0);
                        Send(0, id, STATUS_CODE.SUCCESS, v.Id);
                    }
                    break;
                default:
                    // Request ids with no case above get INVALID_REQUEST.
                    Send(0, id, INVALID_REQUEST);
                    break;
            }
        }

        private void Send(int delayMs, ProtocolTag id, STATUS_CODE status, params byte[] data)
        {
            // Queues rather than writes. The frame is built now and leaves on the first Run pass
            // at or after now plus delayMs.
            output.Add((clock.ElapsedMilliseconds + delayMs, Frame(id, status, data)));
        }

        private static byte[] Prepend(byte first, byte[] rest)
        {
            return new[] { first }.Concat(rest).ToArray();
        }

        /// <summary>
        /// SOF, PID (0x80 | id), PIDC, LEN, STATUS, DATA, CKS.
        /// </summary>
        private static byte[] Frame(ProtocolTag id, STATUS_CODE status, byte[] data)
        {
            // The frame is six bytes longer than DATA. LEN holds the DATA length, and the status
            // byte comes just before DATA.
            byte[] frame = new byte[data.Length + 6];
            frame[0] = SOF;
            frame[1] = (byte)(REPLY_FLAG | (byte)id);
            // PIDC is the complement of PID, the same rule ParseRequests checks on requests.
            frame[2] = (byte)~frame[1];
            frame[3] = (byte)data.Length;
            frame[4] = (byte)status;
            data.CopyTo(frame, 5);
            frame[^1] = getCrc(frame);
            return frame;
        }

        private static byte getCrc(byte[] b)
        {
            // compute CRC starting from the two first bytes of a command (header)
            var res = (byte)(b[1] ^ b[2]);

            // Because PIDC complements PID, the start value is always 0xFF and cancels the final
            // inversion. The result is therefore the XOR of LEN through the last DATA byte: LEN 1,
            // STATUS 0, DATA 0x05 gives 0x04. The last byte is skipped because it holds the
            // checksum itself.
            for (var idx = 3; idx < (b.Length - 1); idx++)
            {
                res ^= b[idx];
            }

            res ^= 0xFF;
            // The checksum is never 10; that value is sent as 9.
            return (byte)((res == 10) ? 9 : res);
        }
    }
}
