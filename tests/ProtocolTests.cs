/*
 * Tests briveDorAPI_v2 on bytes alone, with no controller: the ASCII frames it builds for GET and
 * SET, and how ParseReceivedData splits, reassembles and filters incoming text into ParamSets. A
 * single api instance per test carries any partial reply from one Parse call to the next, which
 * the reassembly test relies on. Also checked are the CRC16 on firmware update frames and the
 * arithmetic of range-limited values.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using briveDor;
using briveDor.CRC;
using briveDor.Parameters;
using Xunit;

namespace fenteVex.Tests
{
    /// <summary>
    /// briveDorAPI_v2's command frames and its parsing of received bytes into parameter sets.
    /// </summary>
    public class ProtocolTests
    {
        /// <summary>
        /// Held per test instance, so a partial reply left by one Parse call is completed by the
        /// next call in the same test.
        /// </summary>
        private readonly briveDorAPI_v2 api = new briveDorAPI_v2();

        private List<ParamSet> Parse(string received)
        {
            return api.ParseReceivedData(Encoding.ASCII.GetBytes(received));
        }

        [Fact]
        public void EverySetIsFramedAndItsReplyParsesBackToTheSameText()
        {
            Assert.Equal("$GET,VOLTAGE\n", Encoding.ASCII.GetString(api.CreateGetParamSetCmd(ParamSetName.VOLTAGE)));
            Assert.Equal("$GET,PORTCONF,3\n", Encoding.ASCII.GetString(api.CreateGetPortConfigurationParamSetCmd(Channel.CH3)));
            Assert.Equal("$SET,DEFAULT\n", Encoding.ASCII.GetString(api.CreateSetParamSetCmd(new DefaultParamSet())));

            // The controller answers a GET with the text a SET writes
            string[] replies =
            {
                "MODE,CONFIG", "TRSERIAL,100234", "STSERIAL,999999", "PORTCONF,6,100,1800,2000,2200,3600", "MULTITAP,300,150,CALIBRATE",
                "ASSIGNMENT,PROP_FR,PROP_LR,MODE,SIPNPUFF,NONE,SAFETYSW", "SIPNPUFF,ENABLED,DISABLED,5000,300,1000,10000,3000,0",
                "MASSIGNMENT,MUPDOWN,MLEFTRIGHT,NONE,NONE,NONE,MCLICK", "LINKEDLR,ENABLED", "DAC,0,2500", "FWVER,4,6", "HWVER,2,1",
                "MINUTES,1234", "NAME,i-Drive", "VOLTAGE,13200", "BEEP,DISABLED", "MAPPED,-10000,2500,ENABLED,DISABLED", "OUTPUT,PW",
                "SPEED,7500", "TETHER,ENABLED",
            };
            foreach (string reply in replies)
            {
                // Each reply parses to exactly one set, and building a SET from it gives back the
                // same text after "$SET,", so reading and writing agree field for field.
                ParamSet set = Assert.Single(Parse("$" + reply + "\n"));
                Assert.Equal("$SET," + reply + "\n", Encoding.ASCII.GetString(api.CreateSetParamSetCmd(set)));
            }
            // DOUBLETAP is read as a MultiTapParamSet and written back under the name MULTITAP.
            Assert.Equal("MULTITAP,450,200,ENABLED", Assert.IsType<MultiTapParamSet>(Assert.Single(Parse("$DOUBLETAP,450,200,ENABLED\n"))).ToString());
        }

        [Fact]
        public void RepliesAreReassembledAndWhatDoesNotParseIsDropped()
        {
            // One reply split over two buffers; two in one buffer after noise
            Assert.Null(Parse("$VOLT"));
            Assert.Equal("VOLTAGE,12000", Assert.Single(Parse("AGE,12000\n")).ToString());
            Assert.Equal(new[] { SimpleResponseType.ACK, SimpleResponseType.NACK },
                Parse("\n\0x$ACK\n$NACK\n").Cast<SimpleParamSet>().Select(p => p.Type));

            // Cut short by a new '$', longer than 256, unknown names, send-only names, bad values: dropped
            Assert.Equal("MODE,RUN", Assert.Single(Parse("$VOLTAGE,12$FOO,1\n$PING\n$MODE,RUN\n")).ToString());
            // Nothing in this buffer parses, so null is returned: an over-long line, names the app
            // only sends, and an invalid MODE value.
            Assert.Null(Parse("$NAME," + new string('A', 300) + "\n$FWU,4,1234\n$FWB,1\n$DEFAULT,1\n$MODE,FAST\n"));

            SensorVoltagesParamSet raw = Assert.IsType<SensorVoltagesParamSet>(Assert.Single(Parse("$RAW,2010,0,12000,2000,DISCONNECTED,OUTRANGE\n")));
            Assert.Equal(SensorVoltageState.DISCONNECTED, raw.SensorVoltages[4].State);
            // A sensor voltage converts to int as its reading, and the fifth value keeps its state
            // instead of a number.
            Assert.Equal(2010, (int)raw.SensorVoltages[0]);
            Assert.Equal("RAW,2010,0,12000,2000,DISCONNECTED,OUTRANGE", raw.ToString());
        }

        [Fact]
        public void FirmwareUpdateHeaderAndBlocksCarryTheirCrc()
        {
            // 0x29B1 is the CRC-16/CCITT-FALSE check value for "123456789".
            Assert.Equal(0x29B1, CRC16.Compute(Encoding.ASCII.GetBytes("123456789"), 0, 9));

            byte[] image = Enumerable.Range(0, 1024).Select(i => (byte)(i * 7)).ToArray();
            // The header frame carries the block count, 1024 bytes at 512 per block giving 2, and
            // the CRC of the whole image.
            Assert.Equal("$SET,FWU,2," + CRC16.Compute(image, 0, 1024) + "\n",
                Encoding.ASCII.GetString(api.CreateSetParamSetCmd(new FirmwareUpdateParamSet(image))));

            byte[] block = api.CreateSetParamSetCmd(new FirmwareBlockParamSet(image, 1));
            ushort crc = CRC16.Compute(image, 512, 512);
            Assert.Equal("$FWB", Encoding.ASCII.GetString(block, 0, 4));
            // Block 1 is numbered in two bytes, high byte first, and carries image bytes 512 to
            // 1023.
            Assert.Equal(new byte[] { 0, 1 }, block.Skip(4).Take(2));
            Assert.Equal(image.Skip(512), block.Skip(6).Take(512));
            // The block's CRC follows its data, high byte first, and a newline ends the 521-byte
            // frame.
            Assert.Equal(new[] { (byte)(crc >> 8), (byte)crc, (byte)'\n' }, block.Skip(518));
        }

        [Fact]
        public void RangeValuesAddAndSubtractIntoNewValues()
        {
            LimitedRangeInt a = new Percentage(30), b = new Percentage(20);
            LimitedRangeInt sum = a + b, difference = a - b, more = a + 5;
            // Operators return new values and leave a and b at 30 and 20; an int operand adds as a
            // plain number.
            Assert.Equal(new[] { 50, 10, 35, 30, 20 }, new int[] { sum, difference, more, a, b });
            Assert.IsType<Percentage>(sum);
        }
    }
}
