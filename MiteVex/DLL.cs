/*
 * Declares P/Invoke entry points into one native library, plus a set of integer task codes. Every
 * import names the library through the dllName constant, so changing that constant retargets all
 * of them together. Functions that return IntPtr hand back a raw native pointer that the caller
 * must marshal itself, and the bool results are read as one-byte values.
 */
using System;
using System.Runtime.InteropServices;

#region Namespace MiteVex

namespace MiteVex
{
    #region DLL

    internal static class DLL
    {
        /// <summary>
        /// Task codes; the values are not contiguous (1, 2, 3, 9, 10, 21), so they cannot be
        /// treated as a dense range or used as array indexes.
        /// </summary>
        public const int TASK_START_REMOTE_BEHAVIOR = 1;
        public const int TASK_START_TONE = 2;
        public const int TASK_START_WHITE_NOISE = 3;
        public const int TASK_END_SESSION = 9;
        public const int TASK_START_REMOTE_RAW_SAMPLES = 10;
        public const int TASK_START_REMOTE_RECORDING = 21;

        /// <summary>
        /// The platform loader resolves this file on the first call to any import; if the library
        /// cannot be found, that call throws DllNotFoundException.
        /// </summary>
        public const string dllName = "NS_Library.dll";

        #region MPC

        #region RCX

        /// <summary>
        /// boxID is passed by reference, so the native code receives its address rather than a copy
        /// of the value.
        /// </summary>
        [DllImport(dllName)]
        public static extern IntPtr GetMPCText(ref int boxID);

        [DllImport(dllName)]
        public static extern int GetBehTask(ref int boxID, ref int pParam, ref int pParam2);

        #endregion // RCX

        #endregion // MPC 

        #region Events

        #region / LITTER

        #endregion  // / LITTER

        #region Running/NotRunning

        [DllImport(dllName)]
        public static extern int GetNumEventTypes(int operantBoxID);

        [DllImport(dllName)]
        public static extern int GetSubjectNumber(int operantBoxID);

        [DllImport(dllName)]
        public static extern void SetFirstBoxID(int firstBoxID);

        [DllImport(dllName)]
        public static extern void SetRunningStatus(uint ProcessNumber, bool status);

        [DllImport(dllName)]
        public static extern void ResetBoxNames(int operantBoxIndex);

        /// <summary>
        /// pNumEventNames is passed by reference, letting the native side write a count alongside
        /// the returned pointer.
        /// </summary>
        [DllImport(dllName)]
        public static extern IntPtr GetEventNameList(int operantBoxIndex, ref int pNumEventNames);

        [DllImport(dllName)]
        public static extern IntPtr GetProgramName(int operantBoxIndex);

        /// <summary>
        /// The I1 attribute makes the runtime read a one-byte bool instead of the default four-byte
        /// Win32 BOOL; eventNum and timestamp come back through ref.
        /// </summary>
        [DllImport(dllName)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool GetEvent(ref int operantBoxID, /* output */ ref short eventNum, /* output */ ref long timestamp);

        [DllImport(dllName)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool GetVideoEvent(ref int operantBoxID, /* output */ ref int eventNum, /* input/output */
                                                    ref int param1, ref int param2,
                                                    ref long timestamp);

        [DllImport(dllName)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool IsRunning(uint processNumber);

        [DllImport(dllName)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool NeuroPhysSendEventToPython(uint boxID, int eventID, int param1, int param2);

        #endregion // Running/NotRunning

        #endregion // Events

        #region FTDI

        #endregion // FTDI

        #region System Info
        #endregion // System Info
    }

    #endregion // DLL
}

#endregion // Namespace MiteVex
