/*
 * Tests the client side of the engine protocol: packing records into byte packets and parsing them
 * back, and reading controls, item lists, texts and message box fields at their offsets. Other
 * tests cover the symmetric packet crypt and the TCP framing. Exchange plays the engine on a
 * loopback port in its own thread, so both the bytes Connect sends and the answer it returns can
 * be checked. The remaining tests cover the idle timer, the error log and two Exec helpers,
 * reaching private members by reflection where needed.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using Fenmero.Connect;
using Fenmero.MemOp;
using Fenmero.Structs;
using Xunit;

namespace Quararix.Tests
{
    /// <summary>The client side of the engine protocol: struct packing and parsing, the packet crypt and framing.</summary>
    public class ProtocolTests
    {
        /// <summary>
        /// ASCII bytes; embedded "\0" characters act as string terminators in the packets.
        /// </summary>
        static byte[] Ansi(string s) { return Encoding.ASCII.GetBytes(s); }

        [Fact]
        public void ProtoFldRoundTripKeepsEveryFieldAtItsOffset()
        {
            // Every field gets a distinct value, so a field packed or read at the wrong offset
            // shows up as a mismatch.
            var p = new ProtoFld
            {
                nOpCode = 0x01020304, dwDlgID = 0xA0B0C0D0, nCtrlCurr = 11, nCtrlPrev = 12, nCtrlNext = 13, nDirection = 14,
                nUnionVar = 15, nExecCmd = 16, nExecItems = 17, nOffsetFuncKey = 18, nOffsetComEvent = 19, nOffsetControls = 20,
                nControls = 21, nOffsetFonts = 22, nFonts = 23, nOffsetColors = 24, nColors = 25, nOffsetGridCtrl = 26,
                nGridRows = 27, nMenuCmd = 28, nMenuItems = 29, nOffsetTexts = 30
            };
            byte[] b = p.ToByte();
            // The proto is 80 bytes and begins with its own size as an Int16. nOpCode sits at 2,
            // nUnionVar at 18 and nOffsetTexts in the last four bytes at 76.
            Assert.Equal(80, b.Length);
            Assert.Equal(80, BitConverter.ToInt16(b, 0));
            Assert.Equal(0x01020304, BitConverter.ToInt32(b, 2));
            Assert.Equal(15, BitConverter.ToInt32(b, 18));
            Assert.Equal(30, BitConverter.ToInt32(b, 76));
            var q = new PackStruct().ParseResult(b);
            Assert.Equal(new object[] { p.nOpCode, p.dwDlgID, p.nCtrlCurr, p.nCtrlPrev, p.nCtrlNext, p.nDirection, p.nUnionVar,
                p.nExecCmd, p.nExecItems, p.nOffsetFuncKey, p.nOffsetComEvent, p.nOffsetControls, p.nControls, p.nOffsetFonts,
                p.nFonts, p.nOffsetColors, p.nColors, p.nOffsetGridCtrl, p.nGridRows, p.nMenuCmd, p.nMenuItems, p.nOffsetTexts },
                new object[] { q.nOpCode, q.dwDlgID, q.nCtrlCurr, q.nCtrlPrev, q.nCtrlNext, q.nDirection, q.nUnionVar,
                q.nExecCmd, q.nExecItems, q.nOffsetFuncKey, q.nOffsetComEvent, q.nOffsetControls, q.nControls, q.nOffsetFonts,
                q.nFonts, q.nOffsetColors, q.nColors, q.nOffsetGridCtrl, q.nGridRows, q.nMenuCmd, q.nMenuItems, q.nOffsetTexts });
        }

        // An event packet: proto, event, the changed controls' 20-byte records, then their texts.
        static byte[] EventPacket(out ProtoFld p)
        {
            // Three controls, of which 102 is not modified.
            var c = new[]
            {
                new FenmeroControl { nCtrlID = 101, bModified = true, nTextOffset = 0, dwStateLow = 8, dwStateHigh = 1 },
                new FenmeroControl { nCtrlID = 102, bModified = false, nTextOffset = 6 },
                new FenmeroControl { nCtrlID = 103, bModified = true, nTextOffset = 6, dwStateLow = 8, dwStateHigh = 3 }
            };
            p = new ProtoFld { dwDlgID = 7 };
            // The text block is 12 bytes: "hello" at offset 0 and "world" at offset 6, each
            // NUL-ended.
            return new PackStruct().MakeControlPacket(p, new Event { uiMsg = 273, wp = 103, lp = 1 }, c, Ansi("hello\0world\0"));
        }

        [Fact]
        public void ControlPacketRoundTripCarriesStateAndTextOffsetOfEachChangedControl()
        {
            ProtoFld sent;
            byte[] b = EventPacket(out sent);
            var p = new PackStruct().ParseResult(b);
            // Only the two modified controls are packed, so nControls is 2 and opcode 5 is set by
            // the packer. Controls start at 92, the 80-byte proto plus the 12-byte event. Texts
            // follow two 20-byte records at 132, and the total is 132 + 12 = 144.
            Assert.Equal(new object[] { 5, 7u, 2, 92, 92 + 2 * ControlData.STRUCT_SIZE, 92 + 2 * 20 + 12 },
                new object[] { p.nOpCode, p.dwDlgID, p.nControls, p.nOffsetControls, p.nOffsetTexts, b.Length });
            // uiMsg sits at 88, inside the event record that runs from 80 to 91.
            Assert.Equal(273, BitConverter.ToInt32(b, 88));
            ControlData[] cd = new PackStruct().ExtractControls(p, b);
            Assert.Equal(new[] { 101, 103 }, Array.ConvertAll(cd, x => (int)x.nCtrlID));
            // dwState joins the high and low words: (1 << 16) | 8 = 0x10008 and (3 << 16) | 8 =
            // 0x30008.
            Assert.Equal(new[] { 0x10008, 0x30008 }, Array.ConvertAll(cd, x => x.dwState));
            // Text offsets are relative to nOffsetTexts, so 6 points at "world", as the next
            // assert reads.
            Assert.Equal(new[] { 0, 6 }, Array.ConvertAll(cd, x => x.nTextOffset));
            Assert.Equal("world", Encoding.ASCII.GetString(b, p.nOffsetTexts + 6, 5));
        }

        [Fact]
        public void FrameControlDataListsEachControlWithItsText()
        {
            ProtoFld p;
            // The AJAX and PDA answers are read from an engine result with the same layout.
            Assert.Equal("KR101|0|hello|KR103|0|world", new QUARARIX.Exec().MakeFrameCtrlData(EventPacket(out p)));
        }

        [Fact]
        public void LoadPacketRoundTrip()
        {
            var l = new LoadDesc { dwFlags = 4096, szProgram = "second.d".ToCharArray(), szArg = "a b".ToCharArray(), szSpecs = "width=300".ToCharArray() };
            var p = new ProtoFld { nOpCode = 3, nUnionVar = 80 };
            byte[] b = new PackStruct().MakeLoadPacket(p, l);
            // 80-byte proto plus a 470-byte load record.
            Assert.Equal(550, b.Length);
            // The proto given for extraction carries 80 in nExecCmd, matching the 80-byte proto
            // ahead of the load record.
            var back = new PackStruct().ExtractLoadPacket(new ProtoFld { nExecCmd = 80 }, b);
            Assert.Equal(new object[] { 4096, "second.d", "a b", "width=300" }, new object[] { back.dwFlags, back.sProgram, back.sArgs, back.sSpecs });
        }

        [Fact]
        public void BootPacketPlacesTheLoginParametersAfterTheProto()
        {
            var boot = new BootDesc { dwFlags = 0x70, szUserName = "?".ToCharArray(), szParams = "'demo' 'demo' ''".ToCharArray(), szLang = "en".ToCharArray() };
            byte[] b = new PackStruct().MakeBootPacket(new ProtoFld { nOpCode = 1, nUnionVar = 80 }, boot);
            Assert.Equal(80 + BootDesc.STRUCT_SIZE, b.Length);
            Assert.Equal(1, BitConverter.ToInt32(b, 2));
            // dwFlags is the first field after the proto.
            Assert.Equal(0x70, BitConverter.ToInt32(b, 80));
            // The user name starts at 80 + 4 + 60 + 60 = 204, the parameters at 204 + 25 + 25 +
            // 128 + 260 = 642, and the language at 642 + 260 = 902.
            Assert.Equal("?", CvtAnsiToString.Cvt(Slice(b, 80 + 4 + 60 + 60, 25)));
            Assert.Equal("'demo' 'demo' ''", CvtAnsiToString.Cvt(Slice(b, 80 + 4 + 60 + 60 + 25 + 25 + 128 + 260, 260)));
            Assert.Equal("en", CvtAnsiToString.Cvt(Slice(b, 80 + 4 + 60 + 60 + 25 + 25 + 128 + 260 + 260, 40)));
        }

        static byte[] Slice(byte[] b, int off, int len) { var r = new byte[len]; Array.Copy(b, off, r, 0, len); return r; }

        [Fact]
        public void AColorRecordIsItsIdAndAFourByteRgbValue()
        {
            var c = new FenmeroColor();
            // A two-byte id (3), then R, G, B and a zero byte. Read little-endian, these give clr
            // 0x332211. The trailing 4, 0 belong to the following record and are ignored.
            c.FromByte(new byte[] { 3, 0, 0x11, 0x22, 0x33, 0, 4, 0 });   // the next record follows
            Assert.Equal(new object[] { (short)3, 0x332211UL, 0x11, 0x22, 0x33 }, new object[] { c.id, c.clr, c.red, c.green, c.blue });
        }

        [Fact]
        public void ItemListsAreCountedNulSeparatedStrings()
        {
            // A four-byte count of 2, then the NUL-ended items.
            byte[] list = Concat(BitConverter.GetBytes(2), Ansi("one\0two\0"));
            Assert.Equal(new[] { "one", "two" }, PackStruct.ExtractListItems(0, list));
            // combo lists carry 35 bytes between the count and the items
            Assert.Equal(new[] { "red", "blue" }, PackStruct.ExtractComboItems(0, Concat(BitConverter.GetBytes(2), new byte[35], Ansi("red\0blue\0"))));
            // a grid: header row plus rows, count rows of nCols
            Assert.Equal(new[] { "A", "B", "1", "2" }, PackStruct.ExtractGridItems(0, Concat(BitConverter.GetBytes(2), Ansi("A\0B\01\02\0")), 2));
            // Starting two bytes before the end yields no items rather than an exception.
            Assert.Empty(PackStruct.ExtractListItems(list.Length - 2, list));
        }

        static byte[] Concat(params byte[][] parts)
        {
            var m = new MemoryStream();
            foreach (var p in parts) m.Write(p, 0, p.Length);
            return m.ToArray();
        }

        /// <summary>
        /// Every Crypt in this class, including both ends of Exchange, is built from this one key
        /// so the two sides agree.
        /// </summary>
        const string Key = "CRYPT_KEY_PLACEHOLDER";

        [Fact]
        public void CryptDecryptsWhatItEncryptedAndLeavesNonPrintablesAlone()
        {
            // Mixes proto bytes, which contain many zeros, printable ASCII, and the non-printables
            // 0, 1, 200, 31 and 127.
            byte[] plain = Concat(new ProtoFld { nOpCode = 5, dwDlgID = 77 }.ToByte(), Ansi("Text with ~ and {} 0123456789"), new byte[] { 0, 1, 200, 31, 127 });
            byte[] b = (byte[])plain.Clone();
            // The last argument selects the direction: 0 encrypts and 1 decrypts, as used
            // throughout.
            new Fenmero.Crypt.Crypt(Key.ToCharArray()).DoCrypt(b, b.Length, 0);
            Assert.NotEqual(plain, b);
            // Printable bytes (32 to 126) stay printable and every other byte passes through
            // unchanged.
            for (int i = 0; i < b.Length; i++)
                if (plain[i] < 32 || plain[i] > 126) Assert.Equal(plain[i], b[i]);
                else Assert.InRange(b[i], 32, 126);
            new Fenmero.Crypt.Crypt(Key.ToCharArray()).DoCrypt(b, b.Length, 1);
            Assert.Equal(plain, b);
        }

        // A one-shot engine: reads one framed packet, answers with the given header flag and payload (its last `late` bytes later).
        static byte[] Exchange(byte[] payload, byte flag, byte[] answer, out byte[] received, int late = 0)
        {
            // Port 0 lets the system choose a free port, which is read back from LocalEndpoint.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            byte[] got = null;
            var t = new Thread(() =>
            {
                using (var c = l.AcceptTcpClient())
                {
                    var s = c.GetStream();
                    var m = new MemoryStream();
                    var buf = new byte[4096];
                    // Reads until the 8-byte header and the length it announces have both arrived.
                    int n, len = -1;
                    while ((len < 0 || m.Length < len + 8) && (n = s.Read(buf, 0, buf.Length)) > 0)
                    {
                        m.Write(buf, 0, n);
                        // Header byte 0 is the flag and bytes 1 to 7 are the ASCII decimal length,
                        // parsed once 8 bytes are in.
                        if (len < 0 && m.Length >= 8) len = int.Parse(Encoding.ASCII.GetString(m.ToArray(), 1, 7));
                    }
                    got = m.ToArray();
                    byte[] a = (byte[])answer.Clone();
                    // Flag 2 marks an encrypted body, so the answer is encrypted with the same
                    // key.
                    if (flag == 2) new Fenmero.Crypt.Crypt(Key.ToCharArray()).DoCrypt(a, a.Length, 0);
                    // For an 80-byte answer, this gives "00000080". The flag then overwrites the
                    // first character, leaving the digits "0000080".
                    byte[] h = Ansi(a.Length.ToString().PadLeft(8, '0'));
                    h[0] = flag;
                    s.Write(h, 0, 8);
                    // Holds the last `late` bytes back for 300 ms, so the client must keep reading
                    // until the announced length arrives.
                    s.Write(a, 0, a.Length - late);
                    Thread.Sleep(late > 0 ? 300 : 0);
                    s.Write(a, a.Length - late, late);
                }
            });
            t.Start();
            var w = new WTSEConnect();
            w.SetINetAddr("127.0.0.1");
            w.SetPort(((IPEndPoint)l.LocalEndpoint).Port, 0);
            byte[] r = w.Connect(payload);
            // The timeout bounds the wait if the client never sends a full packet.
            t.Join(10000);
            l.Stop();
            received = got;
            return r;
        }

        [Fact]
        public void PacketsAreFramedWithFlagAndAsciiLengthAndEncrypted()
        {
            byte[] payload = new PackStruct().MakeDisconnectPacket(new ProtoFld { nOpCode = 2 });
            byte[] answer = new ProtoFld { nOpCode = 0, dwDlgID = 42, nOffsetTexts = 80 }.ToByte();
            byte[] got;
            byte[] r = Exchange((byte[])payload.Clone(), 2, answer, out got);
            // The 8-byte header plus the 80-byte disconnect packet.
            Assert.Equal(8 + 80, got.Length);
            Assert.Equal(2, got[0]);
            Assert.Equal("0000080", Encoding.ASCII.GetString(got, 1, 7));
            byte[] body = Slice(got, 8, 80);
            // The body on the wire differs from the packet, and decrypting it restores the packet
            // exactly.
            Assert.NotEqual(payload, body);
            new Fenmero.Crypt.Crypt(Key.ToCharArray()).DoCrypt(body, body.Length, 1);
            Assert.Equal(payload, body);
            // the answer comes back without its header, decrypted
            Assert.Equal(answer, Slice(r, 0, 80));
            // an answer sent in the clear (flag 0) is taken as it is, read to its end when it arrives in pieces
            Assert.Equal(answer, Slice(Exchange(payload, 0, answer, out got, 5), 0, 80));
        }

        [Fact]
        public void IdleTimeCountsTheMinutesOfWholeHoursToo()
        {
            var t = new FENMEROTime(0);
            // Sets the private last-activity time to 75 minutes ago.
            typeof(FENMEROTime).GetField("m_last", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(t, DateTime.Now.AddMinutes(-75));
            // 75, not the 15 that the minutes part of 1:15 alone would give.
            Assert.Equal(75, t.Diff());
        }

        [Fact]
        public void TheErrorLogGoesOnWhenItsFileIsInUse()
        {
            // Trailing separator, because file names are appended straight onto this path.
            string dir = Path.Combine(Path.GetTempPath(), "quararix-log-" + Guid.NewGuid().ToString("N")) + "/";
            Directory.CreateDirectory(dir);
            var log = new QUARARIX.Log();
            log.InitLogging(dir);
            // FileShare.None keeps the log file locked, so the first ErrorString cannot open it
            // and must return without throwing.
            using (new FileStream(dir + "kraspr.txt", FileMode.Create, FileAccess.ReadWrite, FileShare.None))
                log.ErrorString("while another request writes");
            log.ErrorString("afterwards");
            // Once the lock is gone, the next call writes to the file again.
            Assert.EndsWith(" afterwards\n", File.ReadAllText(dir + "kraspr.txt"));
        }

        [Fact]
        public void GridSelectionsPostedBackInListAreReadToTheirEnd()
        {
            // List holds "ctrl=row,ctrl=row"; each post hands it back to the grids before the event
            var t = System.Threading.Tasks.Task.Run(() => new QUARARIX.Exec().SetListControlSel(new FenmeroControl[0], "4=0,5=1"));
            // The 5-second bound fails the test rather than hanging it if the posted list is never
            // read to its end.
            Assert.True(t.Wait(5000), "SetListControlSel did not finish");
        }

        [Fact]
        public void ControlDataForAnEventSentWithoutControlsIsPassedOver()
        {
            // the recording switch and the AJAX path send events with no controls; the answer may still carry control data
            var set = typeof(QUARARIX.Exec).GetMethod("SetControlDataX", BindingFlags.NonPublic | BindingFlags.Instance);
            // The Exec has no controls of its own, so the control data for 33 matches nothing and
            // the call returns 0.
            Assert.Equal(0, set.Invoke(new QUARARIX.Exec(), new object[] { new[] { new ControlData { nCtrlID = 33, nTextOffset = 0 } }, Ansi("Live\0") }));
        }

        [Fact]
        public void MessageBoxTextsAreReadAtTheirPacketOffsets()
        {
            // offsets count from the packet start; the description follows the 80-byte proto
            byte[] d = Concat(BitConverter.GetBytes(2), BitConverter.GetBytes(80 + 12), BitConverter.GetBytes(80 + 12 + 10), Ansi("Continue?\0Question\0"));
            var m = new MsgBoxDesc();
            // The fields are dwFlags, then two offsets counted from the packet start. The record
            // itself begins at packet offset 80, so offset 92 lands right after the 12-byte header
            // on "Continue?", and 102 lands on "Question".
            m.FromByte(d);
            Assert.Equal(new object[] { 2, "Continue?", "Question" }, new object[] { m.dwFlags, m.sMsg, m.sTitle });
        }
    }
}
