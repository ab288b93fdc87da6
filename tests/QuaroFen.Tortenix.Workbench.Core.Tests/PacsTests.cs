using System;
using QuaroFen.Tortenix.Workbench.Core.Pacs;
using QuaroFen.Tortenix.Workbench.Core.Pacs.Formats;
using Xunit;

namespace QuaroFen.Tortenix.Workbench.Core.Tests
{
    public class PacsTests
    {
        // Streams worked out by hand: a header byte holding the count of alignment bits, then the
        // format's bits (parity included) MSB-first, then the alignment zeros.
        [Fact]
        public void EachFormatSerializesToItsStreamAndBack()
        {
            // H10301, FC A5 CN 0001: 0 10100101 0000000000000001 0, 6 alignment bits.
            var h10301 = new H10301Serializer();
            Assert.Equal(new byte[] { 0x06, 0x52, 0x80, 0x00, 0x80 }, h10301.Serialize((0xA5, 1)));
            Assert.Equal(((byte)0xA5, (ushort)1), h10301.Deserialize(new byte[] { 0x06, 0x52, 0x80, 0x00, 0x80 }));

            // H10302, the largest card number: even parity 0 over 18 ones, then 35 ones, odd parity 1.
            var h10302 = new H10302Serializer();
            Assert.Equal(new byte[] { 0x03, 0x7F, 0xFF, 0xFF, 0xFF, 0xF8 }, h10302.Serialize(0x7FFFFFFFFUL));

            // Corporate 1000 35 bits, the largest fields: overall odd parity 1, even parity 0, 32 ones, odd parity 0.
            var c35 = new Corporate1000_35BitsSerializer();
            Assert.Equal(new byte[] { 0x05, 0xBF, 0xFF, 0xFF, 0xFF, 0xC0 }, c35.Serialize((0xFFF, 0xFFFFF)));

            // Corporate 1000 48 bits, zero fields: only the trailing odd parity bit is set; no alignment.
            var c48 = new Corporate1000_48BitsSerializer();
            Assert.Equal(new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x01 }, c48.Serialize((0, 0)));

            foreach (var value in new (byte, ushort)[] { (0, 0), (1, 2), (0xFF, 0xFFFF), (0x5A, 0x1234) })
            {
                Assert.Equal(value, h10301.Deserialize(h10301.Serialize(value)));
            }

            foreach (var value in new[] { 0UL, 1UL, 0x123456789UL, 0x7FFFFFFFFUL })
            {
                Assert.Equal(value, h10302.Deserialize(h10302.Serialize(value)));
            }

            foreach (var value in new (ushort, uint)[] { (0, 0), (1, 1), (0xFFF, 0xFFFFF), (0xABC, 0x12345) })
            {
                Assert.Equal(value, c35.Deserialize(c35.Serialize(value)));
            }

            foreach (var value in new (uint, uint)[] { (0, 0), (1, 1), (0x3FFFFF, 0x7FFFFF), (0x2ABCDE, 0x123456) })
            {
                Assert.Equal(value, c48.Deserialize(c48.Serialize(value)));
            }
        }

        [Fact]
        public void CorruptStreamsAreRejected()
        {
            // The leading even parity bit flipped.
            Assert.Throws<PacsFormatException>(() => new H10301Serializer().Deserialize(new byte[] { 0x06, 0xD2, 0x80, 0x00, 0x80 }));
            // The trailing odd parity bit flipped.
            Assert.Throws<PacsFormatException>(() => new H10301Serializer().Deserialize(new byte[] { 0x06, 0x52, 0x80, 0x00, 0xC0 }));
            // The overall parity bit of the 35-bit format flipped.
            Assert.Throws<PacsFormatException>(() => new Corporate1000_35BitsSerializer().Deserialize(new byte[] { 0x05, 0x3F, 0xFF, 0xFF, 0xFF, 0xC0 }));
            // A 26-bit stream given to the 37-bit and 48-bit formats.
            Assert.Throws<PacsFormatException>(() => new H10302Serializer().Deserialize(new byte[] { 0x06, 0x52, 0x80, 0x00, 0x80 }));
            Assert.Throws<PacsFormatException>(() => new Corporate1000_48BitsSerializer().Deserialize(new byte[] { 0x06, 0x52, 0x80, 0x00, 0x80 }));
        }

        [Fact]
        public void ValuesPastTheirFieldAreRefused()
        {
            Assert.Throws<InvalidOperationException>(() => new H10302Serializer().Serialize(0x800000000UL));
            Assert.Throws<InvalidOperationException>(() => new Corporate1000_35BitsSerializer().Serialize((0x1000, 0)));
            Assert.Throws<InvalidOperationException>(() => new Corporate1000_35BitsSerializer().Serialize((0, 0x100000)));
            Assert.Throws<InvalidOperationException>(() => new Corporate1000_48BitsSerializer().Serialize((0x400000, 0)));
            Assert.Throws<InvalidOperationException>(() => new Corporate1000_48BitsSerializer().Serialize((0, 0x800000)));
        }
    }
}
