/*
 * Declares the parameter types handed to a native transport-stream muxer and a partial CTSWrapper
 * class that drives it through unsafe pointers. The types are log bits, angle modes, tri-state
 * option flags, descriptor bytes, per-codec elementary-stream settings, and M2TS and caption
 * parameters. Setters such as SetDriveType and SetBufferSize only store values, which Create later
 * passes to the muxer. Create checks the call order, configures the muxer, runs CreateTS with a
 * pinned progress object, links the M2TS component and starts a worker thread. Pause, Resume and
 * Termination manage that thread, and Termination and Clean release resources through FreeObject.
 * Native error codes are mapped by ConvertError, stored in m_sExecuteStatus and reported through
 * ThrowMuxErr.
 */
using System;
using System.Threading;
using System.Runtime.InteropServices;
using MuxCommon;

namespace TS_Wapper {
    /// <summary>
    /// Each value is a distinct bit, so several can be OR-ed into one mask; for example AUI |
    /// PACKET gives 0x0009.
    /// </summary>
    [Serializable]
    public enum TSWRAP_LOG {
        TSWRAP_LOG_AUI          = 0x0001,
        TSWRAP_LOG_BUFFER       = 0x0002,
        TSWRAP_LOG_GENERAL      = 0x0004,
        TSWRAP_LOG_PACKET       = 0x0008,
    };
    /// <summary>
    /// Consecutive values 0 through 5, passed to SetAngleMode; a default-initialized field holds
    /// TSWRAP_AM_NON_ANGLE.
    /// </summary>
    [Serializable]
    public enum TSWRAP_AngleMode{
        TSWRAP_AM_NON_ANGLE                         = 0,    // Non-Angle
        TSWRAP_AM_NON_SEAMLESS_ANGLE                = 1,    // Non-Seamless Angle
        TSWRAP_AM_SEAMLESS_ANGLE                    = 2,    // Basic Seamless Angle
        TSWRAP_AM_SEAMLESS_ANGLE_WITH_DIFF_AUDIO    = 3,    // Audio-Divergence Seamless Angle
        TSWRAP_AM_SEAMLESS_ANGLE_WITH_DIFF_2ND_VIDEO= 4,   // PiP Angle with Basic Seamless Angle
        TSWRAP_AM_SEAMLESS_ANGLE_WITH_DIFF_AUDIO_2ND_VIDEO  = 5,  // PiP Angle with Audio-Divergence Seamless Angle
    };

    /// <summary>
    /// SetFlagParam reads these three states: VALID sets the target bit, INVALID clears it, and
    /// DEFAULT leaves the bit exactly as it was.
    /// </summary>
    [Serializable]
    public enum FLAG_PARAM { // to be used for an unsigned flag parameter of a structure which actually recieves the predetermined flag constants
        INVALID  = 2, // must use hard coding at value side
        VALID    = 1, // must use hard coding at value side
        DEFAULT  = 0 // or set the flag's LSB to 0 to let the function use a default setting for that flag (to be recommended)
    };

