/*
 * Exercises CTSWrapper end to end. Each test writes elementary-stream files into its own temp
 * folder and drives the wrapper through M2TS, AttachM2ts, AddEs, AddStcSequence and Create. It
 * then polls GetProgress until the run ends and parses the 192-byte packets of the output. One
 * wrapper per test instance is shared by the helpers, and its error delegate appends each reported
 * status code to m_Errors, so tests can check the exact order of refused calls. The packet helpers
 * read the arrival header, PID, continuity counter and payload, and they check and return PAT and
 * PMT sections so their bytes can be compared with what was set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using MuxCommon;
using TS_Wapper;
using Xunit;

public class TSWrapperTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new class instance for each test, so each test gets its own folder and its own
    /// wrapper.
    /// </summary>
    private readonly string m_Dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
    /// <summary>
    /// Codes are kept in the order the wrapper reports them; tests compare the whole array, so one
    /// extra or missing report fails them.
    /// </summary>
    private readonly List<MuxStatusCode> m_Errors = new List<MuxStatusCode>();
    private readonly CTSWrapper m_Wrapper;

    public TSWrapperTests()
    {
        Directory.CreateDirectory(m_Dir);
        // Reports go to m_Errors instead of throwing;
        // NoErrorDelegate_ThrowsMuxApplicationException shows that a null delegate makes refused
        // calls throw.
        m_Wrapper = new CTSWrapper((code, message) => m_Errors.Add(code), null);
    }

    public void Dispose()
    {
        // Stops any run a test left going, such as the long pause and termination runs, before the
        // folder holding its output is deleted.
        m_Wrapper.Termination(1000);
        Directory.Delete(m_Dir, true);
    }

    private string Es(string name, int size)
    {
        string fileName = Path.Combine(m_Dir, name);
        // Byte i is (i * 7 + name length) truncated to a byte, so "v.m2v" (length 5) gives 5, 12,
        // 19, ...; files whose names have the same length share one byte pattern.
        File.WriteAllBytes(fileName, Enumerable.Range(0, size).Select(i => (byte)(i * 7 + name.Length)).ToArray());
        return fileName;
    }

    private static AddEsPram Stream(StreamCodingType type, uint pid, string fileName)
    {
        return new AddEsPram { StreamType = type, Pid = pid, VesFileName = fileName };
    }

    // M2TS, AttachM2ts at 48 Mbit/s, the streams, AddStcSequence; Create where run is set, then
    // waits for the end.
    private string Mux(string name, ulong logFlag, bool run, params AddEsPram[] streams)
    {
        string output = Path.Combine(m_Dir, name);
        // The output path is also the attached file; when LogFlag sets any log kinds, the log is
        // written to output + ".log".
        M2TSPram m2ts = new M2TSPram { TSPathName = output, LogFlag = logFlag };
        AttachM2TSParam attach = new AttachM2TSParam { TSFileName = output, ulRecRate = 48000000 };
        Assert.True(m_Wrapper.M2TS(ref m2ts));
        Assert.True(m_Wrapper.AttachM2ts(ref attach));
        foreach (AddEsPram es in streams)
        {
            Assert.True(m_Wrapper.AddEs(es));
        }
        Assert.True(m_Wrapper.AddStcSequence());
        if (run)
        {
            Assert.True(m_Wrapper.Create());
            Wait(m_Wrapper);
        }
        return output;
    }

    private static int Wait(CTSWrapper wrapper)
    {
        int iProgress = 0;
        // GetProgress returns true while a run is going, paused included, and fills iProgress. The
        // first false ends the loop; after a finished run it still fills in 100, so the value
        // returned is the final progress.
        while (wrapper.GetProgress(ref iProgress))
        {
            Thread.Sleep(10);
        }
        return iProgress;
    }

    private static List<byte[]> Packets(string fileName)
    {
        byte[] data = File.ReadAllBytes(fileName);
        // Each packet is a 4-byte header (2 copy-permission bits and a 30-bit arrival time stamp)
        // followed by a 188-byte transport packet, so the sync byte 0x47 sits at offset 4.
        Assert.Equal(0, data.Length % 192);
        List<byte[]> packets = new List<byte[]>();
        for (int i = 0; i < data.Length; i += 192)
        {
            Assert.Equal(0x47, data[i + 4]);
            packets.Add(data.Skip(i).Take(192).ToArray());
        }
        return packets;
    }

    /// <summary>
    /// PID is the low 13 bits of transport header bytes 1 and 2, found after the 4-byte header:
    /// 0x10, 0x11 gives 0x1011. Ats keeps the low 30 bits and drops the two bits that
    /// Settings_ReachTheOutputAsSet checks in p[0] &gt;&gt; 6.
    /// </summary>
    private static int Pid(byte[] p) { return (p[5] & 0x1F) << 8 | p[6]; }
    private static uint Ats(byte[] p) { return (uint)(p[0] << 24 | p[1] << 16 | p[2] << 8 | p[3]) & 0x3FFFFFFF; }

    private static byte[] Payload(byte[] p)
    {
        // Adaptation-field-control 0x30 means an adaptation field comes before the payload. p[8]
        // is that field's length, so the payload starts at 4 + 4 + 1 + p[8], e.g. 19 for a 10-byte
        // field; any other value is read as payload from offset 8.
        return p.Skip((p[7] & 0x30) == 0x30 ? 9 + p[8] : 8).ToArray();
    }

    // The PSI section of a packet, after checking that its CRC-32 leaves no remainder.
    private static byte[] Section(byte[] p)
    {
        // Skips one pointer-field byte and takes the section to start right after it.
        // section_length is the low 12 bits of bytes 1 and 2 and counts only the bytes after them,
        // so 3 is added to keep the header.
        byte[] section = Payload(p).Skip(1).ToArray();
        section = section.Take(3 + ((section[1] & 0x0F) << 8 | section[2])).ToArray();
        // This is an MSB-first CRC-32 with polynomial 0x04C11DB7, start value 0xFFFFFFFF and no
        // final XOR. Run over the section including its own 4-byte CRC, it ends at 0 when the CRC
        // matches.
        uint crc = 0xFFFFFFFF;
        foreach (byte b in section)
        {
            crc ^= (uint)b << 24;
            for (int bit = 0; bit < 8; bit++)
            {
                crc = (crc & 0x80000000) != 0 ? (crc << 1) ^ 0x04C11DB7 : crc << 1;
            }
        }
        Assert.Equal(0u, crc);
        return section;
    }

    private static bool Contains(byte[] data, byte[] part)
    {
        // Tries every start offset from 0 to data.Length - part.Length; when part is one byte
        // longer than data, the range is empty and the result is false.
        return Enumerable.Range(0, data.Length - part.Length + 1).Any(i => data.Skip(i).Take(part.Length).SequenceEqual(part));
    }

    [Fact]
    public void Mux_WritesPatPmtThenEachStreamOnItsPid()
    {
        string video = Es("v.m2v", 1000), audio = Es("a.ac3", 500);
        string output = Mux("out.m2ts", 0, true, Stream(StreamCodingType.MPEG2_VIDEO, 0x1011, video),
                            Stream(StreamCodingType.AC3_AUDIO, 0x1100, audio));

        Assert.Equal(MuxStatusCode.MUX_OK, m_Wrapper.GetExecuteStatus());
        // A finished run still answers 100 to another poll, and LogFlag 0 leaves no log file.
        Assert.Equal(100, Wait(m_Wrapper));
        Assert.Empty(m_Errors);
        Assert.False(File.Exists(output + ".log"));
        List<byte[]> packets = Packets(output);
        Assert.Equal(new[] { 0, 0x100 }, packets.Take(2).Select(Pid));
        // After the 8-byte section header, the PAT holds program_number 1 and, under 3 set
        // reserved bits, PMT PID 0x100.
        Assert.Equal(new byte[] { 0, 1, 0xE1, 0x00 }, Section(packets[0]).Skip(8).Take(4));
        byte[] pmt = Section(packets[1]);
        // Between the 8-byte header and the 4-byte CRC come PCR PID 0x1011 and no program
        // descriptors. Then each stream follows in AddEs order as type, PID and an empty ES info
        // length: 0x02 on 0x1011 for the MPEG-2 video, 0x81 on 0x1100 for the AC-3.
        Assert.Equal(new byte[] { 0xF0, 0x11, 0xF0, 0x00, 0x02, 0xF0, 0x11, 0xF0, 0x00, 0x81, 0xF1, 0x00, 0xF0, 0x00 },
                     pmt.Skip(8).Take(pmt.Length - 12));
        foreach (var es in new[] { Tuple.Create(0x1011, video), Tuple.Create(0x1100, audio) })
        {
            // Joined payloads of one PID must equal its input file byte for byte, and continuity
            // counters (low 4 bits of header byte 3) must count 0, 1, 2, ... per PID.
            List<byte[]> onPid = packets.Where(p => Pid(p) == es.Item1).ToList();
            Assert.Equal(File.ReadAllBytes(es.Item2), onPid.SelectMany(Payload));
            Assert.Equal(Enumerable.Range(0, onPid.Count), onPid.Select(p => p[7] & 0x0F));
        }
        // PAT and PMT appear once each. The 1000-byte video in 184-byte payloads takes 6 packets
        // (5 full, 80 bytes in the last) and the 500-byte audio takes 3: 2 + 6 + 3 = 11.
        Assert.Equal(11, packets.Count);
    }

    [Fact]
    public void GetProgress_PauseHoldsTheRunAndResumeFinishesIt()
    {
        // The checks below depend on the run still going when Pause takes effect, with buffer
        // sizes 1 and 0 and a 16,000,000-byte input.
        Assert.True(m_Wrapper.SetBufferSize(1, 0));
        string output = Mux("out.m2ts", 0, false, Stream(StreamCodingType.MPEG4_AVC_VIDEO, 0x1011, Es("v.264", 16000000)));
        Assert.True(m_Wrapper.Create());
        int iProgress = 0;
        Assert.True(m_Wrapper.GetProgress(ref iProgress));
        Assert.True(m_Wrapper.Pause());
        Thread.Sleep(100);
        // The 100 ms sleep lets the pause take hold; the progress and file length read here are
        // the baseline, and the return value is not checked.
        m_Wrapper.GetProgress(ref iProgress);
        long length = new FileInfo(output).Length;
        Thread.Sleep(300);
        int iPaused = -1;
        // Still true while paused; 300 ms later neither progress nor file size may have moved.
        Assert.True(m_Wrapper.GetProgress(ref iPaused));
        Assert.Equal(iProgress, iPaused);
        Assert.Equal(length, new FileInfo(output).Length);
        Assert.True(iPaused < 100);

        Assert.True(m_Wrapper.Resume());
        Assert.Equal(100, Wait(m_Wrapper));
        Assert.Equal(MuxStatusCode.MUX_OK, m_Wrapper.GetExecuteStatus());
        // With the run finished, Pause is refused.
        Assert.False(m_Wrapper.Pause());
    }

    [Fact]
    public void Termination_StopsTheRun()
    {
        Assert.True(m_Wrapper.SetBufferSize(1, 0));
        string output = Mux("out.m2ts", 0, false, Stream(StreamCodingType.VC1_VIDEO, 0x1011, Es("v.vc1", 16000000)));
        Assert.True(m_Wrapper.Create());
        // Termination(0) stops the run. The size read 200 ms later must not grow over the next 300
        // ms and must stay below the 16,000,000 input bytes.
        Assert.True(m_Wrapper.Termination(0));
        Thread.Sleep(200);
        long length = new FileInfo(output).Length;
        Thread.Sleep(300);
        Assert.Equal(length, new FileInfo(output).Length);
        Assert.True(length < 16000000);
        int iProgress = 0;
        // A stopped run no longer counts as going, and stopping sends no error to the delegate.
        Assert.False(m_Wrapper.GetProgress(ref iProgress));
        Assert.Empty(m_Errors);
    }

    [Fact]
    public void Clean_LetsTheSameWrapperRunAnotherMux()
    {
        string first = Es("a.pcm", 300), second = Es("b.dts", 700);
        Mux("one.m2ts", 0, true, Stream(StreamCodingType.LPCM_AUDIO, 0x1100, first));
        // Clean lets the same wrapper accept a new M2TS set-up and run;
        // Create_RefusesOutOfOrderCalls shows a finished wrapper refusing Create.
        Assert.True(m_Wrapper.Clean());
        string output = Mux("two.m2ts", 0, true, Stream(StreamCodingType.DTS_AUDIO, 0x1101, second));

        Assert.Equal(MuxStatusCode.MUX_OK, m_Wrapper.GetExecuteStatus());
        List<byte[]> packets = Packets(output);
        // Distinct keeps first-seen order, so only PAT, PMT and then the DTS PID 0x1101 appear,
        // with nothing on the first run's 0x1100. Matching the whole input after skipping two
        // packets shows PAT and PMT come once, first.
        Assert.Equal(new[] { 0, 0x100, 0x1101 }, packets.Select(Pid).Distinct());
        Assert.Equal(File.ReadAllBytes(second), packets.Skip(2).SelectMany(Payload));
        Assert.Empty(m_Errors);
    }

    [Fact]
    public void Log_SendsTheLinesOfTheKindsSet()
    {
        Assert.True(m_Wrapper.SetDriveType(MuxDriveType.BD_DRIVE));
        Assert.True(m_Wrapper.SetBufferSize(8192, 4096));
        Assert.True(m_Wrapper.SetApplicationType(MuxAppType.MAIN_TS_MOVIE));
        Assert.True(m_Wrapper.SetAngleMode(TSWRAP_AngleMode.TSWRAP_AM_SEAMLESS_ANGLE));
        Assert.True(m_Wrapper.SetConnectionMode(MuxConnectionMode.SEAMLESS));
        AddEsPram es = Stream(StreamCodingType.MPEG2_VIDEO, 0x1011, Es("v.m2v", 400));
        es.MuiFileName = "v.mui";
        es.StartPts = 90000;
        es.ESData_RwBufferSize = 2048;
        // LogFlag 0x0F sets all four log kinds of TsPostProcess, so every group of lines is
        // expected, in the order Report writes them.
        string output = Mux("out.m2ts", 0x0F, true, es);

        string[] log = File.ReadAllLines(output + ".log");
        // Drive kind prints as a name; application type, angle mode and connection mode print as
        // numbers. Mux option and copy permission stay 0 since they were never set. The 400-byte
        // video takes 3 packets: two full 184-byte payloads plus 32 bytes.
        Assert.Equal(new[] { "output: " + output, "drive kind: BD_DRIVE", "application type: 1", "angle mode: 2",
                             "connection mode: 6", "mux option: 0x00000000", "copy permission: 0",
                             "attached M2TS: " + output + ", recording rate: 48000000",
                             "output buffer: 8192", "intermediate file buffer: 4096", "PID 0x1011 buffer: 2048",
                             "PID 0x0000 packets: 1", "PID 0x0100 packets: 1", "PID 0x1011 packets: 3",
                             "PID 0x1011 stream type 0x02: " + es.VesFileName + ", MUI: v.mui, start PTS: 90000" }, log);
    }

    [Fact]
    public void GetTSCoreVersionNumber_GivesTheCoreVersion()
    {
        // Only checks that some version string comes back.
        Assert.NotEmpty(m_Wrapper.GetTSCoreVersionNumber());
    }

    [Fact]
    public void Create_RefusesOutOfOrderCalls()
    {
        // Create with nothing set up gives MUX_SYSTEM_BUSY, ConnectM2ts before M2TS gives
        // MUX_TS_INVALID_M2TS_ORDER, and Create after M2TS alone gives MUX_SYSTEM_BUSY again.
        Assert.False(m_Wrapper.Create());
        Assert.False(m_Wrapper.ConnectM2ts(Es("c.m2ts", 192)));
        M2TSPram m2ts = new M2TSPram { TSPathName = Path.Combine(m_Dir, "out.m2ts") };
        Assert.True(m_Wrapper.M2TS(ref m2ts));
        Assert.False(m_Wrapper.Create());
        // Mux calls M2TS a second time on the same path and runs; neither adds a report, since
        // exactly four codes are expected.
        Mux("out.m2ts", 0, true, Stream(StreamCodingType.MPEG2_VIDEO, 0x1011, Es("v.m2v", 10)));
        // A wrapper whose run has finished refuses another Create with MUX_SYSTEM_BUSY.
        Assert.False(m_Wrapper.Create());
        Assert.Equal(new[] { MuxStatusCode.MUX_SYSTEM_BUSY, MuxStatusCode.MUX_TS_INVALID_M2TS_ORDER,
                             MuxStatusCode.MUX_SYSTEM_BUSY, MuxStatusCode.MUX_SYSTEM_BUSY }, m_Errors.ToArray());
    }

    [Fact]
    public void CoreErrors_ReachTheErrorDelegate()
    {
        string video = Es("v.m2v", 10);
        // The output folder does not exist. M2TS and AttachM2ts are unchecked and add no report:
        // each of the ten expected codes matches one of the ten refused calls below, and the
        // folder only fails at Create, with MUX_TS_CANNOT_OPEN_FILE, which also stays as the
        // execute status.
        M2TSPram m2ts = new M2TSPram { TSPathName = Path.Combine(m_Dir, "no-such-folder", "out.m2ts") };
        AttachM2TSParam attach = new AttachM2TSParam { TSFileName = m2ts.TSPathName, ulRecRate = 48000000 };
        m_Wrapper.M2TS(ref m2ts);
        m_Wrapper.AttachM2ts(ref attach);
        Assert.False(m_Wrapper.AddEs(Stream(StreamCodingType.MPEG2_VIDEO, 0x1011, video + ".missing")));
        // Stream type 0x07 is refused with MUX_TS_INVALID_STREAM_TYPE.
        Assert.False(m_Wrapper.AddEs(Stream((StreamCodingType)0x07, 0x1011, video)));
        // With no stream added, the sequence is refused with MUX_TS_EMPTY_PROGRAM_INFO, and Create
        // then has no sequence, giving MUX_TS_INVALID_STC_SEQUENCE.
        Assert.False(m_Wrapper.AddStcSequence());
        Assert.False(m_Wrapper.Create());
        Assert.False(m_Wrapper.SetAngleMode((TSWRAP_AngleMode)6));
        File.WriteAllBytes(Path.Combine(m_Dir, "bad.m2ts"), new byte[192]);
        // 192 zero bytes (no 0x47 at offset 4) and a 191-byte file (not a multiple of 192) both
        // give MUX_TS_INVALID_M2TS_FILE.
        Assert.False(m_Wrapper.ConnectM2ts(Path.Combine(m_Dir, "bad.m2ts")));
        Assert.False(m_Wrapper.ConnectM2ts(Es("short.m2ts", 191)));
        Assert.True(m_Wrapper.AddEs(Stream(StreamCodingType.MPEG2_VIDEO, 0x1011, video)));
        Assert.True(m_Wrapper.AddStcSequence());
        // A second sequence gives MUX_TS_SEQ_ADDED_ALREADY, and a stream added after the sequence
        // gives MUX_TS_INVALID_STATE.
        Assert.False(m_Wrapper.AddStcSequence());
        Assert.False(m_Wrapper.AddEs(Stream(StreamCodingType.AC3_AUDIO, 0x1100, video)));
        Assert.False(m_Wrapper.Create());

        Assert.Equal(new[] { MuxStatusCode.MUX_TS_CANNOT_OPEN_FILE, MuxStatusCode.MUX_TS_INVALID_STREAM_TYPE,
                             MuxStatusCode.MUX_TS_EMPTY_PROGRAM_INFO, MuxStatusCode.MUX_TS_INVALID_STC_SEQUENCE,
                             MuxStatusCode.MUX_TS_INVALID_ANGLE_MODE, MuxStatusCode.MUX_TS_INVALID_M2TS_FILE,
                             MuxStatusCode.MUX_TS_INVALID_M2TS_FILE, MuxStatusCode.MUX_TS_SEQ_ADDED_ALREADY,
                             MuxStatusCode.MUX_TS_INVALID_STATE, MuxStatusCode.MUX_TS_CANNOT_OPEN_FILE }, m_Errors.ToArray());
        Assert.Equal(MuxStatusCode.MUX_TS_CANNOT_OPEN_FILE, m_Wrapper.GetExecuteStatus());
    }

    [Fact]
    public void NoErrorDelegate_ThrowsMuxApplicationException()
    {
        CTSWrapper wrapper = new CTSWrapper(null, null);
        // With a null error delegate, a refused call throws MuxApplicationException carrying the
        // status code instead of returning false.
        MuxApplicationException ex = Assert.Throws<MuxApplicationException>(
            () => wrapper.AddEs(Stream(StreamCodingType.MPEG2_VIDEO, 0x1011, Path.Combine(m_Dir, "missing.m2v"))));
        Assert.Equal(MuxStatusCode.MUX_TS_CANNOT_OPEN_FILE, ex.StatusCode);
        Assert.Throws<MuxApplicationException>(() => wrapper.Create());

        // a worker's error ends in the status alone
        string video = Es("v.m2v", 10);
        M2TSPram m2ts = new M2TSPram { TSPathName = Path.Combine(m_Dir, "out.m2ts") };
        AttachM2TSParam attach = new AttachM2TSParam { TSFileName = m2ts.TSPathName, ulRecRate = 48000000 };
        Assert.True(wrapper.M2TS(ref m2ts) && wrapper.AttachM2ts(ref attach));
        Assert.True(wrapper.AddEs(Stream(StreamCodingType.MPEG2_VIDEO, 0x1011, video)) && wrapper.AddStcSequence());
        // The input is deleted after AddEs accepted it, so Create still returns true and the read
        // fails during the run, giving MUX_FILE_IO_ERROR.
        File.Delete(video);
        Assert.True(wrapper.Create());
        Wait(wrapper);
        Assert.Equal(MuxStatusCode.MUX_FILE_IO_ERROR, wrapper.GetExecuteStatus());
    }

    [Fact]
    public void Settings_ReachTheOutputAsSet()
    {
        HdmvCopyControlDescriptor hdmv = new HdmvCopyControlDescriptor();
        hdmv.privateDataByte1 = new HdmvCopyControlDescriptor.private_data_byte1 { Reserved = 1, RetentionMoveMode = 0, RetentionState = 5, EPN = 1, CCI = 2 };
        hdmv.privateDataByte2 = new HdmvCopyControlDescriptor.private_data_byte2 { Reserved2 = 0x1F, ImageConstraintToken = 1, APS = 1 };
        BDSystemUseDescriptor bdSystemUse = new BDSystemUseDescriptor { PrivateDataBytes = new byte[] { 0xAB, 0xCD } };
        MuxOptionFlags options = new MuxOptionFlags { MO_RecommendIGPTS = FLAG_PARAM.VALID, MO_LocatedOnLocalStorage = FLAG_PARAM.VALID,
                                                      MO_SameAngleExtentSize = FLAG_PARAM.VALID };
        SetCaptionParam caption = new SetCaptionParam { Language = new byte[] { (byte)'e', (byte)'n', (byte)'g' }, CcType = 1,
                                                        CaptionServiceNumber = 3, EasyReader = 1, WideAspectRatio = 0 };
        m_Wrapper.SetHdmvCopyControlDescriptor(hdmv);
        m_Wrapper.SetBDSystemUseDescriptor(bdSystemUse);
        m_Wrapper.SetMuxOption(options);
        // The expected log line "mux option: 0x00000011" is the result of both SetMuxOption calls
        // together.
        m_Wrapper.SetMuxOption(new MuxOptionFlags { MO_SameAngleExtentSize = FLAG_PARAM.INVALID });
        Assert.True(m_Wrapper.SetCaptionServiceDescriptor(ref caption));
        Assert.True(m_Wrapper.SetCopyPermissionIndicator(0x06));
        // These edits come after the setters and must not reach the output: the PMT checks expect
        // 0xAB and "eng", not 0 and 'f', so each setter is held to the values it had at call time.
        hdmv.privateDataByte1.CCI = 0;
        bdSystemUse.PrivateDataBytes[0] = 0;
        options.MO_LocatedOnLocalStorage = FLAG_PARAM.INVALID;
        caption.Language[0] = (byte)'f';

        string output = Mux("out.m2ts", (ulong)TSWRAP_LOG.TSWRAP_LOG_GENERAL, true,
                            Stream(StreamCodingType.AC3_AUDIO, 0x1100, Es("a.ac3", 200)),
                            Stream(StreamCodingType.MPEG2_VIDEO, 0x1011, Es("v.m2v", 200)));

        List<byte[]> packets = Packets(output);
        // Here PAT and PMT are written twice before the first stream packet.
        Assert.Equal(new[] { 0, 0x100, 0, 0x100 }, packets.Take(4).Select(Pid));
        // The top two bits of every 4-byte header are expected to be 2 after
        // SetCopyPermissionIndicator(0x06).
        Assert.All(packets, p => Assert.Equal(2, p[0] >> 6));
        // At 48,000,000 bit/s a 192-byte packet takes 1536 bits = 32 µs, which is 864 ticks of the
        // 27 MHz arrival clock, so packet i has ATS i * 864, starting at 0.
        Assert.Equal(Enumerable.Range(0, packets.Count).Select(i => (uint)(i * 864)), packets.Select(Ats));
        byte[] pmt = Section(packets[1]);
        // program_info_length 10 covers two descriptors: tag 0x88 with 4 bytes from the HDMV
        // copy-control settings, and tag 0x89 with the BD system-use bytes 0xAB 0xCD.
        Assert.True(Contains(pmt, new byte[] { 0xF0, 0x0A, 0x88, 4, 0x0F, 0xFF, 0xAE, 0xFD, 0x89, 2, 0xAB, 0xCD }));
        // Streams follow AddEs order: the AC-3 on 0x1100 first with no descriptors, then the
        // MPEG-2 video on 0x1011, whose 9-byte ES info is a tag 0x86 descriptor of length 7
        // carrying the caption settings and "eng".
        Assert.True(Contains(pmt, new byte[] { 0x81, 0xF1, 0x00, 0xF0, 0x00, 0x02, 0xF0, 0x11, 0xF0, 0x09,
                                               0x86, 7, 0xE1, (byte)'e', (byte)'n', (byte)'g', 0xC3, 0xBF, 0xFF }));
        Assert.Contains("mux option: 0x00000011", File.ReadAllLines(output + ".log"));
    }

    [Fact]
    public void ConnectM2ts_OutputFollowsOnFromTheConnectedPackets()
    {
        string first = Mux("one.m2ts", 0, true, Stream(StreamCodingType.MPEG2_VIDEO, 0x1011, Es("v.m2v", 500)));
        Assert.True(m_Wrapper.Clean());
        // ConnectM2ts must follow M2TS and Mux has no step for it, so the set-up is done by hand
        // with ConnectM2ts before AddEs.
        M2TSPram m2ts = new M2TSPram { TSPathName = Path.Combine(m_Dir, "two.m2ts") };
        AttachM2TSParam attach = new AttachM2TSParam { TSFileName = m2ts.TSPathName, ulRecRate = 48000000 };
        Assert.True(m_Wrapper.M2TS(ref m2ts));
        Assert.True(m_Wrapper.AttachM2ts(ref attach));
        Assert.True(m_Wrapper.ConnectM2ts(first));
        Assert.True(m_Wrapper.AddEs(Stream(StreamCodingType.MPEG2_VIDEO, 0x1011, Es("w.m2v", 300))));
        Assert.True(m_Wrapper.AddStcSequence());
        Assert.True(m_Wrapper.Create());
        Wait(m_Wrapper);

        Assert.Equal(MuxStatusCode.MUX_OK, m_Wrapper.GetExecuteStatus());
        List<byte[]> connected = Packets(first), packets = Packets(m2ts.TSPathName);
        // The connected file's packets open the new output unchanged.
        Assert.Equal(File.ReadAllBytes(first), packets.Take(connected.Count).SelectMany(p => p));
        // Arrival time stamps run on from the connected packets, 864 ticks apart across the whole
        // file. Continuity counters of PAT, PMT and video count on per PID without restarting.
        Assert.Equal(Enumerable.Range(0, packets.Count).Select(i => (uint)(i * 864)), packets.Select(Ats));
        foreach (int pid in new[] { 0, 0x100, 0x1011 })
        {
            Assert.Equal(Enumerable.Range(0, packets.Count(p => Pid(p) == pid)), packets.Where(p => Pid(p) == pid).Select(p => p[7] & 0x0F));
        }
    }
}
