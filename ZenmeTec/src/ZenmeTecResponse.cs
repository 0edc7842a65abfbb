using System;

namespace ZenmeTec
{
    /// <summary>
    /// A parsed dongle reply under its older name; only the overall error flag lives here.
    /// </summary>
    public class QuatelinResponseData
    {
        /// <summary>
        /// True when the frame is malformed or carries a status other than SUCCESS.
        /// </summary>
        public bool InternalError { get; protected set; }
    }

    /// <summary>
    /// One dongle frame: SOF, PID, PIDC, LEN, STATUS, DATA (LEN bytes), CKS.
    /// </summary>
    public class ZenmeTecResponse : QuatelinResponseData
    {
        // A tracking payload is [device, n, diagnostic mask] followed by n samples of 53 bytes.
        private const int TRACKING_HEADER_SIZE = 3;
        private const int TRACKING_SAMPLE_SIZE = 53;

        public byte[] RawPacket { get; }
        public byte RawPackId { get; }
        public byte[] DataPack { get; }
        public STATUS_CODE StatusCode { get; }
        public int ExpectedPayloadSize { get; }
        public bool InvalidChecksum { get; }
        public bool InvalidPackIdIntegrity { get; }
        public bool InvalidPayloadSize { get; }

        public ZenmeTecResponse(byte[] rawPacket) : this(rawPacket, null)
        {
        }

        /// <summary>
        /// With an expected pack id, a reply carrying another id also fails the pack-id check.
        /// </summary>
        internal ZenmeTecResponse(byte[] rawPacket, byte? expectedPackId)
        {
            RawPacket = rawPacket;
            RawPackId = rawPacket.Length > 1 ? (byte)(rawPacket[1] & ZenmeTecProtocol.PACK_ID_MASK) : (byte)0;
            StatusCode = rawPacket.Length > 4 ? (STATUS_CODE)rawPacket[4] : STATUS_CODE.SUCCESS;
            bool wholeFrame = rawPacket.Length >= ZenmeTecProtocol.FRAME_OVERHEAD;
            DataPack = wholeFrame ? rawPacket[5..^1] : new byte[0];

            int declaredLength = rawPacket.Length > 3 ? rawPacket[3] : 0;
            // A tracking pack must hold all the samples it announces, since decoders index them unchecked.
            ExpectedPayloadSize = RawPackId == (byte)ZenmeTecProtocol.ActAndTrackData && DataPack.Length >= 2
                ? TRACKING_HEADER_SIZE + TRACKING_SAMPLE_SIZE * DataPack[1]
                : declaredLength;

            InvalidPayloadSize = !wholeFrame || rawPacket[0] != ZenmeTecProtocol.SOF
                || DataPack.Length != declaredLength || DataPack.Length != ExpectedPayloadSize;
            InvalidChecksum = !wholeFrame || rawPacket[^1] != ZenmeTecProtocol.Checksum(rawPacket);
            InvalidPackIdIntegrity = rawPacket.Length < 3 || rawPacket[2] != (byte)~rawPacket[1]
                || (expectedPackId.HasValue && RawPackId != expectedPackId.Value);
            InternalError = InvalidChecksum || InvalidPackIdIntegrity || InvalidPayloadSize || StatusCode != STATUS_CODE.SUCCESS;
        }
    }
}
