/*
 * Checks the frame rules of the protocol class directly, without the program running. It covers
 * reply validation, splitting a byte stream into frames, the linear interval mapping, and the
 * timeout of a request that never gets an answer. The two byte arrays are well-formed sample
 * frames shared by the first two tests. The last test opens the simulated dongle on COM3 and
 * closes it in every case.
 */
using System.Diagnostics;
using Xunit;
using ZenmeTec;

namespace EvteMex.Tests
{
    /// <summary>The wire rules the dongle jobs rest on (frames as protocol.md gives them).</summary>
    public class DongleProtocolTests
    {
        // Firmware reply 2.15: SOF, PID 0x81, PIDC, LEN 2, STATUS 0, DATA, CKS.
        static readonly byte[] FirmwareReply = { 0x55, 0x81, 0x7E, 0x02, 0x00, 0x02, 0x0F, 0x0F };
        // IMU calibration acknowledgement: STATUS 0x07.
        static readonly byte[] ImuAck = { 0x55, 0x86, 0x79, 0x01, 0x07, 0x00, 0x06 };

        [Fact]
        public void AReplyIsFaultyOnBadChecksumWrongPackIdOrErrorStatus()
        {
            var protocol = new ZenmeTecProtocol();
            // The second argument is the id that the reply must answer; with a matching id the
            // frame is accepted and its data bytes come back.
            ZenmeTecResponse good = protocol.ProcessResponseDataProtocol(FirmwareReply, 1);
            Assert.False(good.InternalError);
            Assert.Equal(new byte[] { 2, 15 }, good.DataPack);

            byte[] badChecksum = (byte[])FirmwareReply.Clone();
            // Flipping the lowest bit of the last byte spoils the checksum and nothing else.
            badChecksum[^1] ^= 0x01;
            ZenmeTecResponse checksum = protocol.ProcessResponseDataProtocol(badChecksum, 1);
            Assert.True(checksum.InvalidChecksum);
            Assert.True(checksum.InternalError);

            // The same valid frame, checked against another expected id, is faulty.
            Assert.True(protocol.ProcessResponseDataProtocol(FirmwareReply, 2).InternalError);
            byte[] badIntegrity = (byte[])FirmwareReply.Clone();
            // Changing the third byte breaks its pairing with the pack id, and the response
            // constructor alone detects it.
            badIntegrity[2] = 0x00;
            Assert.True(new ZenmeTecResponse(badIntegrity).InvalidPackIdIntegrity);

            ZenmeTecResponse status = protocol.ProcessResponseDataProtocol(ImuAck, 6);
            Assert.False(status.InvalidChecksum);
            Assert.Equal(7, (int)status.StatusCode);
            // A correct checksum with a nonzero status still counts as an internal error.
            Assert.True(status.InternalError);
        }

        [Fact]
        public void FramesPackedIntoOneChunkAndSplitAcrossChunksAreSeparated()
        {
            var protocol = new ZenmeTecProtocol();
            // One chunk holds two whole frames plus the first three bytes of a third. The protocol
            // object keeps the partial bytes between calls, so the second call completes that
            // frame.
            byte[] chunk = FirmwareReply.Concat(ImuAck).Concat(FirmwareReply.Take(3)).ToArray();

            List<byte[]> first = protocol.SplitResponses(chunk);
            List<byte[]> second = protocol.SplitResponses(FirmwareReply.Skip(3).ToArray());

            Assert.Equal(new[] { FirmwareReply, ImuAck }, first);
            Assert.Equal(new[] { FirmwareReply }, second);
        }

        [Fact]
        public void AZeroWidthRangeMapsToTheLowerTarget()
        {
            // With the empty source range 0..0, any value maps to the lower target, 3. The second
            // line checks the ordinary linear case: 0.5 in 0..1 maps to 127.5 in 0..255.
            Assert.Equal(3f, ZenmeTecProtocol.Map2Interval(5f, 0f, 0f, 3f, 9f));
            Assert.Equal(127.5f, ZenmeTecProtocol.Map2Interval(0.5f, 0f, 1f, 0f, 255f));
        }

        [Fact]
        public async Task AReplyThatNeverComesEndsTheWaitAtItsTimeout()
        {
            var dongle = new Dongle();
            await dongle.Open("COM3", DongleType.USB);
            try
            {
                // The tracking-algorithm request has no reply.
                byte[] request = new ZenmeTecProtocol().RequestTrackingAlgo(TRACKING_ALGO_MODE.remote, TRACK_DATA_SELECTION.BOTH);
                var clock = Stopwatch.StartNew();
                List<byte[]> replies = await dongle.WritePackAndWaitResponseAsync("NoReply", request, 1, 1000, 300);
                Assert.Empty(replies);
                // The elapsed time must be at least 250 ms, so the wait did not return at once,
                // and below 3000 ms, so it did end.
                Assert.InRange(clock.ElapsedMilliseconds, 250, 3000);
            }
            finally
            {
                // The port is closed even when an assertion fails, so later tests can open COM3
                // again.
                dongle.Close();
            }
        }
    }
}