    /// <summary>
    /// Five tri-state options passed by value to SetMuxOption; sequential layout with Pack = 1
    /// keeps the fields in declaration order with no padding between them.
    /// </summary>
    [Serializable]
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 1, CharSet = System.Runtime.InteropServices.CharSet.Ansi), Microsoft.VisualC.MiscellaneousBits(1)]
    public struct MuxOptionFlags
    {
        public FLAG_PARAM MO_RecommendIGPTS;            // Use IGPTS instead of default PTS
        public FLAG_PARAM MO_VideoPrecedeIGPGAtStart;   // Prioritize the video over the audio for the IGPG(s) at the angle start
        public FLAG_PARAM MO_VideoPrecedeIGPGAtAll;     // Prioritize the video over the audio for all the IGPGs
        public FLAG_PARAM MO_SameAngleExtentSize;       // Include the copies of all the source multiplexed-stream-files in each angle
        public FLAG_PARAM MO_LocatedOnLocalStorage;     // Include the first program info twice (for authoring on a local drive)
    };

    /// <summary>
    /// Two groups of one-byte copy-control fields given to SetHdmvCopyControlDescriptor; each field
    /// takes a whole byte in this layout.
    /// </summary>
    [Serializable]
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 1, CharSet = System.Runtime.InteropServices.CharSet.Ansi), Microsoft.VisualC.MiscellaneousBits(1)]
    public class HdmvCopyControlDescriptor
    {
        [Serializable]
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 1, CharSet = System.Runtime.InteropServices.CharSet.Ansi), Microsoft.VisualC.MiscellaneousBits(1)]
        public struct private_data_byte1
        {
            public byte Reserved;
            public byte RetentionMoveMode;
            public byte RetentionState;
            public byte EPN;
            public byte CCI;
        };
        [Serializable]
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 1, CharSet = System.Runtime.InteropServices.CharSet.Ansi), Microsoft.VisualC.MiscellaneousBits(1)]
        public struct private_data_byte2
        {
            public byte Reserved2;
            public byte ImageConstraintToken;
            public byte APS;
        };

        /// <summary>
        /// Both groups start with every byte zero, so callers only assign the fields they need.
        /// </summary>
        public HdmvCopyControlDescriptor(){
            privateDataByte1 = new private_data_byte1();
            privateDataByte2 = new private_data_byte2();
        }

        public private_data_byte1 privateDataByte1;
        public private_data_byte2 privateDataByte2;
    };

    [Serializable]
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 1, CharSet = System.Runtime.InteropServices.CharSet.Ansi), Microsoft.VisualC.MiscellaneousBits(1)]
    public class BDSystemUseDescriptor
    {
        /// <summary>
        /// Null until the caller assigns an array; the raw bytes are handed over through
        /// SetBDSystemUseDescriptor.
        /// </summary>
        public byte[] PrivateDataBytes;
    };

    /// <summary>
    /// Fields common to every elementary stream passed to AddEs; with sequential layout these base
    /// fields come first, followed by the fields of whichever codec subclass is used.
    /// </summary>
    [Serializable]
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 1, CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
    public class AddEsPram {
        public StreamCodingType StreamType;
        public string VesFileName;
        public string MuiFileName;
        public UInt32 Pid;
        public UInt64 StartPts;
        public UInt32 ESData_RwBufferSize;
    }
    [Serializable]
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 1, CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
    public class AddEsPramMpeg2Video : AddEsPram{
        public byte VideoFormat;
        public byte FrameRate;
        public byte AspectRatio;
        public byte ProfileAndLevel;
    }
    [Serializable]
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 1, CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
    public class AddEsPramMpeg4Video : AddEsPram
    {
        [Serializable]
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 1, CharSet = System.Runtime.InteropServices.CharSet.Ansi), Microsoft.VisualC.MiscellaneousBits(1)]
        public class tagAVCVideo
        {
            public byte Profile_idc;
            public byte Level_idc;
            public bool Constraint_set0_flag;
            public bool Constraint_set1_flag;
            public bool Constraint_set2_flag;
            public byte AVC_compatible_flags;   /* 5b, reserved shall be '0' */
            public bool AVC_still_present;
            public bool AVC_24_hour_picture_flag;
        };
        [Serializable]
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 1, CharSet = System.Runtime.InteropServices.CharSet.Ansi), Microsoft.VisualC.MiscellaneousBits(1)]
        public class tagAVCTiming
        {
            public bool Hrd_management_valid_flag;
            public bool Picture_and_timing_info_preset;
            public bool _90kHz_flag;
            public UInt32 _N;
            public UInt32 _K;
            public UInt32 Num_units_in_tick;
            public bool Fixed_frame_rate_flag;
            public bool Temporal_poc_flag;
            public bool Picture_to_display_conversion_flag;
        };

        public byte VideoFormat;
        public byte FrameRate;
        public byte AspectRatio;
        public byte Profile_idc;
        public byte Level_idc;
        public bool bFrame_mbs_only_flag;
        public bool bLong_GOP;
        public tagAVCVideo AVCVideo;
        public tagAVCTiming AVCTiming;
    };
    [Serializable]
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 1, CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
    public class AddEsPramVC1Video : AddEsPram
    {
        public byte Profile;
        public byte Level;  // used in Simple & Main Profile
        public byte long_EPS;   // Size of the EPS
    }
    [Serializable]
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 1, CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
    public class AddEsPramAC3Audio : AddEsPram
    {
        /// <summary>
        /// Implicit values start at 0, so a newly constructed parameter object has DD_PRI until
        /// Ac3Type is assigned.
        /// </summary>
        [Serializable]
        public enum Ac3StreamType {
            DD_PRI,
            DDP_PRI,
            DLL_PRI,
            DDP_2ND_LO,  // 2nd Audio - Secondary Audio Presentation Path
            DDP_2ND_HI,  // 2nd Audio - Primary Audio Presentation Path
        };

        [Serializable]
        public enum MlpSamplingRate { //shifted
            MLP_NOT_USED,   // for DD
            MLP_48KHZ,
            MLP_96KHZ,
            MLP_192KHZ
        };

        public Ac3StreamType  Ac3Type;  // only for DD+
        public byte SampleRateCode;
        public byte Bsid;
        public byte BitRateCode;
        public byte Dsurmod;
        public byte Bsmod;
        public byte FullSvc;
        public byte Acmod;
        public byte LangCode;
        public byte LangCode2;
        public MlpSamplingRate MlpSamplingRateCode;
    }
    [Serializable]
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 1, CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
    public class AddEsPramLpcmAudio : AddEsPram
    {
        public byte ChannelAssignment; // originally for Blu-ray LPCM: not defined and reserved
        public byte SamplingFrequency;
        public byte BitsPerSample;
    }
    [Serializable]
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 1, CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
    public class AddEsPramDTSAudio : AddEsPram
    {
        [Serializable]
        public enum DtsStreamType {
            DTS_PRI,
            DTS_HD_LOSSY_PRI, // Lossy Primary XLL
            DTS_HD_XLL_PRI,   // Primary XLL
            DTS_HD_2ND_LO,    // 2nd Audio - Secondary Audio Presentation Path
            DTS_HD_2ND_HI,    // 2nd Audio - Primary Audio Presentation Path
        };

        public DtsStreamType  DtsType;
        public byte SamplingFrequency;
    }

    /// <summary>
    /// Passed by reference to M2TS; TSPathName is a managed string that the marshaller converts
    /// under the Ansi character set.
    /// </summary>
    [Serializable]
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 1, CharSet = System.Runtime.InteropServices.CharSet.Ansi), Microsoft.VisualC.MiscellaneousBits(1)]
    public struct M2TSPram {
        public string TSPathName;
        public UInt64 LogFlag;
    };

	[Serializable]
	[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 1, CharSet = System.Runtime.InteropServices.CharSet.Ansi), Microsoft.VisualC.MiscellaneousBits(1)]
	public struct SetCaptionParam {
        /// <summary>
        /// Null by default; the trailing note says it holds three language bytes.
        /// </summary>
        public byte[] Language;     // [3]
        public byte CcType;
        public byte Line21Field;
        public byte CaptionServiceNumber;
        public byte EasyReader;
        public byte WideAspectRatio;
    };

	/// <summary>
	/// Passed by reference to AttachM2ts along with a record rate.
	/// </summary>
	[Serializable]
	[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 1, CharSet = System.Runtime.InteropServices.CharSet.Ansi), Microsoft.VisualC.MiscellaneousBits(1)]
	public struct AttachM2TSParam {
        public string TSFileName;
        public UInt32 ulRecRate;
    };

    /// <summary>
    /// Each bool result is marshalled as a single byte (U1); a false result means the call failed.
    /// The three void setters near the end return no status at all.
    /// </summary>
    public interface ITSComp : IMuxComp
    {
        // --------------------------------------
        //   Multiplexing

        [return: MarshalAs(UnmanagedType.U1)]
        bool AddEs(AddEsPram pADDES_STRUCT);                     // for required additional stream

        [return: MarshalAs(UnmanagedType.U1)]
        bool SetCopyPermissionIndicator(byte uiPermission);

        // --------------------------------------
        //   Transport-Stream Writing

        [return: MarshalAs(UnmanagedType.U1)]
        bool M2TS(ref M2TSPram pM2TSPram);

        [return: MarshalAs(UnmanagedType.U1)]
        bool AddStcSequence();                                   // for prepare of PSI/PCR generation (It must be called after All Blu-ray Stream file puts, and Created files were clean).

        // --------------------------------------
        //   Drive Type

        [return: MarshalAs(UnmanagedType.U1)]
        bool SetApplicationType(MuxAppType applicationType);

        [return: MarshalAs(UnmanagedType.U1)]
        bool AttachM2ts(ref AttachM2TSParam pAttachM2TSParam);

        [return: MarshalAs(UnmanagedType.U1)]
        bool ConnectM2ts(String TSFileName);

        [return: MarshalAs(UnmanagedType.U1)]
        bool SetDriveType(MuxDriveType DriveType);

        [return: MarshalAs(UnmanagedType.U1)]
        bool SetBufferSize(UInt32 OutPutRwBufferSize, UInt32 IntermediatefileRwBufferSize);

        // --------------------------------------
        //   Seamless Angle Setting

        [return: MarshalAs(UnmanagedType.U1)]
        bool SetAngleMode(TSWRAP_AngleMode angleMode);

        [return: MarshalAs(UnmanagedType.U1)]
        bool SetConnectionMode(MuxConnectionMode connectionMode);

        [return: MarshalAs(UnmanagedType.U1)]
        bool Create();

        // --------------------------------------
        //   Caption Descriptor Setting

		[return: MarshalAs(UnmanagedType.U1)]
		bool SetCaptionServiceDescriptor(ref SetCaptionParam pSetCaptionParam);

        // --------------------------------------

        [return: MarshalAs(UnmanagedType.U1)]
        bool Clean();

        // --------------------------------------
        //  Additional Descriptors Prepared for After Release of Ad_note 2nd Edition

        String GetTSCoreVersionNumber();

		/// <summary>
		/// Returns nothing, so a caller cannot tell from this call whether the descriptor was
		/// accepted.
		/// </summary>
		void SetBDSystemUseDescriptor(BDSystemUseDescriptor SystemUseDescriptor);

		void SetHdmvCopyControlDescriptor(HdmvCopyControlDescriptor CControlDescrptor);

		void SetMuxOption(MuxOptionFlags optionFlags);
    }

    public partial class CTSWrapper : CMuxBase, ITSComp
    {
        // for Thread
        private Thread m_pProcThread;

        // for Core
        unsafe private ts_comp.CTsMuxer* m_pTsMuxer;

        // for M2TS
        private cm2ts.CM2ts m_pCm2TS;
        /// <summary>
        /// Create passes element 0 of this array to SetTsInfo as the transport-stream file name.
        /// </summary>
        private String[] m_pM2TSFileName;
        /// <summary>
        /// When m_CurrentM2ts is 0, Create needs this set to go ahead; Clean resets it to false.
        /// </summary>
        private bool m_bAlreadyAttached;

        // for STC Sequence
        unsafe private ts_comp.CStcSequence* m_pCStcSequence;

        // for GetProgress
        private cstc.CProgress m_pProgress;

        // for Error
        private MuxStatusCode m_sExecuteStatus;


        /// <summary>
        /// Reset to false by Clean so that a new STC sequence can be added afterwards.
        /// </summary>
        private bool m_bAddStcSequenceDone;
        /// <summary>
        /// Set to 0 by Create once CreateTS succeeds.
        /// </summary>
        private int m_CurrentCreate;
        /// <summary>
        /// Create reads a negative value as "M2TS not yet called" and rejects it. Zero is accepted
        /// only if an M2TS is attached, and any positive value passes.
        /// </summary>
        private int m_CurrentM2ts;

        /// <summary>
        /// Set once Create has linked the M2TS component, and it blocks a second Create until Clean
        /// clears it.
        /// </summary>
        private bool m_bCreateDone;
        /// <summary>
        /// Set to true at the start of the muxing part of Create.
        /// </summary>
        private bool m_bProgress;
        /// <summary>
        /// Tracks whether the worker thread is suspended, so Pause and Resume never suspend or
        /// resume twice, and Termination knows to resume before joining.
        /// </summary>
        private bool m_bPause;

        /// <summary>
        /// Holds a MuxCore.DriveKind value cast to int, chosen by SetDriveType and switched on in
        /// Create.
        /// </summary>
        private int m_MediaType;
        /// <summary>
        /// This and the following size are applied only when Create calls SetTsInfoEx.
        /// </summary>
        private UInt32 m_OutPutRwBufferSize;
        private UInt32 m_IntermediatefileRwBufferSize;

        // ------------------------------------
        // トラップエラーをTSDgbMsg.tsに置き換える
        // ------------------------------------
        private MuxStatusCode ConvertError(MuxCore.TS_Error pTSErr)
        {
            // Assigned in every switch branch and in the catch path, so the method always returns
            // a definite code.
            MuxStatusCode Ret;
            try
            {
                // A direct one-to-one mapping from native to wrapper codes; for example
                // ERR_TS_INVALID_STATE becomes MUX_TS_INVALID_STATE, TS_OK becomes MUX_OK, and any
                // code not listed falls to MUX_TS_UNKNOWN_ERROR.
                switch (pTSErr)
                {
                    case MuxCore.TS_Error.ERR_TS_INVALID_INPUT:
                        Ret = MuxStatusCode.MUX_TS_INVALID_INPUT; break;
                    case MuxCore.TS_Error.ERR_TS_INVALID_STREAM_TYPE:
                        Ret = MuxStatusCode.MUX_TS_INVALID_STREAM_TYPE; break;
                    case MuxCore.TS_Error.ERR_TS_CANNOT_OPEN_FILE:
                        Ret = MuxStatusCode.MUX_TS_CANNOT_OPEN_FILE; break;
                    case MuxCore.TS_Error.ERR_TS_SEQ_ADDED_ALREADY:
                        Ret = MuxStatusCode.MUX_TS_SEQ_ADDED_ALREADY; break;
                    case MuxCore.TS_Error.ERR_TS_INVALID_ANGLE_MODE:
                        Ret = MuxStatusCode.MUX_TS_INVALID_ANGLE_MODE; break;
                    case MuxCore.TS_Error.ERR_TS_INVALID_CONNECTION_DATA:
                        Ret = MuxStatusCode.MUX_TS_INVALID_CONNECTION_DATA; break;
                    case MuxCore.TS_Error.ERR_TS_INVALID_CLIP_INFO:
                        Ret = MuxStatusCode.MUX_TS_INVALID_CLIP_INFO; break;
                    case MuxCore.TS_Error.ERR_TS_INVALID_PIP_DATA:
                        Ret = MuxStatusCode.MUX_TS_INVALID_PIP_DATA; break;
                    case MuxCore.TS_Error.ERR_TS_INVALID_STC_SEQUENCE:
                        Ret = MuxStatusCode.MUX_TS_INVALID_STC_SEQUENCE; break;
                    case MuxCore.TS_Error.ERR_TS_INVALID_CLIP_COUNT:
                        Ret = MuxStatusCode.MUX_TS_INVALID_CLIP_COUNT; break;
                    case MuxCore.TS_Error.ERR_TS_INVALID_M2TS_ORDER:
                        Ret = MuxStatusCode.MUX_TS_INVALID_M2TS_ORDER; break;
                    case MuxCore.TS_Error.ERR_TS_INVALID_M2TS_FILE:
                        Ret = MuxStatusCode.MUX_TS_INVALID_M2TS_FILE; break;
                    case MuxCore.TS_Error.ERR_TS_INVALID_COPIED_M2TS_PKT_COUNT:
                        Ret = MuxStatusCode.MUX_TS_INVALID_COPIED_M2TS_PKT_COUNT; break;
                    case MuxCore.TS_Error.ERR_TS_EMPTY_PROGRAM_INFO:
                        Ret = MuxStatusCode.MUX_TS_EMPTY_PROGRAM_INFO; break;
                    case MuxCore.TS_Error.ERR_TS_INVALID_PROGRAM_INFO:
                        Ret = MuxStatusCode.MUX_TS_INVALID_PROGRAM_INFO; break;
                    case MuxCore.TS_Error.ERR_TS_INVALID_STATE:
                        Ret = MuxStatusCode.MUX_TS_INVALID_STATE; break;
                    case MuxCore.TS_Error.TS_OK:
                        Ret = MuxStatusCode.MUX_OK; break;
                    default:
                        Ret = MuxStatusCode.MUX_TS_UNKNOWN_ERROR; break;
                }
            }
            catch (Exception pEx)
            {
                // MuxApplicationException is passed through unchanged so the caller still sees it.
                // Every other exception is reported as MUX_FILE_IO_ERROR and also stored in
                // m_sExecuteStatus.
                if (pEx.GetType().Equals(typeof(MuxApplicationException)))
                {
                    //ここで捕まえてはいけない
                    throw pEx;
                }
                else
                {
                    m_sExecuteStatus = MuxStatusCode.MUX_FILE_IO_ERROR;
                    ThrowMuxErr(MuxStatusCode.MUX_FILE_IO_ERROR, pEx.Message);
                    // Gives a return value in case ThrowMuxErr returns rather than throws.
                    Ret = MuxStatusCode.MUX_FILE_IO_ERROR;
                }
            }
            return Ret;
        }

        // ------------------------------------
        // Constructer
        // ------------------------------------

        public CTSWrapper(ErrorDelegate pED, WarningDelegate pWD)
            : base(pED, pWD)
        {
            Initialize();
        }

        // ------------------------------------
        // Set Drive Type
        // ------------------------------------

        [return: MarshalAs(UnmanagedType.U1)]
        public override bool SetDriveType(MuxDriveType DriveType)
        {
            // Only HARD_DISK_DIRVE selects HDD; every other drive type, including unlisted values,
            // selects BD, and the method always returns true.
            if (DriveType == MuxDriveType.HARD_DISK_DIRVE)
            {
                m_MediaType = (int)MuxCore.DriveKind.HDD;
            }
            else
            {
                m_MediaType = (int)MuxCore.DriveKind.BD;
            }
            return true;             
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public override bool SetBufferSize(UInt32 OutPutRwBufferSize, UInt32 IntermediatefileRwBufferSize)
        {
            // Only stored here; the values reach the muxer when Create calls SetTsInfoEx.
            m_OutPutRwBufferSize = OutPutRwBufferSize;
            m_IntermediatefileRwBufferSize = IntermediatefileRwBufferSize;
            return true;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public override bool Create()
        {
            // Stays true unless the catch block runs; each earlier failure returns false directly.
            bool Ret = true;
            ts_pp.TsPostProcess TsPostProcess;
            int iNumError;
            MuxStatusCode retCode;

            try
            {
                //ワーカースレッドがAliveの時は禁止
                if (m_pProcThread != null && true == m_pProcThread.IsAlive)
                {
                    // Each precondition failure is reported as MUX_SYSTEM_BUSY with its own
                    // message, also stored in m_sExecuteStatus, and Create stops before touching
                    // the muxer.
                    m_sExecuteStatus = MuxStatusCode.MUX_SYSTEM_BUSY;
                    ThrowMuxErr(m_sExecuteStatus, "The Mux function under processing is not completed");
                    return false;
                }
                // A negative count means M2TS has not been called yet, so element 0 of the
                // file-name array may not be set.
                if (m_CurrentM2ts < 0)
                {
                    m_sExecuteStatus = MuxStatusCode.MUX_SYSTEM_BUSY;
                    ThrowMuxErr(m_sExecuteStatus, "Not call M2TS function yet");
                    return false;
                }
                // For example, m_CurrentM2ts = 0 with nothing attached is rejected, 0 with an
                // attachment goes ahead, and 1 goes ahead whatever the attachment state.
                if ((0 == m_CurrentM2ts) && (false == m_bAlreadyAttached))
                {
                    m_sExecuteStatus = MuxStatusCode.MUX_SYSTEM_BUSY;
                    ThrowMuxErr(m_sExecuteStatus, "There is no attached M2TS.");
                    return false;
                }
                // Create runs once per cycle; Clean clears this flag so it can run again.
                if (true == m_bCreateDone)
                {
                    m_sExecuteStatus = MuxStatusCode.MUX_SYSTEM_BUSY;
                    ThrowMuxErr(m_sExecuteStatus, "The Create function was already performed");
                    return false;
                }

                // Set before any muxer call, so it is already true if a later step fails.
                m_bProgress = true;
                unsafe
                {
                    // The post-process object takes the log callback and log level from the base
                    // class and is handed to CreateTS below.
                    TsPostProcess = new ts_pp.TsPostProcess(m_sLogFunc, m_iLogLevel);
                    // HDD and BD map to their named native drive kinds; any other stored value is
                    // cast straight to the native enum. Each branch calls SetTsInfo with the first
                    // file name, then SetTsInfoEx with the two buffer sizes.
                    switch (m_MediaType)
                    {
                        case (int)MuxCore.DriveKind.HDD:
                            iNumError = (int)(m_pTsMuxer->SetTsInfo(ts_comp.CTsMuxer.DriveKind.HDD_DRIVE, m_pM2TSFileName[0]));
                            if (iNumError != (int)MuxCore.TS_Error.TS_OK)
                            {
                                // Pattern used for every native call here: convert the code, store
                                // it, report it with the raw number appended to the message, and
                                // return false.
                                retCode = ConvertError((MuxCore.TS_Error)iNumError);
                                m_sExecuteStatus = retCode;
                                ThrowMuxErr(retCode, "CTsMuxer SetTsInfo error" + iNumError);
                                return false;
                            }

                            iNumError = (int)(m_pTsMuxer->SetTsInfoEx(ts_comp.CTsMuxer.DriveKind.HDD_DRIVE, m_OutPutRwBufferSize, m_IntermediatefileRwBufferSize));
                            if (iNumError != (int)MuxCore.TS_Error.TS_OK)
                            {
                                retCode = ConvertError((MuxCore.TS_Error)iNumError);
                                m_sExecuteStatus = retCode;
                                ThrowMuxErr(retCode, "CTsMuxer SetTsInfo error" + iNumError);
                                return false;
                            }
                            break;
                        case (int)MuxCore.DriveKind.BD:
                            iNumError = (int)(m_pTsMuxer->SetTsInfo(ts_comp.CTsMuxer.DriveKind.BD_DRIVE, m_pM2TSFileName[0]));
                            if (iNumError != (int)MuxCore.TS_Error.TS_OK)
                            {
                                retCode = ConvertError((MuxCore.TS_Error)iNumError);
                                m_sExecuteStatus = retCode;
                                ThrowMuxErr(retCode, "CTsMuxer SetTsInfo error" + iNumError);
                                return false;
                            }

                            iNumError = (int)(m_pTsMuxer->SetTsInfoEx(ts_comp.CTsMuxer.DriveKind.BD_DRIVE, m_OutPutRwBufferSize, m_IntermediatefileRwBufferSize));
                            if (iNumError != (int)MuxCore.TS_Error.TS_OK)
                            {
                                retCode = ConvertError((MuxCore.TS_Error)iNumError);
                                m_sExecuteStatus = retCode;
                                ThrowMuxErr(retCode, "CTsMuxer SetTsInfo error" + iNumError);
                                return false;
                            }
                            break;
                        default:
                            iNumError = (int)(m_pTsMuxer->SetTsInfo((ts_comp.CTsMuxer.DriveKind)m_MediaType, m_pM2TSFileName[0]));
                            if (iNumError != (int)MuxCore.TS_Error.TS_OK)
                            {
                                retCode = ConvertError((MuxCore.TS_Error)iNumError);
                                m_sExecuteStatus = retCode;
                                ThrowMuxErr(retCode, "CTsMuxer SetTsInfo error" + iNumError);
                                return false;
                            }

                            iNumError = (int)(m_pTsMuxer->SetTsInfoEx((ts_comp.CTsMuxer.DriveKind)m_MediaType, m_OutPutRwBufferSize, m_IntermediatefileRwBufferSize));
                            if (iNumError != (int)MuxCore.TS_Error.TS_OK)
                            {
                                retCode = ConvertError((MuxCore.TS_Error)iNumError);
                                m_sExecuteStatus = retCode;
                                ThrowMuxErr(retCode, "CTsMuxer SetTsInfo error" + iNumError);
                                return false;
                            }
                            break;
                    }

                    // m_pProgress is a field of a heap object, so its address can only be taken
                    // while it is pinned. The pointer given to CreateTS is valid for pinning only
                    // inside this block.
                    fixed (cstc.CProgress* pProgress = &m_pProgress)
                    {
                        iNumError = (int)(m_pTsMuxer->CreateTS(TsPostProcess, pProgress));
                    }
                    if (iNumError != (int)MuxCore.TS_Error.TS_OK)
                    {
                        retCode = ConvertError((MuxCore.TS_Error)iNumError);
                        m_sExecuteStatus = retCode;
                        ThrowMuxErr(retCode, "CTsMuxer CreateTS error" + iNumError);
                        return false;
                    }
                    // Reached only when CreateTS returned TS_OK.
                    m_CurrentCreate = 0;

                    // Hands the M2TS component's interface to the muxer as the input-file
                    // attribute source; this must succeed before the worker thread is started.
                    iNumError = (int)(m_pTsMuxer->SetCompObject((ts_comp.ICmuxPtr*)m_pCm2TS.GetInterface(1),
                                                                    ts_comp.StreamTypeEnum.INPUT_FILE_ATTR));
                    if (iNumError != (int)MuxCore.TS_Error.TS_OK)
                    {
                        retCode = ConvertError((MuxCore.TS_Error)iNumError);
                        m_sExecuteStatus = retCode;
                        ThrowMuxErr(retCode, "CTsMuxer SetCompObject error" + iNumError);
                        return false;
                    }
                    // Set before the thread starts, so a failure while starting still blocks a
                    // repeat Create.
                    m_bCreateDone = true;

                    // The worker runs ProcThreadMain; Create returns true once Start is called and
                    // does not wait for the thread.
                    m_pProcThread = new Thread(ProcThreadMain);
                    m_pProcThread.Name = "TS Create Thread";
                    if (null == m_pProcThread)
                    {
                        m_sExecuteStatus = MuxStatusCode.MUX_HEAP_ALLOC_ERROR;
                        ThrowMuxErr(m_sExecuteStatus, "Fail to create thread.");
                        return false;
                    }

                    // Tells Termination that a worker thread was started and may need to be waited
                    // for.
                    m_bUsedTsLib = true;
                    m_pProcThread.Start();
                }
            }
            catch (Exception pEx)
            {
                if (pEx.GetType().Equals(typeof(MuxApplicationException)))
                {
                    //ここで捕まえてはいけない
                    throw pEx;
                }
                else
                {
                    m_sExecuteStatus = MuxStatusCode.MUX_FILE_IO_ERROR;
                    ThrowMuxErr(MuxStatusCode.MUX_FILE_IO_ERROR, pEx.Message);
                    Ret = false;
                }
            }
            return Ret;
        }

        public override unsafe string GetTSCoreVersionNumber()
        {
            // Copies the null-terminated text returned by the native muxer into a new managed
            // string.
            return new string(ts_comp.CTsMuxer.GetTSCoreVersionNumber());
        }
        [return: MarshalAs(UnmanagedType.U1)]
        public override bool Clean()
        {
            bool bRet = true;
            try
            {
                // Resets the three state flags so the M2TS, STC-sequence and Create steps can be
                // repeated, then releases resources; waiting for the worker thread is done by
                // Termination, not here.
                m_bAddStcSequenceDone = false;
                m_bCreateDone = false;
                m_bAlreadyAttached = false;

                bRet = FreeObject();
            }
            catch (Exception pEx)
            {
                if (pEx.GetType().Equals(typeof(MuxApplicationException)))
                {
                    //ここで捕まえてはいけない
                    throw pEx;
                }
                else
                {
                    m_sExecuteStatus = MuxStatusCode.MUX_FILE_IO_ERROR;
                    ThrowMuxErr(MuxStatusCode.MUX_FILE_IO_ERROR, pEx.Message);
                    bRet = false;
                }
            }
            return bRet;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public override bool Resume()
        {
            bool bRet = true;
            try
            {
                // Returns false when there is no live worker thread; if the thread is alive but
                // not paused, it returns true and changes nothing.
                if (m_pProcThread != null && true == m_pProcThread.IsAlive)
                {
                    if (m_bPause == true)
                    {
                        m_pProcThread.Resume();
                        m_bPause = false;
                    }
                }
                else
                {
                    return false;
                }
            }
            catch (Exception pEx)
            {
                if (pEx.GetType().Equals(typeof(MuxApplicationException)))
                {
                    //ここで捕まえてはいけない
                    throw pEx;
                }
                else
                {
                    m_sExecuteStatus = MuxStatusCode.MUX_FILE_IO_ERROR;
                    ThrowMuxErr(MuxStatusCode.MUX_FILE_IO_ERROR, pEx.Message);
                    bRet = false;
                }
            }
            return bRet;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public override bool Pause()
        {
            bool bRet = true;
            try
            {
                // Like Resume, this returns false without a live worker thread, and the m_bPause
                // check means a second Pause does nothing.
                if (m_pProcThread != null && true == m_pProcThread.IsAlive)
                {
                    if (m_bPause == false)
                    {
                        m_pProcThread.Suspend();
                        m_bPause = true;
                    }
                }
                else
                {
                    return false;
                }
            }
            catch (Exception pEx)
            {
                if (pEx.GetType().Equals(typeof(MuxApplicationException)))
                {
                    //ここで捕まえてはいけない
                    throw pEx;
                }
                else
                {
                    m_sExecuteStatus = MuxStatusCode.MUX_FILE_IO_ERROR;
                    ThrowMuxErr(MuxStatusCode.MUX_FILE_IO_ERROR, pEx.Message);
                    bRet = false;
                }
            }
            return bRet;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public override bool Termination(int millisecondsTimeout)
        {
            bool bRet = true;
            try
            {
                // Waiting happens only if Create started a worker thread; FreeObject runs either
                // way.
                if (true == m_bUsedTsLib)
                {
                    //スレッド終了まで待つ
                    if (m_pProcThread != null && true == m_pProcThread.IsAlive)
                    {
                        // A suspended thread cannot run to its end, so it is resumed first;
                        // otherwise Join would always use up the whole timeout.
                        if (true == m_bPause)
                        {
                            m_pProcThread.Resume();
                            m_bPause = false;
                        }
                        // Join follows the usual Thread.Join rules: Timeout.Infinite (-1) waits
                        // without limit and 0 only checks. For example, Termination(5000) waits up
                        // to five seconds, then aborts the thread and drops the reference.
                        if (false == m_pProcThread.Join(millisecondsTimeout))
                        {
                            m_pProcThread.Abort();
                            m_pProcThread = null;
                        }
                    }
                    m_bUsedTsLib = false;
                }
                bRet = FreeObject();
            }
            catch (Exception pEx)
            {
                if (pEx.GetType().Equals(typeof(MuxApplicationException)))
                {
                    //ここで捕まえてはいけない
                    throw pEx;
                }
                else
                {
                    m_sExecuteStatus = MuxStatusCode.MUX_FILE_IO_ERROR;
                    ThrowMuxErr(MuxStatusCode.MUX_FILE_IO_ERROR, pEx.Message);
                    bRet = false;
                }
            }
            return bRet;
        }

        // ------------------------------------
        // Utilities
        // ------------------------------------
        private void SetFlagParam(ref UInt32 Muxflags, FLAG_PARAM fp, UInt32 setflag)
        {
			// Worked example: with Muxflags = 0x05 and setflag = 0x04, INVALID gives 0x01 and
			// VALID leaves 0x05; with setflag = 0x02, VALID gives 0x07. DEFAULT leaves Muxflags
			// unchanged in every case.
			if (fp == FLAG_PARAM.VALID)
            {	//valid
                Muxflags |= setflag;
            }
            else if (fp == FLAG_PARAM.INVALID)
            {	//invalid
                Muxflags &= ~setflag;
            }
        }

        /// <summary>
        /// Copies an ANSI conversion of strSrc into a fixed-size native buffer. It returns the
        /// bytes written including the terminator, 0 if the text had to be cut, the byte count
        /// needed when pchDst is null, or -1 after a non-application exception.
        /// </summary>
        private unsafe int Str2Char(String strSrc, sbyte* pchDst, int iMaxLen)
        {
            sbyte* pchSrc;
            int iLen;

            try
            {
                // The managed string is converted into a null-terminated ANSI copy in unmanaged
                // memory, and strlen then measures it in bytes, not characters.
                IntPtr strSrcp = Marshal.StringToHGlobalAnsi(strSrc);
                pchSrc = (sbyte*)strSrcp;

                iLen = (int)MuxModule.strlen(pchSrc);

                if (pchDst != null)
                {
                    // The strict comparison leaves room for the terminator: "abc" has length 3 and
                    // fits when iMaxLen is 4 or more, and then returns 4.
                    if (iMaxLen > iLen)
                    {
                        sbyte* pchS = pchSrc;
                        sbyte* pchD = pchDst;
                        sbyte chC;

                        do
                        {
                            // The loop tests the character after copying it, so the terminating
                            // zero is copied too.
                            chC = *pchD++ = *pchS++;
                        } while (chC != '\0');

                        iLen++;
                    }
                    else
                    {
                        // Truncation path: with "abc" and iMaxLen 3, strncpy copies "abc" without
                        // a terminator, the next line overwrites the last byte to leave "ab", and
                        // 0 is returned.
                        MuxModule.strncpy(pchDst, pchSrc, (uint)iMaxLen);
                        pchDst[iMaxLen - 1] = (sbyte)'\0';
                        iLen = 0;
                    }
                }
                else
                {
                    // With no destination, the result is the buffer size needed including the
                    // terminator; for "abc" that is 4.
                    iLen++;
                }

                // Releases the unmanaged ANSI copy made by StringToHGlobalAnsi once copying is
                // done.
                Marshal.FreeHGlobal(strSrcp);
            }
            catch (Exception pEx)
            {
                if (pEx.GetType().Equals(typeof(MuxApplicationException)))
                {
                    //ここで捕まえてはいけない
                    throw pEx;
                }
                else
                {
                    m_sExecuteStatus = MuxStatusCode.MUX_FILE_IO_ERROR;
                    ThrowMuxErr(MuxStatusCode.MUX_FILE_IO_ERROR, pEx.Message);
                    iLen = -1;
                }
            }
            return iLen;
        }
    }
}
