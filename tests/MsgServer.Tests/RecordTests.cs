using System;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using Proxy.Mono.Transport.MsgServer;
using Proxy.Mono.Transport.PrxNetClient;
using Xunit;
using Record = Proxy.Mono.Utility.PrxCom.Record;

namespace MsgServer.Tests
{
    public class RecordTests
    {
        /// <summary>
        /// The thumb byte is the first thumbprint byte, so CertError(8) and CertError(7) differ
        /// only there.
        /// </summary>
        static ProxyCertError CertError(byte thumb) => new ProxyCertError
        {
            Error = unchecked((int)0x800B0109),
            Action = (CertErrorAction)2,
            Cert = new ProxyEncodedCert
            {
                Encoding = 1,
                Name = "CN=host",
                NotBefore = new DateTime(2026, 1, 2, 3, 4, 5),
                NotAfter = new DateTime(2027, 1, 2, 3, 4, 5),
                Data = new byte[] { 1, 2, 3 },
                Thumbprint = new byte[] { thumb, 9 }
            }
        };

        [Fact]
        public void CertErrorRoundTripsThroughARecord()
        {
            Utility.GetCertErrorInfo(CertError(8), out Record record);
            var copy = new ProxyCertError { Cert = new ProxyEncodedCert() };
            // The current culture is saved so the finally block can restore it even if
            // SetCertErrorInfo throws, keeping other tests unaffected.
            var culture = CultureInfo.CurrentCulture;
            try
            {
                // read where the day comes before the month
                CultureInfo.CurrentCulture = new CultureInfo("en-GB");
                Utility.SetCertErrorInfo(copy, record);
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }

            // Strict equivalence requires every property, including both dates and the byte
            // arrays, to come back unchanged.
            Assert.Equivalent(CertError(8), copy, strict: true);
            Assert.True(Utility.IsEquivalentCertError(CertError(8), copy));
            Assert.False(Utility.IsEquivalentCertError(CertError(8), CertError(7)));
            // Comparing against null gives false rather than throwing.
            Assert.False(Utility.IsEquivalentCertError(CertError(8), null));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public async Task MessageKeepsIdTypeAndDataWithEitherHeader(bool useV2Header)
        {
            // The type built here is asserted below to read back as 0x10003.
            var message = new Message(0x1234, Message.MakeSlotCommand(Const.MSG_SLOT_DB, 3), new byte[] { 1, 2, 3 });
            var stream = new MemoryStream();
            message.Write(new BinaryWriter(stream), useV2Header);
            // Subtracting the three data bytes gives an 8-byte V1 header and a 16-byte V2 header:
            // 11 - 3 = 8 and 19 - 3 = 16.
            Assert.Equal(useV2Header ? 19 : 11, stream.Length);

            // The stream is rewound before each read, so the synchronous constructor and the async
            // ReadMessage parse the same bytes.
            stream.Position = 0;
            var read = new Message(new BinaryReader(stream), useV2Header);
            stream.Position = 0;
            var readAsync = await Message.ReadMessage(stream, useV2Header);
            foreach (var copy in new[] { read, readAsync })
            {
                Assert.Equal(message.ID, copy.ID);
                Assert.Equal(0x10003u, copy.Type);
                Assert.Equal(message.Data, copy.Data);
            }
        }

        [Fact]
        public async Task HeaderSmallerThanAHeaderIsRefused()
        {
            byte[] header = { 4, 0, 1, 0, 0, 0x80, 0, 0 }; // V1 header that says the message is 4 bytes long
            // A length of 4 is below the 8-byte V1 header. The synchronous reader throws, while
            // the async reader returns null.
            Assert.Throws<InvalidDataException>(() => new Message(new BinaryReader(new MemoryStream(header)), false));
            Assert.Null(await Message.ReadMessage(new MemoryStream(header), false));
        }
    }
}
