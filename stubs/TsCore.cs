// Stand-in for the native Blu-ray TS multiplexer core, which can't be had here. It keeps what the
// wrapper hands it and writes a plain M2TS: any connected M2TS first, then a PAT and a PMT, then
// each stream's file bytes as the payloads of TS packets on its PID. No PES, PCR or timing model.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace MuxCore
{
    public enum TS_Error
    {
        TS_OK = 0,
        ERR_TS_INVALID_INPUT,
        ERR_TS_INVALID_STREAM_TYPE,
        ERR_TS_CANNOT_OPEN_FILE,
        ERR_TS_SEQ_ADDED_ALREADY,
        ERR_TS_INVALID_ANGLE_MODE,
        ERR_TS_INVALID_CONNECTION_DATA,
        ERR_TS_INVALID_CLIP_INFO,
        ERR_TS_INVALID_PIP_DATA,
        ERR_TS_INVALID_STC_SEQUENCE,
        ERR_TS_INVALID_CLIP_COUNT,
        ERR_TS_INVALID_M2TS_ORDER,
        ERR_TS_INVALID_M2TS_FILE,
        ERR_TS_INVALID_COPIED_M2TS_PKT_COUNT,
        ERR_TS_EMPTY_PROGRAM_INFO,
        ERR_TS_INVALID_PROGRAM_INFO,
        ERR_TS_INVALID_STATE,
    }

    public enum DriveKind { HDD = 0, BD = 1 }
}

namespace cstc
{
    public struct CProgress
    {
        public int Percent;     // share of the input bytes written
    }
}

namespace cm2ts
{
    // The M2TS component: the attached M2TS and its recording rate, read by the muxer through
    // its interface.
    public unsafe class CM2ts
    {
        private readonly ts_comp.ICmuxPtr* m_pInterface;

        public CM2ts()
        {
            m_pInterface = (ts_comp.ICmuxPtr*)Marshal.AllocHGlobal(sizeof(ts_comp.ICmuxPtr));
            *m_pInterface = new ts_comp.ICmuxPtr();
        }

        ~CM2ts()
        {
            Marshal.FreeHGlobal((IntPtr)m_pInterface);
        }

        public MuxCore.TS_Error Attach(sbyte* pFileName, uint ulRecRate)
        {
            int i = 0;
            while (i < ts_comp.ICmuxPtr.MAX_PATH - 1 && (m_pInterface->FileName[i] = pFileName[i]) != 0)
            {
                i++;
            }
            m_pInterface->FileName[i] = 0;
            m_pInterface->RecRate = ulRecRate;
            return MuxCore.TS_Error.TS_OK;
        }

        public void* GetInterface(int iId)
        {
            return m_pInterface;
        }
    }
}

namespace ts_comp
{
    public enum StreamTypeEnum { INPUT_FILE_ATTR = 1 }

    public unsafe struct ICmuxPtr
    {
        public const int MAX_PATH = 260;
        public uint RecRate;                    // bits per second
        public fixed sbyte FileName[MAX_PATH];
    }

    // The program's PSI/PCR information, filled in by CTsMuxer.AddStcSequence.
    public struct CStcSequence
    {
        public uint PcrPid;
    }

    // The muxer, used through a pointer; its state lives in a managed TsMuxerCore.
    public unsafe struct CTsMuxer
    {
        public enum DriveKind { HDD_DRIVE = 0, BD_DRIVE = 1 }

        // Bits of the mux option word, one per MuxOptionFlags field.
        public const uint MO_RECOMMEND_IGPTS = 0x01;
        public const uint MO_VIDEO_PRECEDE_IGPG_AT_START = 0x02;
        public const uint MO_VIDEO_PRECEDE_IGPG_AT_ALL = 0x04;
        public const uint MO_SAME_ANGLE_EXTENT_SIZE = 0x08;
        public const uint MO_LOCATED_ON_LOCAL_STORAGE = 0x10;

        private static readonly IntPtr s_Version = Marshal.StringToHGlobalAnsi("TS core stand-in 1.0");
        private static readonly uint[] s_StreamTypes = { 0x02, 0x1B, 0xEA, 0x80, 0x81, 0x82 };
        private IntPtr m_hCore;

