using System.Collections.Generic;
using System.Linq;
using System.Text;
using LibSelravan;
using Xunit;

namespace Selravan.Tests
{
    public class DominaPlusTests
    {
        /// <summary>
        /// Builds a frame with no records; the result carries the checksum and EOT, so it can go
        /// straight to the parser.
        /// </summary>
        private static byte[] frame(string command, params string[] parameters)
        {
            return new DominaPlusMessage(new DominaPlusCommand(command), parameters.Select(p => new DominaPlusParameter(p)).ToList(), new List<DominaPlusRecord>()).toByteArray();
        }

        /// <summary>
        /// The first record of the only reply, field by field.
        /// </summary>
        private static string[] replyFields(List<byte[]> replies)
        {
            Assert.Single(replies);
            DominaPlusMessage reply = SelravanAVEParser.extractDominaPlusMessageFromRawBytes(replies[0]);
            Assert.Equal("htl", Encoding.ASCII.GetString(reply.getCommand().toByteArray()));
            return reply.getRecords()[0].getFieldList().Select(f => Encoding.ASCII.GetString(f)).ToArray();
        }

        [Fact]
        public void MessageSerializedIsReadBackWithItsChecksum()
        {
            DominaPlusRecord record = new DominaPlusRecord();
            record.addField("8000");
            record.addField("12 31-12-2026");
            DominaPlusRecord secondRecord = new DominaPlusRecord();
            secondRecord.addField("2");
            secondRecord.addField("3");
            DominaPlusMessage message = new DominaPlusMessage(new DominaPlusCommand("htl"), new List<DominaPlusParameter> { new DominaPlusParameter("ECR"), new DominaPlusParameter("00") }, new List<DominaPlusRecord> { record, secondRecord });

            byte[] bytes = message.toByteArray();

            // Layout: STX, command, GS before each parameter, RS before each record, GS between
            // fields, ETX. The last three bytes are the checksum and EOT.
            Assert.Equal("\u0002htl\u001dECR\u001d00\u001e8000\u001d12 31-12-2026\u001e2\u001d3\u0003", Encoding.ASCII.GetString(bytes, 0, bytes.Length - 3));
            // XOR of every byte from STX through ETX. The checksum is 0xFF minus it, in two
            // upper-case hex digits: an XOR of 0x3A is written "C5".
            int xor = bytes.Take(bytes.Length - 3).Aggregate(0, (a, b) => a ^ b);
            Assert.Equal((0xFF - xor).ToString("X2"), Encoding.ASCII.GetString(bytes, bytes.Length - 3, 2));
            Assert.Equal(0x04, bytes[bytes.Length - 1]);

            // Reading back must keep the record and field boundaries, not only the text.
            DominaPlusMessage back = SelravanAVEParser.extractDominaPlusMessageFromRawBytes(bytes);
            Assert.Equal(new[] { "ECR", "00" }, back.getParameters().Select(p => Encoding.ASCII.GetString(p.toByteArray())));
            Assert.Equal(new[] { "8000|12 31-12-2026", "2|3" }, back.getRecords().Select(r => string.Join("|", r.getFieldList().Select(f => Encoding.ASCII.GetString(f)))));
        }

        [Fact]
        public void FrameWithoutStxOrEotIsRefused()
        {
            byte[] bytes = frame("HTL", "LK", "00");

            // Without the trailing EOT, or without the leading STX, the parser returns null rather
            // than a partial message.
            Assert.Null(SelravanAVEParser.extractDominaPlusMessageFromRawBytes(bytes.Take(bytes.Length - 1).ToArray()));
            Assert.Null(SelravanAVEParser.extractDominaPlusMessageFromRawBytes(bytes.Skip(1).ToArray()));
        }

