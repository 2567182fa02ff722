/*
 * Command-line driver for CTSWrapper. It names the output and its log, then attaches the output
 * with a fixed recording rate. It adds one elementary stream per argument, choosing the kind and
 * PID from the file extension. It then adds the STC sequence, starts Create and polls GetProgress
 * every 100 ms until the run ends. Exit code 2 means bad arguments, 1 a failed mux and 0 success.
 */
using System;
using System.IO;
using System.Threading;
using MuxCommon;
using TS_Wapper;

// TSMuxExample OUT.m2ts ES-FILE...: muxes the elementary streams into OUT.m2ts, with its log
// beside it in OUT.m2ts.log.
class TSMuxExample
{
    static int Main(string[] args)
    {
        if (args.Length < 2)
        {
            Console.Error.WriteLine("usage: TSMuxExample OUT.m2ts ES-FILE...");
            return 2;
        }
        bool bError = false;
        // Because a delegate is given, the wrapper reports errors instead of throwing them, so
        // each failure shows only as bError being set and a false return.
        CTSWrapper wrapper = new CTSWrapper(delegate(MuxStatusCode code, string message) {
            Console.Error.WriteLine("error: " + code + ": " + message);
            bError = true;
        }, null);

        M2TSPram m2ts = new M2TSPram { TSPathName = args[0], LogFlag = (ulong)TSWRAP_LOG.TSWRAP_LOG_GENERAL };
        AttachM2TSParam attach = new AttachM2TSParam { TSFileName = args[0], ulRecRate = 48000000 };
        wrapper.M2TS(ref m2ts);
        wrapper.AttachM2ts(ref attach);
        // PIDs are handed out in argument order within each kind: two .ac3 files get 0x1100 and
        // 0x1101, and an .m2v after them still gets 0x1011.
        uint videoPid = 0x1011, audioPid = 0x1100;
        // The bError test stops adding streams at the first reported error, before the next
        // argument is read.
        for (int i = 1; i < args.Length && !bError; i++)
        {
            AddEsPram es;
            switch (Path.GetExtension(args[i]).ToLowerInvariant())
            {
                case ".m2v": es = new AddEsPramMpeg2Video { StreamType = StreamCodingType.MPEG2_VIDEO, Pid = videoPid++ }; break;
                case ".264": case ".h264": es = new AddEsPramMpeg4Video { StreamType = StreamCodingType.MPEG4_AVC_VIDEO, Pid = videoPid++ }; break;
                case ".vc1": es = new AddEsPramVC1Video { StreamType = StreamCodingType.VC1_VIDEO, Pid = videoPid++ }; break;
                case ".ac3": es = new AddEsPramAC3Audio { StreamType = StreamCodingType.AC3_AUDIO, Pid = audioPid++ }; break;
                case ".pcm": es = new AddEsPramLpcmAudio { StreamType = StreamCodingType.LPCM_AUDIO, Pid = audioPid++ }; break;
                case ".dts": es = new AddEsPramDTSAudio { StreamType = StreamCodingType.DTS_AUDIO, Pid = audioPid++ }; break;
                default:
                    Console.Error.WriteLine("unknown stream kind (.m2v .264 .h264 .vc1 .ac3 .pcm .dts): " + args[i]);
                    return 2;
            }
            es.VesFileName = args[i];
            wrapper.AddEs(es);
        }
        // The checks short-circuit: AddStcSequence runs only when no error was reported, and
        // Create only when AddStcSequence returned true.
        if (bError || !wrapper.AddStcSequence() || !wrapper.Create())
        {
            return 1;
        }
        int iProgress = 0;
        while (wrapper.GetProgress(ref iProgress))
        {
            Console.WriteLine("progress: " + iProgress + "%");
            Thread.Sleep(100);
        }
        // GetProgress fills iProgress even on the call that returns false, so this line prints the
        // last percent the run reached.
        Console.WriteLine("progress: " + iProgress + "%");
        Console.WriteLine("result: " + wrapper.GetExecuteStatus());
        Console.WriteLine("core: " + wrapper.GetTSCoreVersionNumber());
        wrapper.Clean();
        return wrapper.GetExecuteStatus() == MuxStatusCode.MUX_OK && !bError ? 0 : 1;
    }
}
