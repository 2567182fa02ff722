/*
 * Wraps a TS multiplexer core behind a managed API. Most public methods convert their arguments:
 * names become zero-terminated sbyte buffers on the stack, enums become ints, and bit fields
 * become bytes. They then call the core through m_pTsMuxer or the M2TS component, and CheckTsError
 * turns a non-OK result into a MuxStatusCode. Failures go to the error delegate or, without one,
 * are thrown as MuxApplicationException; any other exception is recorded as MUX_FILE_IO_ERROR.
 * M2TS has to run before ConnectM2ts, FreeObject releases the core objects and restores
 * Initialize's state, and ProcThreadMain runs the core on a worker thread and clears the flag that
 * GetProgress reports.
 */
using System;
using System.IO;
using System.Threading;
using System.Runtime.InteropServices;
using MuxCommon;

namespace TS_Wapper {
    public partial class CTSWrapper
    {
        /// <summary>
        /// Size in sbytes of each stackalloc name buffer, also passed to Str2Char as the buffer's
        /// length.
        /// </summary>
        private const int MAX_PATH = 260;

        // for Core
        private bool m_bUsedTsLib;

        // for Log
        private ts_pp.LogFunction m_sLogFunc;
        /// <summary>
        /// Holds the LogFlag of the last M2TS call, cast to int so only its low 32 bits are kept;
        /// Initialize resets it to 0.
        /// </summary>
        private int m_iLogLevel;

        // ------------------------------------
        // Core objects and starting state
        // ------------------------------------
        private unsafe void Initialize()
        {
            // A new muxer on the native heap; FreeObject releases it with CTsMuxer.Delete before
            // this line runs again.
            m_pTsMuxer = ts_comp.CTsMuxer.New();
            // Null until AddStcSequence allocates it, which lets FreeObject free it only when it
            // exists.
            m_pCStcSequence = null;
            m_pCm2TS = new cm2ts.CM2ts();
            // Slot 0 holds the output name from M2TS; ConnectM2ts grows the array for each
            // connected file.
            m_pM2TSFileName = new String[1];
            m_bAlreadyAttached = false;
            m_pProgress = new cstc.CProgress();
            m_sExecuteStatus = MuxStatusCode.MUX_OK;
            m_bAddStcSequenceDone = false;
            m_CurrentCreate = 0;
            // -1 marks that M2TS has not been called yet; ConnectM2ts refuses to run while it is
            // below zero.
            m_CurrentM2ts = -1;
            m_bCreateDone = false;
            m_bProgress = false;
            m_bPause = false;
            // The drive kind is kept as an int and starts as HDD.
            m_MediaType = (int)MuxCore.DriveKind.HDD;
            m_OutPutRwBufferSize = 0;
            m_IntermediatefileRwBufferSize = 0;
            m_bUsedTsLib = false;
            m_sLogFunc = null;
            m_iLogLevel = 0;
        }

        /// <summary>
        /// Releases the core objects and leaves the fresh state, ready for another mux.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        private unsafe bool FreeObject()
        {
            // Deleting has to come before Initialize, which overwrites m_pTsMuxer and
            // m_pCStcSequence and would otherwise lose the pointers still holding native memory.
            ts_comp.CTsMuxer.Delete(m_pTsMuxer);
            if (m_pCStcSequence != null)
            {
                Marshal.FreeHGlobal((IntPtr)m_pCStcSequence);
            }
            Initialize();
            // Returns true in every case; nothing in these steps reports a failure.
            return true;
        }

        // ------------------------------------
        // Worker thread of Create
        // ------------------------------------
        private unsafe void ProcThreadMain()
        {
            try
            {
                int iNumError;
                // Pins m_pProgress, a field of this object, so the core can write Percent through
                // the pointer while GetProgress reads the same field. The pin lasts only for the
                // Run call.
                fixed (cstc.CProgress* pProgress = &m_pProgress)
                {
                    iNumError = (int)(m_pTsMuxer->Run(pProgress));
                }
                // On success the status is reset to MUX_OK; on failure CheckTsError has already
                // stored the converted code and reported it.
                if (CheckTsError(iNumError, "CTsMuxer Run error"))
                {
                    m_sExecuteStatus = MuxStatusCode.MUX_OK;
                }
            }
            catch (ThreadAbortException)
            {
                // Termination stopped the run.
            }
            catch (Exception pEx)
            {
                // No exception leaves the worker: without an error delegate the status alone tells.
                if (!pEx.GetType().Equals(typeof(MuxApplicationException)))
                {
                    // A MuxApplicationException is skipped because CheckTsError stored its status
                    // before ThrowMuxErr threw it.
                    m_sExecuteStatus = MuxStatusCode.MUX_FILE_IO_ERROR;
                    if (m_pErrorDelegate != null)
                    {
                        // The null test keeps ThrowMuxErr from throwing on the worker thread.
                        ThrowMuxErr(MuxStatusCode.MUX_FILE_IO_ERROR, pEx.Message);
                    }
                }
            }
            finally
            {
                // Cleared on every path, abort included, so GetProgress turns false and a polling
                // loop like the example's ends.
                m_bProgress = false;
            }
        }