        [Fact]
        public void SessionLockAndUnlockAnswerOnceThenRefuse()
        {
            // The lock status is static and shared by every test. It is cleared before and, in
            // finally, after, so a failed assertion cannot leave the session locked.
            SelravanAVEParser.resetSessionLockedStatus();
            try
            {
                // A write (WC) before any lock is refused with ERROR and a reason field.
                Assert.Equal(new[] { "ERROR", "Resource needs to be locked first" }, replyFields(SelravanAVEParser.manageDominaPlusMessage(frame("HTL", "WC", "00"), null)));

                Assert.Equal(new[] { "OK" }, replyFields(SelravanAVEParser.manageDominaPlusMessage(frame("HTL", "LK", "00"), null)));
                Assert.True(SelravanAVEParser.getSessionLockedStatus());
                // A second LK while the session is locked answers BUSY, not OK.
                Assert.Equal(new[] { "BUSY" }, replyFields(SelravanAVEParser.manageDominaPlusMessage(frame("HTL", "LK", "00"), null)));

                Assert.Equal(new[] { "OK" }, replyFields(SelravanAVEParser.manageDominaPlusMessage(frame("HTL", "UK", "00"), null)));
                Assert.False(SelravanAVEParser.getSessionLockedStatus());
                // Unlocking a session that is not locked answers BAD.
                Assert.Equal(new[] { "BAD" }, replyFields(SelravanAVEParser.manageDominaPlusMessage(frame("HTL", "UK", "00"), null)));
            }
            finally
            {
                SelravanAVEParser.resetSessionLockedStatus();
            }
        }

        [Fact]
        public void HotelRequestWithOneParameterGetsNoReply()
        {
            // LK without its second parameter yields an empty list: no reply at all, not an error
            // frame.
            Assert.Empty(SelravanAVEParser.manageDominaPlusMessage(frame("HTL", "LK"), null));
        }

        [Fact]
        public void AveBusDiagnosticRequestIsEchoedAndAnsweredWithVersion24()
        {
            // Mode 3, length 8, lock address 1, master 0x10, type 11 (lock HA), control bits 0.
            byte[] request = Encoding.ASCII.GetBytes("\u0002ABM\u001d18070110B0000000\u0003");
            // The CRC covers the bytes from STX through ETX. EOT is appended after it, as
            // toByteArray lays out a frame.
            byte[] crc = SelravanAVEParser.buildCRCDominaPlus(request, request.Length);
            request = request.Concat(crc).Concat(new byte[] { 0x04 }).ToArray();

            List<byte[]> replies = SelravanAVEParser.manageDominaPlusMessage(request, null);

            // First the request is echoed back, then the report. Both use the lower-case command
            // with an added "1" parameter.
            Assert.Equal(2, replies.Count);
            Assert.StartsWith("\u0002abm\u001d1\u001d18070110B0000000\u0003", Encoding.ASCII.GetString(replies[0]));
            // Report: mode 3, length 11, master, lock, control/type, then data 01 00 00 00 and version 24 (0x18).
            Assert.StartsWith("\u0002abm\u001d1\u001d180B10010B0100000018", Encoding.ASCII.GetString(replies[1]));
        }

        [Fact]
        public void AveBusRequestForAnotherLockGetsOnlyTheEcho()
        {
            // Same request as the diagnostic test except for the lock address byte ("02" instead
            // of "01").
            byte[] request = Encoding.ASCII.GetBytes("\u0002ABM\u001d18070210B0000000\u0003");
            request = request.Concat(SelravanAVEParser.buildCRCDominaPlus(request, request.Length)).Concat(new byte[] { 0x04 }).ToArray();

            Assert.Single(SelravanAVEParser.manageDominaPlusMessage(request, null));
        }

        [Fact]
        public void Ccitt8OfTheCheckString()
        {
            // "123456789" is the customary check input for CRC routines, so any change to the
            // table or the steps shows up here.
            Assert.Equal(0xF4, SelravanCRCGenerator.CCITT8(Encoding.ASCII.GetBytes("123456789").ToList()));
        }
    }
}