        public static CTsMuxer* New()
        {
            CTsMuxer* p = (CTsMuxer*)Marshal.AllocHGlobal(sizeof(CTsMuxer));
            p->m_hCore = GCHandle.ToIntPtr(GCHandle.Alloc(new TsMuxerCore()));
            return p;
        }

        public static void Delete(CTsMuxer* p)
        {
            GCHandle.FromIntPtr(p->m_hCore).Free();
            Marshal.FreeHGlobal((IntPtr)p);
        }

        public static sbyte* GetTSCoreVersionNumber()
        {
            return (sbyte*)s_Version;
        }

        private TsMuxerCore Core
        {
            get { return (TsMuxerCore)GCHandle.FromIntPtr(m_hCore).Target; }
        }

        public MuxCore.TS_Error SetTsInfo(DriveKind driveKind, string fileName)
        {
            Core.Drive = driveKind;
            Core.OutputFile = fileName;
            return MuxCore.TS_Error.TS_OK;
        }

        public MuxCore.TS_Error SetTsInfoEx(DriveKind driveKind, uint outputBufferSize, uint intermediateBufferSize)
        {
            Core.Drive = driveKind;
            Core.OutputBufferSize = outputBufferSize;
            Core.IntermediateBufferSize = intermediateBufferSize;
            return MuxCore.TS_Error.TS_OK;
        }

        public MuxCore.TS_Error AddEs(uint streamType, uint pid, sbyte* pVesFileName, sbyte* pMuiFileName, ulong startPts, uint rwBufferSize)
        {
            TsMuxerCore core = Core;
            if (core.PcrPid.HasValue)
            {
                return MuxCore.TS_Error.ERR_TS_INVALID_STATE;
            }
            if (Array.IndexOf(s_StreamTypes, streamType) < 0)
            {
                return MuxCore.TS_Error.ERR_TS_INVALID_STREAM_TYPE;
            }
            TsMuxerCore.EsInfo es = new TsMuxerCore.EsInfo {
                StreamType = streamType, Pid = pid, VesFileName = new string(pVesFileName),
                MuiFileName = new string(pMuiFileName), StartPts = startPts, RwBufferSize = rwBufferSize };
            try
            {
                File.OpenRead(es.VesFileName).Dispose();
            }
            catch (Exception)
            {
                return MuxCore.TS_Error.ERR_TS_CANNOT_OPEN_FILE;
            }
            core.Streams.Add(es);
            return MuxCore.TS_Error.TS_OK;
        }

        public MuxCore.TS_Error AddStcSequence(CStcSequence* pStcSequence)
        {
            TsMuxerCore core = Core;
            if (core.PcrPid.HasValue)
            {
                return MuxCore.TS_Error.ERR_TS_SEQ_ADDED_ALREADY;
            }
            if (core.Streams.Count == 0)
            {
                return MuxCore.TS_Error.ERR_TS_EMPTY_PROGRAM_INFO;
            }
            pStcSequence->PcrPid = core.Streams[0].Pid;
            core.PcrPid = pStcSequence->PcrPid;
            return MuxCore.TS_Error.TS_OK;
        }

        public MuxCore.TS_Error SetCopyPermissionIndicator(byte uiPermission)
        {
            Core.CopyPermission = uiPermission;
            return MuxCore.TS_Error.TS_OK;
        }

        public MuxCore.TS_Error SetApplicationType(int applicationType)
        {
            Core.ApplicationType = applicationType;
            return MuxCore.TS_Error.TS_OK;
        }

        public MuxCore.TS_Error ConnectM2ts(sbyte* pTSFileName)
        {
            string fileName = new string(pTSFileName);
            try
            {
                foreach (byte[] packet in TsMuxerCore.M2tsPackets(fileName))
                {
                }
            }
            catch (InvalidDataException)
            {
                return MuxCore.TS_Error.ERR_TS_INVALID_M2TS_FILE;
            }
            catch (Exception)
            {
                return MuxCore.TS_Error.ERR_TS_CANNOT_OPEN_FILE;
            }
            Core.Connected.Add(fileName);
            return MuxCore.TS_Error.TS_OK;
        }

