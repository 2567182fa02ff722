/*
 * Shared types for the muxer wrappers: status codes, and Blu-ray enums whose values are passed on
 * as plain numbers. It also holds the error and warning delegates, the exception used when no
 * error delegate is set, and the interface and abstract base that a muxer wrapper builds on.
 * CMuxBase keeps the two delegates and routes errors through ThrowMuxErr. MuxModule adds two
 * C-style string helpers over raw sbyte pointers.
 */
using System;
using System.Runtime.InteropServices;

namespace MuxCommon {
    [Serializable]
    public enum MuxStatusCode {
        /// <summary>
        /// Values count up from 0 in declaration order, so inserting a member shifts the number of
        /// every later code.
        /// </summary>
        MUX_OK = 0,
        MUX_SYSTEM_BUSY,
        MUX_HEAP_ALLOC_ERROR,
        MUX_FILE_IO_ERROR,
        MUX_TS_INVALID_INPUT,
        MUX_TS_INVALID_STREAM_TYPE,
        MUX_TS_CANNOT_OPEN_FILE,
        MUX_TS_SEQ_ADDED_ALREADY,
        MUX_TS_INVALID_ANGLE_MODE,
        MUX_TS_INVALID_CONNECTION_DATA,
        MUX_TS_INVALID_CLIP_INFO,
        MUX_TS_INVALID_PIP_DATA,
        MUX_TS_INVALID_STC_SEQUENCE,
        MUX_TS_INVALID_CLIP_COUNT,
        MUX_TS_INVALID_M2TS_ORDER,
        MUX_TS_INVALID_M2TS_FILE,
        MUX_TS_INVALID_COPIED_M2TS_PKT_COUNT,
        MUX_TS_EMPTY_PROGRAM_INFO,
        MUX_TS_INVALID_PROGRAM_INFO,
        MUX_TS_INVALID_STATE,
        MUX_TS_UNKNOWN_ERROR,
    };
    [Serializable]
    public enum MuxDriveType {
        HARD_DISK_DIRVE,
        BD_DRIVE,
    };
    [Serializable]
    public enum MuxAppType {    // Blu-ray application_type
        /// <summary>
        /// The wrapper casts these members to int and passes the numbers to the core, so they have
        /// to keep their explicit values.
        /// </summary>
        MAIN_TS_MOVIE                   = 1,
        MAIN_TS_TIME_BASED_SLIDESHOW    = 2,
        MAIN_TS_BROWSABLE_SLIDESHOW     = 3,
    };
    [Serializable]
    public enum MuxConnectionMode {  // Blu-ray connection_condition
        NON_SEAMLESS                = 1,
        SEAMLESS_WITH_CLEAN_BREAK   = 5,
        SEAMLESS                    = 6,
    };
    [Serializable]
    public enum StreamCodingType {   // Blu-ray stream_coding_type
        /// <summary>
        /// AddEs casts the member to uint and hands that number to the core unchanged as the stream
        /// type.
        /// </summary>
        MPEG2_VIDEO     = 0x02,
        MPEG4_AVC_VIDEO = 0x1B,
        VC1_VIDEO       = 0xEA,
        LPCM_AUDIO      = 0x80,
        AC3_AUDIO       = 0x81,
        DTS_AUDIO       = 0x82,
    };

    /// <summary>
    /// Both delegates take the same arguments; CMuxBase stores whichever are given, and either may
    /// be null.
    /// </summary>
    public delegate void ErrorDelegate(MuxStatusCode statusCode, String message);
    public delegate void WarningDelegate(MuxStatusCode statusCode, String message);

    [Serializable]
    public class MuxApplicationException : ApplicationException
    {
        /// <summary>
        /// The code of the failure, kept beside the message so a catch can tell causes apart
        /// without parsing text.
        /// </summary>
        public readonly MuxStatusCode StatusCode;

        public MuxApplicationException(MuxStatusCode statusCode, String message)
            : base(message)
        {
            StatusCode = statusCode;
        }
    }

    public interface IMuxComp
    {
        /// <summary>
        /// UnmanagedType.U1 marshals each bool return as a single byte for native callers.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        bool Pause();

        [return: MarshalAs(UnmanagedType.U1)]
        bool Resume();

        [return: MarshalAs(UnmanagedType.U1)]
        bool Termination(int millisecondsTimeout);

        /// <summary>
        /// Gives the share of the work done in percent; returns true while the work is running.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        bool GetProgress(ref int iProgress);

        /// <summary>
        /// How the last call or the worker ended.
        /// </summary>
        MuxStatusCode GetExecuteStatus();
    }

    public abstract class CMuxBase
    {
        protected ErrorDelegate m_pErrorDelegate;
        protected WarningDelegate m_pWarningDelegate;

        protected CMuxBase(ErrorDelegate pED, WarningDelegate pWD)
        {
            m_pErrorDelegate = pED;
            m_pWarningDelegate = pWD;
        }

        /// <summary>
        /// Hands the error to the error delegate; without one it throws MuxApplicationException.
        /// </summary>
        protected void ThrowMuxErr(MuxStatusCode statusCode, String message)
        {
            // With a delegate set, this method returns normally, so every caller still has to
            // return its own failure value after calling it.
            if (m_pErrorDelegate == null)
            {
                throw new MuxApplicationException(statusCode, message);
            }
            m_pErrorDelegate(statusCode, message);
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public abstract bool SetDriveType(MuxDriveType DriveType);

        [return: MarshalAs(UnmanagedType.U1)]
        public abstract bool SetBufferSize(UInt32 OutPutRwBufferSize, UInt32 IntermediatefileRwBufferSize);

        [return: MarshalAs(UnmanagedType.U1)]
        public abstract bool Create();

        public abstract String GetTSCoreVersionNumber();

        [return: MarshalAs(UnmanagedType.U1)]
        public abstract bool Clean();

        [return: MarshalAs(UnmanagedType.U1)]
        public abstract bool Resume();

        [return: MarshalAs(UnmanagedType.U1)]
        public abstract bool Pause();

        [return: MarshalAs(UnmanagedType.U1)]
        public abstract bool Termination(int millisecondsTimeout);
    }

    // C library string functions, with C's meaning
    internal static unsafe class MuxModule
    {
        /// <summary>
        /// Counts bytes up to the first zero, which is not counted: "abc" followed by a zero gives
        /// 3. There is no bound, so str has to be zero-terminated.
        /// </summary>
        public static uint strlen(sbyte* str)
        {
            uint len = 0;
            while (str[len] != 0)
            {
                len++;
            }
            return len;
        }

        /// <summary>
        /// Copies at most count bytes and zero-fills the rest. With src "ab" and count 4 the result
        /// is a,b,0,0. With src "abcdef" and count 4 it is a,b,c,d with no terminator.
        /// </summary>
        public static sbyte* strncpy(sbyte* dst, sbyte* src, uint count)
        {
            uint i = 0;
            for (; i < count && src[i] != 0; i++)
            {
                dst[i] = src[i];
            }
            for (; i < count; i++)
            {
                dst[i] = 0;
            }
            return dst;
        }
    }
}
