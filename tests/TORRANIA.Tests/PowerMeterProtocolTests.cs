/*
 * Tests PowerMeterProtocol frame building and byte-at-a-time parsing: Protocol_wr output is
 * compared with fixed frames, and Protcol_Parser_P returns 0 for each byte until a valid frame
 * ends, then the frame's command code.
 */
using Xunit;

namespace TORRANIA.Tests
{
    public class PowerMeterProtocolTests
    {
        // SetCH1NumberCmd's frame: SetNumber (0x1214) with [CH1, channel 5].
        private static byte[] SetNumberFrame()
        {
            byte[] tx = new byte[255];
            int count = new PowerMeterProtocol().Protocol_wr(tx, PowerMeterProtocol.SetNumber, new byte[] { 0x01, 0x05 }, 2, PowerMeterProtocol.ID);
            // Slicing to the returned count means the comparison checks the frame's length as well
            // as its bytes.
            return tx[..count];
        }

        [Fact]
        public void Protocol_wr_builds_frames_with_and_without_data()
        {
            Assert.Equal(new byte[] { 0x3C, 0x01, 0x07, 0x12, 0x14, 0x01, 0x05, 0x90, 0x3E }, SetNumberFrame());

            // ConnectCmd's form: no data, and the same frame again on the same instance.
            PowerMeterProtocol protocol = new PowerMeterProtocol();
            byte[] expected = { 0x3C, 0x01, 0x05, 0x01, 0xAA, 0x13, 0x3E };
            // Two calls on one instance must give the same frame, so building leaves nothing that
            // alters the next build.
            for (int call = 0; call < 2; call++)
            {
                byte[] tx = new byte[255];
                Assert.Equal(7, protocol.Protocol_wr(tx, PowerMeterProtocol.GetModuleInfomation));
                Assert.Equal(expected, tx[..7]);
            }
        }

        private static int[] Feed(PowerMeterProtocol parser, byte[] bytes, byte id)
        {
            int[] codes = new int[bytes.Length];
            for (int i = 0; i < bytes.Length; i++)
            {
                codes[i] = parser.Protcol_Parser_P(bytes[i], id);
            }
            return codes;
        }

        [Fact]
        public void Protcol_Parser_P_reads_a_split_frame_and_drops_bad_ones()
        {
            byte[] frame = SetNumberFrame();
            PowerMeterProtocol parser = new PowerMeterProtocol();

            // Splitting after four bytes checks that the parser keeps a partial frame across
            // calls.
            int[] first = Feed(parser, frame[..4], PowerMeterProtocol.ID);
            int[] rest = Feed(parser, frame[4..], PowerMeterProtocol.ID);
            Assert.All(first, code => Assert.Equal(0, code));
            Assert.All(rest[..^1], code => Assert.Equal(0, code));
            Assert.Equal(PowerMeterProtocol.SetNumber, rest[^1]);

            byte[] spoiled = (byte[])frame.Clone();
            // Flipping one bit in one frame byte must make every byte return 0.
            spoiled[6] ^= 0x01;
            Assert.All(Feed(parser, spoiled, PowerMeterProtocol.ID), code => Assert.Equal(0, code));
            // A valid frame sent with an id other than PowerMeterProtocol.ID is ignored too.
            Assert.All(Feed(parser, frame, 2), code => Assert.Equal(0, code));

            // A good frame still parses after the two rejected ones, so a bad frame does not leave
            // the parser stuck.
            Assert.Equal(PowerMeterProtocol.SetNumber, Feed(parser, frame, PowerMeterProtocol.ID)[^1]);
        }
    }
}