        public MuxCore.TS_Error SetAngleMode(int angleMode)
        {
            if (angleMode < 0 || angleMode > 5)
            {
                return MuxCore.TS_Error.ERR_TS_INVALID_ANGLE_MODE;
            }
            Core.AngleMode = angleMode;
            return MuxCore.TS_Error.TS_OK;
        }

        public MuxCore.TS_Error SetConnectionMode(int connectionMode)
        {
            Core.ConnectionMode = connectionMode;
            return MuxCore.TS_Error.TS_OK;
        }

        // caption_service_descriptor with one service, for the ES info of the first video stream
        public MuxCore.TS_Error SetCaptionServiceDescriptor(byte[] language, byte ccType, byte line21Field,
                                                           byte captionServiceNumber, byte easyReader, byte wideAspectRatio)
        {
            byte service = ((ccType & 1) != 0) ? (byte)(0xC0 | (captionServiceNumber & 0x3F))
                                               : (byte)(0x7E | (line21Field & 1));
            Core.CaptionDescriptor = new byte[] { 0x86, 7, 0xE1, language[0], language[1], language[2], service,
                                                  (byte)(((easyReader & 1) << 7) | ((wideAspectRatio & 1) << 6) | 0x3F), 0xFF };
            return MuxCore.TS_Error.TS_OK;
        }

        public MuxCore.TS_Error SetBDSystemUseDescriptor(byte[] privateDataBytes)
        {
            byte[] descriptor = new byte[privateDataBytes.Length + 2];
            descriptor[0] = 0x89;
            descriptor[1] = (byte)privateDataBytes.Length;
            privateDataBytes.CopyTo(descriptor, 2);
            Core.BDSystemUseDescriptor = descriptor;
            return MuxCore.TS_Error.TS_OK;
        }

        public MuxCore.TS_Error SetHdmvCopyControlDescriptor(byte privateDataByte1, byte privateDataByte2)
        {
            Core.HdmvCopyControlDescriptor = new byte[] { 0x88, 4, 0x0F, 0xFF, privateDataByte1, privateDataByte2 };
            return MuxCore.TS_Error.TS_OK;
        }

        public uint GetMuxOption()
        {
            return Core.MuxOption;
        }

        public MuxCore.TS_Error SetMuxOption(uint muxOption)
        {
            Core.MuxOption = muxOption;
            return MuxCore.TS_Error.TS_OK;
        }

        public MuxCore.TS_Error CreateTS(ts_pp.TsPostProcess postProcess, cstc.CProgress* pProgress)
        {
            TsMuxerCore core = Core;
            if (!core.PcrPid.HasValue)
            {
                return MuxCore.TS_Error.ERR_TS_INVALID_STC_SEQUENCE;
            }
            try
            {
                File.Create(core.OutputFile).Dispose();
            }
            catch (Exception)
            {
                return MuxCore.TS_Error.ERR_TS_CANNOT_OPEN_FILE;
            }
            core.PostProcess = postProcess;
            pProgress->Percent = 0;
            return MuxCore.TS_Error.TS_OK;
        }

        public MuxCore.TS_Error SetCompObject(ICmuxPtr* pComp, StreamTypeEnum streamType)
        {
            Core.AttachedFile = new string(pComp->FileName);
            Core.RecRate = pComp->RecRate;
            return MuxCore.TS_Error.TS_OK;
        }

        // Writes the whole M2TS; the caller runs it on its worker thread.
        public MuxCore.TS_Error Run(cstc.CProgress* pProgress)
        {
            return Core.Run(pProgress);
        }
    }

    internal unsafe class TsMuxerCore
    {
        internal class EsInfo
        {
            internal uint StreamType, Pid, RwBufferSize;
            internal string VesFileName, MuiFileName;
            internal ulong StartPts;
        }

        private const int PMT_PID = 0x0100;

