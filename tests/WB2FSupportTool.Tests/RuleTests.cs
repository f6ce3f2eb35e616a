/*
 * Calls the Scanner's protocol code directly, much of it private and reached through the App
 * reflection helpers. It covers frame building with checksum, parsing of g and COMGET replies, the
 * ordering of queued writes, and the READ table argument. FeedReply sets the receive state and the
 * expected address and length, then calls PutReceiveData.
 */
using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using System.Text;
using WB2FSupportTool;
using Xunit;

namespace WB2FSupportTool.Tests
{
    /// <summary>
    /// The Scanner's protocol rules: frames, checksum, replies, write order, READ argument.
    /// Run with the link closed, so the worker thread does not take part.
    /// </summary>
    public class RuleTests : AppTest
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test starts with the link closed.
        /// </summary>
        public RuleTests()
        {
            App.Disconnect();
        }

        private static string Ascii(byte[] b)
        {
            return Encoding.ASCII.GetString(b);
        }

        /// <summary>
        /// The checksum is the two's complement of the byte sum's low byte, as two hex digits. For
        /// "^ver 03" the sum is 558, 558 % 256 = 46, and 256 - 46 = 210 = D2. The outer % 256 turns
        /// a low byte of 0 into 00 rather than 100.
        /// </summary>
        private static string Sum(string s)
        {
            int sum = Encoding.ASCII.GetBytes(s).Sum(b => (int)b);
            return ((256 - sum % 256) % 256).ToString("X2");
        }

        [Fact]
        public void MakeSendCommandFrames()
        {
            Scanner s = Program.scanner;
            byte[] arg = Encoding.ASCII.GetBytes(" 03");
            Scanner.SendCmdT c = s.MakeSendCommand((int)Const.CMD.VER, new byte[] { 0x5E, 0, 0, 0 }, new byte[] { 0x0D, 0x0A, 0, 0 }, arg, true);
            Assert.Equal("^ver 03D2\r\n", Ascii(c.data));
            Assert.Equal(1000, c.timeout);
            Assert.Equal(1, c.retrycount);
            c = s.MakeSendCommand((int)Const.CMD.SHOT, new byte[] { 2, 0x40, 0, 5 }, new byte[] { 3, 0, 4, 0 }, null, true);
            // The expected frame keeps prefix and suffix bytes only up to the first zero, so the 5
            // and the 4 are not sent; the checksum covers prefix and command.
            Assert.Equal("\x02@sshot" + Sum("\x02@sshot") + "\x03", Ascii(c.data));
            c = s.MakeSendCommand((int)Const.CMD.VER, null, null, arg, false);
            Assert.Equal("ver 03", Ascii(c.data));
            // An unknown command id gives no data.
            Assert.Null(s.MakeSendCommand(999, true, true, null, false).data);
        }

        private static bool FeedReply(string reply, int addr, int len)
        {
            Scanner s = Program.scanner;
            byte[] b = Encoding.ASCII.GetBytes(reply);
            // All of this state is set before PutReceiveData, which reads it. Clearing the queued
            // g parameters leaves no earlier request behind.
            Buffer.BlockCopy(b, 0, (byte[])App.Get(s, "recvbuf"), 0, b.Length);
            App.Set(s, "_recv_bytecnt", b.Length);
            App.Set(s, "m_progresscancel", false);
            App.Set(s, "currentCmd", new Scanner.SendCmdT { id = (int)Const.CMD.GCMD });
            App.Call(App.Get(s, "queueGcommandParam"), "Clear");
            object g = App.Get(s, "gCommandInfo");
            App.Set(g, "addr", addr);
            App.Set(g, "len", len);
            return (bool)App.Call(s, "PutReceiveData");
        }

        /// <summary>
        /// The cases are a one-byte 'x' reply, a four-byte 'b' reply, a reply naming another
        /// address, a reply shorter than the expected length, a count of 04 with only two bytes,
        /// and a non-hex digit; only the first two are stored.
        /// </summary>
        [Theory]
        [InlineData("^g0B00x7F\r\n", 0x0B00, 1, "7F")]
        [InlineData("^g0400b040A0B0C0D\r\n", 0x0400, 4, "0A0B0C0D")]
        [InlineData("^g0B01x55\r\n", 0x0B02, 1, "")]
        [InlineData("^g0410b040A0B0C0D\r\n", 0x0410, 8, "")]
        [InlineData("^g0418b040A0B\r\n", 0x0418, 4, "")]
        [InlineData("^g0420b040A0B0C0G\r\n", 0x0420, 4, "")]
        public void GReplyStoredOnlyWhenItMatches(string reply, int addr, int len, string stored)
        {
            Program.settingData.Clear();
            FeedReply(reply, addr, len);
            int n = stored.Length / 2;
            for (int i = 0; i < Math.Max(n, len); i++)
            {
                Assert.Equal(i < n, Program.settingData.isReceive(addr + i));
                if (i < n)
                {
                    Assert.Equal(Convert.ToByte(stored.Substring(2 * i, 2), 16), Program.settingData.GetSettingData(addr + i));
                }
            }
            // 0x0B01 is the address that the mismatched reply names, and it must not be stored
            // either.
            Assert.False(Program.settingData.isReceive(0x0B01));
        }