        /// <summary>
        /// Reports a core error through ConvertError and ThrowMuxErr; true where the core gave TS_OK.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        private bool CheckTsError(int iNumError, String strMessage)
        {
            // Any code other than TS_OK is converted and reported. For example, strMessage
            // "CTsMuxer Run error" with code 3 gives the message "CTsMuxer Run error3".
            if (iNumError != (int)MuxCore.TS_Error.TS_OK)
            {
                MuxStatusCode retCode = ConvertError((MuxCore.TS_Error)iNumError);
                // The status is stored before ThrowMuxErr, so it is recorded even when the call
                // throws.
                m_sExecuteStatus = retCode;
                ThrowMuxErr(retCode, strMessage + iNumError);
                // Reached only when an error delegate handled the report.
                return false;
            }
            return true;
        }

        // ------------------------------------
        // Progress and status
        // ------------------------------------
        [return: MarshalAs(UnmanagedType.U1)]
        public bool GetProgress(ref int iProgress)
        {
            // Percent keeps its last value after the run, so a caller can still read it once this
            // method returns false.
            iProgress = m_pProgress.Percent;
            // Becomes false once ProcThreadMain's finally block has run.
            return m_bProgress;
        }

        public MuxStatusCode GetExecuteStatus()
        {
            return m_sExecuteStatus;
        }