        internal CTsMuxer.DriveKind Drive;
        internal string OutputFile;
        internal uint OutputBufferSize, IntermediateBufferSize;
        internal readonly List<EsInfo> Streams = new List<EsInfo>();
        internal uint? PcrPid;
        internal byte CopyPermission;
        internal int ApplicationType, AngleMode, ConnectionMode;
        internal uint MuxOption;
        internal byte[] CaptionDescriptor, BDSystemUseDescriptor, HdmvCopyControlDescriptor;
        internal readonly List<string> Connected = new List<string>();
        internal string AttachedFile;
        internal uint RecRate;
        internal ts_pp.TsPostProcess PostProcess;

        // for the run
        internal readonly SortedDictionary<uint, long> Packets = new SortedDictionary<uint, long>();
        private readonly Dictionary<uint, int> m_NextCc = new Dictionary<uint, int>();
        private readonly byte[] m_Packet = new byte[192];
        private uint m_Ats;
        private uint m_AtsStep;

        // Reads a M2TS's source packets; InvalidDataException where it is not whole 192-byte
        // packets with a TS sync byte at the fifth byte.
        internal static IEnumerable<byte[]> M2tsPackets(string fileName)
        {
            using (FileStream input = File.OpenRead(fileName))
            {
                if (input.Length % 192 != 0)
                {
                    throw new InvalidDataException(fileName);
                }
                byte[] packet = new byte[192];
                while (input.Read(packet, 0, 192) == 192)
                {
                    if (packet[4] != 0x47)
                    {
                        throw new InvalidDataException(fileName);
                    }
                    yield return packet;
                }
            }
        }

        private static int BufferSize(uint size)
        {
            return size == 0 ? 4096 : (int)size;
        }

        internal MuxCore.TS_Error Run(cstc.CProgress* pProgress)
        {
            long total = 0, done = 0;
            foreach (EsInfo es in Streams)
            {
                total += new FileInfo(es.VesFileName).Length;
            }
            m_Ats = 0;
            m_AtsStep = RecRate == 0 ? 0 : (uint)(192UL * 8 * 27000000 / RecRate);
            using (FileStream output = new FileStream(OutputFile, FileMode.Create, FileAccess.Write, FileShare.Read, BufferSize(OutputBufferSize)))
            {
                foreach (string fileName in Connected)
                {
                    foreach (byte[] packet in M2tsPackets(fileName))
                    {
                        output.Write(packet, 0, 192);
                        m_Ats = (((uint)packet[0] << 24 | (uint)packet[1] << 16 | (uint)packet[2] << 8 | packet[3]) + m_AtsStep) & 0x3FFFFFFF;
                        m_NextCc[(uint)(packet[5] & 0x1F) << 8 | packet[6]] = (packet[7] + 1) & 0x0F;
                    }
                }
                for (int i = (MuxOption & CTsMuxer.MO_LOCATED_ON_LOCAL_STORAGE) != 0 ? 2 : 1; i > 0; i--)
                {
                    WriteSection(output, 0, 0x00, 0, new byte[] { 0, 1, 0xE0 | (PMT_PID >> 8), PMT_PID & 0xFF });
                    WriteSection(output, PMT_PID, 0x02, 1, Pmt());
                }
                byte[] payload = new byte[184];
                foreach (EsInfo es in Streams)
                {
                    using (FileStream input = new FileStream(es.VesFileName, FileMode.Open, FileAccess.Read, FileShare.Read, BufferSize(es.RwBufferSize)))
                    {
                        for (int n; (n = input.Read(payload, 0, 184)) > 0; )
                        {
                            WritePacket(output, es.Pid, false, payload, 0, n);
                            done += n;
                            pProgress->Percent = (int)(done * 100 / total);
                        }
                    }
                }
            }
            PostProcess.Report(this);
            return MuxCore.TS_Error.TS_OK;
        }

        private byte[] Pmt()
        {
            List<byte> body = new List<byte> { (byte)(0xE0 | (PcrPid.Value >> 8)), (byte)PcrPid.Value };
            AddDescriptors(body, HdmvCopyControlDescriptor, BDSystemUseDescriptor);
            byte[] caption = CaptionDescriptor;
            foreach (EsInfo es in Streams)
            {
                body.AddRange(new byte[] { (byte)es.StreamType, (byte)(0xE0 | (es.Pid >> 8)), (byte)es.Pid });
                bool video = es.StreamType == 0x02 || es.StreamType == 0x1B || es.StreamType == 0xEA;
                AddDescriptors(body, video ? caption : null);
                if (video)
                {
                    caption = null;
                }
            }
            return body.ToArray();
        }

