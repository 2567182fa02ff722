// Stand-in for the native core's post-processing, which can't be had here: at the end of a run it
// sends the log function a line for each setting, buffer, packet count and stream of the log kinds
// set in the log level.
using System;
using System.Collections.Generic;

namespace ts_pp
{
    public delegate void LogFunction(String line);

    public class TsPostProcess
    {
        // log kinds, as TSWRAP_LOG
        private const int LOG_AUI = 0x0001;
        private const int LOG_BUFFER = 0x0002;
        private const int LOG_GENERAL = 0x0004;
        private const int LOG_PACKET = 0x0008;

        private readonly LogFunction m_LogFunc;
        private readonly int m_iLogLevel;

        public TsPostProcess(LogFunction logFunc, int iLogLevel)
        {
            m_LogFunc = logFunc;
            m_iLogLevel = iLogLevel;
        }

        internal void Report(ts_comp.TsMuxerCore core)
        {
            if ((m_iLogLevel & LOG_GENERAL) != 0)
            {
                m_LogFunc("output: " + core.OutputFile);
                m_LogFunc("drive kind: " + core.Drive);
                m_LogFunc("application type: " + core.ApplicationType);
                m_LogFunc("angle mode: " + core.AngleMode);
                m_LogFunc("connection mode: " + core.ConnectionMode);
                m_LogFunc(String.Format("mux option: 0x{0:X8}", core.MuxOption));
                m_LogFunc("copy permission: " + core.CopyPermission);
                m_LogFunc("attached M2TS: " + core.AttachedFile + ", recording rate: " + core.RecRate);
                foreach (String fileName in core.Connected)
                {
                    m_LogFunc("connected M2TS: " + fileName);
                }
            }
            if ((m_iLogLevel & LOG_BUFFER) != 0)
            {
                m_LogFunc("output buffer: " + core.OutputBufferSize);
                m_LogFunc("intermediate file buffer: " + core.IntermediateBufferSize);
                foreach (ts_comp.TsMuxerCore.EsInfo es in core.Streams)
                {
                    m_LogFunc(String.Format("PID 0x{0:X4} buffer: {1}", es.Pid, es.RwBufferSize));
                }
            }
            if ((m_iLogLevel & LOG_PACKET) != 0)
            {
                foreach (KeyValuePair<uint, long> packets in core.Packets)
                {
                    m_LogFunc(String.Format("PID 0x{0:X4} packets: {1}", packets.Key, packets.Value));
                }
            }
            if ((m_iLogLevel & LOG_AUI) != 0)
            {
                foreach (ts_comp.TsMuxerCore.EsInfo es in core.Streams)
                {
                    m_LogFunc(String.Format("PID 0x{0:X4} stream type 0x{1:X2}: {2}, MUI: {3}, start PTS: {4}",
                                            es.Pid, es.StreamType, es.VesFileName, es.MuiFileName, es.StartPts));
                }
            }
        }
    }
}