        // ------------------------------------
        // Multiplexing
        // ------------------------------------
        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool AddEs(AddEsPram pADDES_STRUCT)
        {
            bool bRet = true;
            try
            {
                // Both buffers live on this method's stack and are gone when AddEs returns.
                sbyte* pchVesFileName = stackalloc sbyte[MAX_PATH];
                sbyte* pchMuiFileName = stackalloc sbyte[MAX_PATH];
                Str2Char(pADDES_STRUCT.VesFileName, pchVesFileName, MAX_PATH);
                // A null MuiFileName is passed to the core as an empty string.
                Str2Char(pADDES_STRUCT.MuiFileName ?? String.Empty, pchMuiFileName, MAX_PATH);
                // The StreamCodingType value itself reaches the core as a uint, together with the
                // PID, start PTS and buffer size as given.
                bRet = CheckTsError((int)(m_pTsMuxer->AddEs((uint)pADDES_STRUCT.StreamType, pADDES_STRUCT.Pid, pchVesFileName, pchMuiFileName,
                                                              pADDES_STRUCT.StartPts, pADDES_STRUCT.ESData_RwBufferSize)),
                                    "CTsMuxer AddEs error");
            }
            catch (Exception pEx)
            {
                // Lets an error that CheckTsError already reported pass on, instead of being
                // reported a second time as a file error.
                if (pEx.GetType().Equals(typeof(MuxApplicationException)))
                {
                    //ここで捕まえてはいけない
                    throw pEx;
                }
                else
                {
                    // Any other exception, whatever its cause, becomes MUX_FILE_IO_ERROR. With a
                    // delegate set, the method then returns false.
                    m_sExecuteStatus = MuxStatusCode.MUX_FILE_IO_ERROR;
                    ThrowMuxErr(MuxStatusCode.MUX_FILE_IO_ERROR, pEx.Message);
                    bRet = false;
                }
            }
            return bRet;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool SetCopyPermissionIndicator(byte uiPermission)
        {
            bool bRet = true;
            try
            {
                // The byte is passed to the core unchanged.
                bRet = CheckTsError((int)(m_pTsMuxer->SetCopyPermissionIndicator(uiPermission)), "CTsMuxer SetCopyPermissionIndicator error");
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
        // Transport-Stream Writing
        // ------------------------------------

        /// <summary>
        /// Names the output M2TS and its log: the TSWRAP_LOG kinds in LogFlag go to the output's
        /// name with ".log" added.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool M2TS(ref M2TSPram pM2TSPram)
        {
            bool bRet = true;
            try
            {
                // The log name is the output path with ".log" added: "out.m2ts" gives
                // "out.m2ts.log".
                String strLogFileName = pM2TSPram.TSPathName + ".log";
                // A later call overwrites slot 0 but keeps any connected names after it.
                m_pM2TSFileName[0] = pM2TSPram.TSPathName;
                // Only the first call moves the counter from -1 to 0; later calls leave the
                // connected count as it is.
                if (m_CurrentM2ts < 0)
                {
                    m_CurrentM2ts = 0;
                }
                m_iLogLevel = (int)pM2TSPram.LogFlag;
                // The delegate captures the log name. Each line is appended with a newline and the
                // file is opened and closed per line, and it is never emptied, so lines from
                // earlier runs stay. M2TS itself makes no core call.
                m_sLogFunc = delegate(String strLine) { File.AppendAllText(strLogFileName, strLine + Environment.NewLine); };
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
        public unsafe bool AddStcSequence()
        {
            bool bRet = true;
            try
            {
                // Allocated once per wrapper state; a second call reuses the same block and hands
                // it to the core again.
                if (m_pCStcSequence == null)
                {
                    // AllocHGlobal leaves the memory uninitialized, so the next statement writes a
                    // default struct into it.
                    m_pCStcSequence = (ts_comp.CStcSequence*)Marshal.AllocHGlobal(sizeof(ts_comp.CStcSequence));
                    *m_pCStcSequence = new ts_comp.CStcSequence();
                }
                bRet = CheckTsError((int)(m_pTsMuxer->AddStcSequence(m_pCStcSequence)), "CTsMuxer AddStcSequence error");
                if (bRet)
                {
                    // Set only when the core accepted the sequence.
                    m_bAddStcSequenceDone = true;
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

        // ------------------------------------
        // Drive Type
        // ------------------------------------
        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool SetApplicationType(MuxAppType applicationType)
        {
            bool bRet = true;
            try
            {
                // The enum's number goes to the core, for example MAIN_TS_MOVIE as 1.
                bRet = CheckTsError((int)(m_pTsMuxer->SetApplicationType((int)applicationType)), "CTsMuxer SetApplicationType error");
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

        /// <summary>
        /// Hands the named M2TS and its recording rate (bits per second) to the M2TS component.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool AttachM2ts(ref AttachM2TSParam pAttachM2TSParam)
        {
            bool bRet = true;
            try
            {
                sbyte* pchTSFileName = stackalloc sbyte[MAX_PATH];
                Str2Char(pAttachM2TSParam.TSFileName, pchTSFileName, MAX_PATH);
                // Goes to the M2TS component rather than the muxer, with the rate as given, for
                // example 48000000 in the example program.
                bRet = CheckTsError((int)(m_pCm2TS.Attach(pchTSFileName, pAttachM2TSParam.ulRecRate)), "CM2ts Attach error");
                if (bRet)
                {
                    // Set only when Attach returned TS_OK.
                    m_bAlreadyAttached = true;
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

        /// <summary>
        /// Adds an existing M2TS that the output connects to; M2TS must be called first.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool ConnectM2ts(String TSFileName)
        {
            bool bRet = true;
            try
            {
                // Enforces the call order: m_CurrentM2ts stays -1 until M2TS has run.
                if (m_CurrentM2ts < 0)
                {
                    m_sExecuteStatus = MuxStatusCode.MUX_TS_INVALID_M2TS_ORDER;
                    ThrowMuxErr(m_sExecuteStatus, "Not call M2TS function yet");
                    // Reached only when a delegate handled the report; without one, ThrowMuxErr
                    // throws first.
                    return false;
                }
                sbyte* pchTSFileName = stackalloc sbyte[MAX_PATH];
                Str2Char(TSFileName, pchTSFileName, MAX_PATH);
                bRet = CheckTsError((int)(m_pTsMuxer->ConnectM2ts(pchTSFileName)), "CTsMuxer ConnectM2ts error");
                if (bRet)
                {
                    // After M2TS the counter is 0 and the array has length 1. The first accepted
                    // connection makes them 1 and 2, with its name at index 1. A second makes them
                    // 2 and 3.
                    m_CurrentM2ts++;
                    Array.Resize(ref m_pM2TSFileName, m_CurrentM2ts + 1);
                    m_pM2TSFileName[m_CurrentM2ts] = TSFileName;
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

        // ------------------------------------
        // Seamless Angle Setting
        // ------------------------------------
        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool SetAngleMode(TSWRAP_AngleMode angleMode)
        {
            bool bRet = true;
            try
            {
                // The TSWRAP_AngleMode value goes to the core as an int.
                bRet = CheckTsError((int)(m_pTsMuxer->SetAngleMode((int)angleMode)), "CTsMuxer SetAngleMode error");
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
        public unsafe bool SetConnectionMode(MuxConnectionMode connectionMode)
        {
            bool bRet = true;
            try
            {
                // The enum's number goes to the core, for example SEAMLESS as 6.
                bRet = CheckTsError((int)(m_pTsMuxer->SetConnectionMode((int)connectionMode)), "CTsMuxer SetConnectionMode error");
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
        // Caption Descriptor Setting
        // ------------------------------------
        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool SetCaptionServiceDescriptor(ref SetCaptionParam pSetCaptionParam)
        {
            bool bRet = true;
            try
            {
                // Each SetCaptionParam field is passed separately, and Language is passed as the
                // object it is.
                bRet = CheckTsError((int)(m_pTsMuxer->SetCaptionServiceDescriptor(pSetCaptionParam.Language, pSetCaptionParam.CcType,
                                                                                  pSetCaptionParam.Line21Field, pSetCaptionParam.CaptionServiceNumber,
                                                                                  pSetCaptionParam.EasyReader, pSetCaptionParam.WideAspectRatio)),
                                    "CTsMuxer SetCaptionServiceDescriptor error");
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
        // Additional Descriptors (the core keeps its own copies)
        // ------------------------------------
        public unsafe void SetBDSystemUseDescriptor(BDSystemUseDescriptor SystemUseDescriptor)
        {
            // These void methods return nothing, so a failure shows only through the delegate, an
            // exception, or GetExecuteStatus.
            try
            {
                CheckTsError((int)(m_pTsMuxer->SetBDSystemUseDescriptor(SystemUseDescriptor.PrivateDataBytes)), "CTsMuxer SetBDSystemUseDescriptor error");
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
                }
            }
        }

        public unsafe void SetHdmvCopyControlDescriptor(HdmvCopyControlDescriptor CControlDescrptor)
        {
            try
            {
                HdmvCopyControlDescriptor.private_data_byte1 pdb1 = CControlDescrptor.privateDataByte1;
                HdmvCopyControlDescriptor.private_data_byte2 pdb2 = CControlDescrptor.privateDataByte2;
                // Bit layout: Reserved in bit 7, RetentionMoveMode in bit 6, RetentionState in
                // bits 5-3, EPN in bit 2 and CCI in bits 1-0, with extra bits masked off. For
                // example 1, 0, 7, 1, 2 gives 0x80|0x38|0x04|0x02 = 0xBE, while a CCI of 5 is cut
                // to 1.
                byte uiByte1 = (byte)(((pdb1.Reserved & 0x01) << 7) | ((pdb1.RetentionMoveMode & 0x01) << 6) | ((pdb1.RetentionState & 0x07) << 3)
                                      | ((pdb1.EPN & 0x01) << 2) | (pdb1.CCI & 0x03));
                // Reserved2 goes in bits 7-3, ImageConstraintToken in bit 2 and APS in bits 1-0.
                // For example 0x1F, 1, 0 gives 0xF8|0x04 = 0xFC.
                byte uiByte2 = (byte)(((pdb2.Reserved2 & 0x1F) << 3) | ((pdb2.ImageConstraintToken & 0x01) << 2) | (pdb2.APS & 0x03));
                CheckTsError((int)(m_pTsMuxer->SetHdmvCopyControlDescriptor(uiByte1, uiByte2)), "CTsMuxer SetHdmvCopyControlDescriptor error");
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
                }
            }
        }

        /// <summary>
        /// Builds the core's option word, one bit per MuxOptionFlags field, from the core's defaults.
        /// </summary>
        public unsafe void SetMuxOption(MuxOptionFlags optionFlags)
        {
            try
            {
                // Starting from the core's current word keeps any bits not listed below as the
                // core has them.
                UInt32 Muxflags = m_pTsMuxer->GetMuxOption();
                SetFlagParam(ref Muxflags, optionFlags.MO_RecommendIGPTS, ts_comp.CTsMuxer.MO_RECOMMEND_IGPTS);
                SetFlagParam(ref Muxflags, optionFlags.MO_VideoPrecedeIGPGAtStart, ts_comp.CTsMuxer.MO_VIDEO_PRECEDE_IGPG_AT_START);
                SetFlagParam(ref Muxflags, optionFlags.MO_VideoPrecedeIGPGAtAll, ts_comp.CTsMuxer.MO_VIDEO_PRECEDE_IGPG_AT_ALL);
                SetFlagParam(ref Muxflags, optionFlags.MO_SameAngleExtentSize, ts_comp.CTsMuxer.MO_SAME_ANGLE_EXTENT_SIZE);
                SetFlagParam(ref Muxflags, optionFlags.MO_LocatedOnLocalStorage, ts_comp.CTsMuxer.MO_LOCATED_ON_LOCAL_STORAGE);
                // The finished word is handed to the core in one call, after all five fields are
                // applied.
                CheckTsError((int)(m_pTsMuxer->SetMuxOption(Muxflags)), "CTsMuxer SetMuxOption error");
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
                }
            }
        }
    }
}