        // A 12-bit descriptor loop length, then the descriptors that are set.
        private static void AddDescriptors(List<byte> body, params byte[][] descriptors)
        {
            int start = body.Count;
            body.AddRange(new byte[2]);
            foreach (byte[] descriptor in descriptors)
            {
                if (descriptor != null)
                {
                    body.AddRange(descriptor);
                }
            }
            int length = body.Count - start - 2;
            body[start] = (byte)(0xF0 | (length >> 8));
            body[start + 1] = (byte)length;
        }

        // A long-form PSI section behind a pointer_field, in as many packets as it takes.
        private void WriteSection(Stream output, uint pid, byte tableId, ushort idExtension, byte[] body)
        {
            int length = body.Length + 9;
            byte[] payload = new byte[(length + 4 + 183) / 184 * 184];
            for (int i = 0; i < payload.Length; i++)
            {
                payload[i] = 0xFF;
            }
            payload[0] = 0;
            payload[1] = tableId;
            payload[2] = (byte)(0xB0 | (length >> 8));
            payload[3] = (byte)length;
            payload[4] = (byte)(idExtension >> 8);
            payload[5] = (byte)idExtension;
            payload[6] = 0xC1;
            payload[7] = 0;
            payload[8] = 0;
            body.CopyTo(payload, 9);
            uint crc = Crc32(payload, 1, length - 1);
            for (int i = 0; i < 4; i++)
            {
                payload[length + i] = (byte)(crc >> (24 - 8 * i));
            }
            for (int offset = 0; offset < payload.Length; offset += 184)
            {
                WritePacket(output, pid, offset == 0, payload, offset, 184);
            }
        }

        // MPEG-2's CRC-32: polynomial 0x04C11DB7, initial value 0xFFFFFFFF, not reflected.
        private static uint Crc32(byte[] data, int offset, int count)
        {
            uint crc = 0xFFFFFFFF;
            for (int i = offset; i < offset + count; i++)
            {
                crc ^= (uint)data[i] << 24;
                for (int bit = 0; bit < 8; bit++)
                {
                    crc = (crc & 0x80000000) != 0 ? (crc << 1) ^ 0x04C11DB7 : crc << 1;
                }
            }
            return crc;
        }

        // One source packet: copy_permission_indicator and arrival_time_stamp, then a TS packet
        // whose payload is filled up with adaptation field stuffing.
        private void WritePacket(Stream output, uint pid, bool unitStart, byte[] data, int offset, int count)
        {
            uint header = ((uint)CopyPermission & 3) << 30 | m_Ats;
            m_Ats = (m_Ats + m_AtsStep) & 0x3FFFFFFF;
            int cc;
            m_NextCc.TryGetValue(pid, out cc);
            m_NextCc[pid] = (cc + 1) & 0x0F;
            long packets;
            Packets.TryGetValue(pid, out packets);
            Packets[pid] = packets + 1;

            int stuffing = 184 - count;
            m_Packet[0] = (byte)(header >> 24);
            m_Packet[1] = (byte)(header >> 16);
            m_Packet[2] = (byte)(header >> 8);
            m_Packet[3] = (byte)header;
            m_Packet[4] = 0x47;
            m_Packet[5] = (byte)((unitStart ? 0x40u : 0u) | ((pid >> 8) & 0x1F));
            m_Packet[6] = (byte)pid;
            m_Packet[7] = (byte)((stuffing > 0 ? 0x30 : 0x10) | cc);
            if (stuffing > 0)
            {
                m_Packet[8] = (byte)(stuffing - 1);
                for (int i = 9; i < 8 + stuffing; i++)
                {
                    m_Packet[i] = (byte)(i == 9 ? 0x00 : 0xFF);
                }
            }
            Array.Copy(data, offset, m_Packet, 8 + stuffing, count);
            output.Write(m_Packet, 0, 192);
        }
    }
}