        [Fact]
        public void ComgetParseFindsSeventeenFields()
        {
            Scanner s = Program.scanner;
            // Text before '^' is skipped, hex case does not matter, and the four '/' groups give 5
            // + 4 + 4 + 4 = 17 bytes.
            byte[] r = s.ComgetParse(Encoding.ASCII.GetBytes("xx^0A,01,02,00,01/00,01,00,00/5E,00,00,00/0d,0A,00,00\r\n"));
            Assert.Equal(new byte[] { 10, 1, 2, 0, 1, 0, 1, 0, 0, 0x5E, 0, 0, 0, 0x0D, 0x0A, 0, 0 }, r);
            Assert.Null(s.ComgetParse(Encoding.ASCII.GetBytes("^03,05,00,00,00/00,01,00,00/5E,00,00,00/0D,0A,00,00\r\n")));
            // Sixteen fields, with the last group one short, give null.
            Assert.Null(s.ComgetParse(Encoding.ASCII.GetBytes("^03,01,00,00,00/00,01,00,00/5E,00,00,00/0D,0A,00\r\n")));
        }

        /// <summary>
        /// 0B80 and 0B81 move ahead of the rest in their own order while the others keep theirs. In
        /// these cases bReread is set exactly when 0B81 is in the list.
        /// </summary>
        [Theory]
        [InlineData("0302,0B00,0B80,0B81", "0B80,0B81,0302,0B00", true)]
        [InlineData("0213,0302,2104", "0213,0302,2104", false)]
        [InlineData("0B81,2104", "0B81,2104", true)]
        public void WriteOrderPutsSensorBeforeOutputPrefix(string addrs, string order, bool reread)
        {
            Scanner s = Program.scanner;
            IList list = (IList)App.Get(s, "listScommandParam");
            Type t = typeof(Scanner).GetNestedType("sCommandParam", BindingFlags.NonPublic);
            list.Clear();
            foreach (string a in addrs.Split(','))
            {
                object p = Activator.CreateInstance(t, true);
                App.Set(p, "addr", Convert.ToInt32(a, 16));
                App.Set(p, "data", new byte[] { 1 });
                list.Add(p);
            }
            // Reset first so the assertion reflects only this call; the list is cleared at the end
            // because Program.scanner is shared.
            Program.bReread = false;
            App.Call(s, "FixSequencelistCollect");
            Assert.Equal(order, string.Join(",", list.Cast<object>().Select(p => ((int)App.Get(p, "addr")).ToString("X4"))));
            Assert.Equal(reread, Program.bReread);
            list.Clear();
        }

        [Fact]
        public void ReadArgumentSetsReadTable()
        {
            Scanner s = Program.scanner;
            s.SendCommand((int)Const.CMD.READ, Encoding.ASCII.GetBytes(" 03"));
            Assert.Equal(3, Program.ReadParamNum);
            // A non-numeric argument leaves the table unchanged, and so does READ2.
            s.SendCommand((int)Const.CMD.READ, Encoding.ASCII.GetBytes("ab"));
            Assert.Equal(3, Program.ReadParamNum);
            s.SendCommand((int)Const.CMD.READ2, Encoding.ASCII.GetBytes(" 05"));
            Assert.Equal(3, Program.ReadParamNum);
            // With no argument, the table comes from setting 0x0220, and it is -1 while that
            // setting has not been received.
            Program.settingData.Clear();
            s.SendCommand((int)Const.CMD.READ, null);
            Assert.Equal(-1, Program.ReadParamNum);
            Program.settingData.SetSettingData(0x0220, 6);
            s.SendCommand((int)Const.CMD.TRGSTART, null);
            Assert.Equal(6, Program.ReadParamNum);
        }
    }
}
