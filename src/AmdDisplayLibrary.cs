/*
 * Maps the atiadlxx interface into .NET as status codes, sequential-layout structs and one
 * delegate type per native export. Each struct's field order and fixed buffer sizes must match the
 * native record byte for byte. AdlDelegator binds the exports at run time by reflection, pairing
 * each public static field with the export of the same name, so ResolveDelegates must run before
 * any field is called. Results come back as an AdlStatus, which IsSucceeded splits by sign, with
 * data returned through ref and out struct parameters or through raw pointers that the caller
 * marshals into these structs.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Torritix.TechHub.Plugins
{
    /// <summary>
    /// The plug-in's binding to AMD's display library (atiadlxx): its return codes, the structs
    /// laid out as ADL lays them out, and one delegate per export that AdlWrapper calls.
    /// </summary>
    public static class AmdDisplayLibrary
    {
        /// <summary>
        /// Each ByValTStr field is an inline ANSI buffer of this many bytes including its
        /// terminator, so at most 255 characters come through and longer text is cut.
        /// </summary>
        private const int ADL_MAX_PATH = 256;
        /// <summary>
        /// ADLAdapterInfoArray always marshals exactly this many records, whatever the reported
        /// adapter count, so no more than 40 adapters fit in it.
        /// </summary>
        private const int ADL_MAX_ADAPTERS = 40;

        /// <summary>
        /// ADL allocates what it hands back through this callback.
        /// </summary>
        public delegate IntPtr USER_Main_Memory_Alloc_Func(int size);

        /// <summary>
        /// Zero and positive codes are successes with a qualifier and negative codes are failures;
        /// IsSucceeded depends on that sign split, so any new code must keep it.
        /// </summary>
        public enum AdlStatus
        {
            Ok = 0,
            OkWarning = 1,
            OkModeChange = 2,
            OkRestart = 3,
            OkWait = 4,
            Err = -1,
            ErrNotInit = -2,
            ErrInvalidParam = -3,
            ErrInvalidParamSize = -4,
            ErrInvalidAdlIdx = -5,
            ErrInvalidControllerIdx = -6,
            ErrInvalidDisplayIdx = -7,
            ErrNotSupported = -8,
            ErrNullPointer = -9,
        }

        /// <summary>
        /// Three 256-byte buffers back to back, 768 bytes in all, filled through the out parameter
        /// of ADL_Graphics_Versions_Get.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public struct ADLVersionsInfo
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = ADL_MAX_PATH)] public string DriverVersion;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = ADL_MAX_PATH)] public string CatalystVersion;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = ADL_MAX_PATH)] public string CatalystWebLink;
        }

        /// <summary>
        /// Nine ints and six 256-byte buffers give 1,572 bytes per record; offsets follow field
        /// order, so moving or resizing any field shifts every later one and misreads the native
        /// data.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public struct ADLAdapterInfo
        {
            public int Size;
            public int AdapterIndex;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = ADL_MAX_PATH)] public string Udid;
            public int BusNumber;
            public int DriverNumber;
            public int FunctionNumber;
            public int VendorID;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = ADL_MAX_PATH)] public string AdapterName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = ADL_MAX_PATH)] public string DisplayName;
            public int Present;
            public int Exist;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = ADL_MAX_PATH)] public string DriverPath;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = ADL_MAX_PATH)] public string DriverPathExt;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = ADL_MAX_PATH)] public string PnpString;
            public int OSDisplayIndex;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct ADLAdapterInfoArray
        {
            /// <summary>
            /// Marshaled inline as 40 records of 1,572 bytes, 62,880 bytes in all, so a buffer of
            /// that size can be given to ADL_Adapter_AdapterInfo_Get and read back into this
            /// struct.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = ADL_MAX_ADAPTERS)] public ADLAdapterInfo[] ADLAdapterInfo;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct ADLDisplayID
        {
            public int DisplayLogicalIndex;
            public int DisplayPhysicalIndex;
            public int DisplayLogicalAdapterIndex;
            public int DisplayPhysicalAdapterIndex;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public struct ADLDisplayInfo
        {
            /// <summary>
            /// Embedded by value, so its four ints take the first 16 bytes; with the int, two
            /// 256-byte buffers and five ints after it, each record is 552 bytes.
            /// </summary>
            public ADLDisplayID DisplayID;
            public int DisplayControllerIndex;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = ADL_MAX_PATH)] public string DisplayName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = ADL_MAX_PATH)] public string DisplayManufacturerName;
            public int DisplayType;
            public int DisplayOutputType;
            public int DisplayConnector;
            public int DisplayInfoMask;
            public int DisplayInfoValue;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public struct ADLBiosInfo
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = ADL_MAX_PATH)] public string PartNumber;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = ADL_MAX_PATH)] public string Version;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = ADL_MAX_PATH)] public string Date;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct ADLTemperature
        {
            /// <summary>
            /// Together with Temperature this makes an 8-byte record; the tests expect 45500 to
            /// read as 45.5 °C.
            /// </summary>
            public int Size;
            /// <summary>Thousandths of a degree Celsius.</summary>
            public int Temperature;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct ADLFanSpeedInfo
        {
            public int Size;
            /// <summary>
            /// Flags and the four bounds decide how GetFanPercentage builds its result; the fan
            /// theory in the tests traces each case.
            /// </summary>
            public int Flags;
            public int MinPercent;
            public int MaxPercent;
            public int MinRPM;
            public int MaxRPM;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct ADLFanSpeedValue
        {
            public int Size;
            public int SpeedType;
            public int FanSpeed;
            public int Flags;
        }

        /// <summary>
        /// The longs on either side sit at offsets 0 and 264, both 8-aligned, so the record is 272
        /// bytes; the tests expect 4294967296 bytes to give 4096 MiB.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public struct ADLMemoryInfo
        {
            /// <summary>Bytes.</summary>
            public long MemorySize;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = ADL_MAX_PATH)] public string MemoryType;
            public long MemoryBandwidth;
        }

        /// <summary>
        /// Ten ints, 40 bytes; the tests expect EngineClock and MemoryClock back unscaled and a
        /// null result when ActivityPercent lies outside 0..100.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct ADLPMActivity
        {
            public int Size;
            public int EngineClock;
            public int MemoryClock;
            public int Vddc;
            public int ActivityPercent;
            public int CurrentPerformanceLevel;
            public int CurrentBusSpeed;
            public int CurrentBusLanes;
            public int MaximumBusLanes;
            public int Reserved;
        }

        /// <summary>
        /// Raw bounds and step; the tests expect GetParameters to return the clock ranges
        /// multiplied by 10, e.g. Min 50000 as 500000 kHz.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct ADLODParameterRange
        {
            public int Min;
            public int Max;
            public int Step;
        }

        /// <summary>
        /// Five ints and three 12-byte ranges make 56 bytes; it is filled through an out parameter,
        /// so nothing set here beforehand reaches the native call.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct ADLODParameters
        {
            public int Size;
            public int NumberOfPerformanceLevels;
            public int ActivityReportingSupported;
            public int DiscretePerformanceLevels;
            public int Reserved;
            public ADLODParameterRange EngineClock;
            public ADLODParameterRange MemoryClock;
            public ADLODParameterRange Vddc;
        }

        /// <summary>
        /// No UnmanagedFunctionPointer attribute is given, so every delegate here uses the
        /// platform's default native calling convention.
        /// </summary>
        public delegate AdlStatus ADL_Main_Control_Create_Func(USER_Main_Memory_Alloc_Func callback, int enumConnectedAdapters);
        /// <summary>
        /// The ADL2 forms hand out a context that ADL2_Main_Control_Destroy and
        /// ADL2_Display_DisplayInfo_Get take back; the ADL forms carry no handle.
        /// </summary>
        public delegate AdlStatus ADL2_Main_Control_Create_Func(USER_Main_Memory_Alloc_Func callback, int enumConnectedAdapters, out IntPtr context);
        public delegate AdlStatus ADL_Main_Control_Destroy_Func();
        public delegate AdlStatus ADL2_Main_Control_Destroy_Func(IntPtr context);
        public delegate AdlStatus ADL_Graphics_Versions_Get_Func(out ADLVersionsInfo versionsInfo);
        public delegate AdlStatus ADL_Adapter_NumberOfAdapters_Get_Func(ref int numberOfAdapters);
        /// <summary>
        /// Takes a raw buffer and its size in bytes instead of a struct, so the caller allocates
        /// the memory and marshals it into ADLAdapterInfoArray.
        /// </summary>
        public delegate AdlStatus ADL_Adapter_AdapterInfo_Get_Func(IntPtr info, int inputSize);
        public delegate AdlStatus ADL_Adapter_Active_Get_Func(int adapterIndex, ref int status);
        /// <summary>
        /// numDisplays comes back as the record count at displayInfo, which points to memory
        /// obtained through the allocation callback given at create time.
        /// </summary>
        public delegate AdlStatus ADL2_Display_DisplayInfo_Get_Func(IntPtr context, int adapterIndex, ref int numDisplays, out IntPtr displayInfo, int forceDetect);
        /// <summary>
        /// The tests expect IsOverdriveNSupported to be true when version is 7 or more.
        /// </summary>
        public delegate AdlStatus ADL_Overdrive_Caps_Func(int adapterIndex, out int supported, out int enabled, out int version);
        public delegate AdlStatus ADL_Adapter_VideoBiosInfo_Get_Func(int adapterIndex, ref ADLBiosInfo biosInfo);
        public delegate AdlStatus ADL_Overdrive5_Temperature_Get_Func(int adapterIndex, int thermalControllerIndex, ref ADLTemperature temperature);
        public delegate AdlStatus ADL_Overdrive5_FanSpeedInfo_Get_Func(int adapterIndex, int thermalControllerIndex, ref ADLFanSpeedInfo fanSpeedInfo);
        public delegate AdlStatus ADL_Overdrive5_FanSpeed_Get_Func(int adapterIndex, int thermalControllerIndex, ref ADLFanSpeedValue fanSpeedValue);
        public delegate AdlStatus ADL_Adapter_MemoryInfo_Get_Func(int adapterIndex, ref ADLMemoryInfo memoryInfo);
        public delegate AdlStatus ADL_Overdrive5_CurrentActivity_Get_Func(int adapterIndex, ref ADLPMActivity activity);
        public delegate AdlStatus ADL_Overdrive5_ODParameters_Get_Func(int adapterIndex, out ADLODParameters parameters);

        /// <summary>
        /// One delegate per ADL export, each named as the export. They stay null until
        /// ResolveDelegates binds them, so a call before that throws.
        /// </summary>
        public static class AdlDelegator
        {
            public static ADL_Main_Control_Create_Func ADL_Main_Control_Create = null!;
            public static ADL2_Main_Control_Create_Func ADL2_Main_Control_Create = null!;
            public static ADL_Main_Control_Destroy_Func ADL_Main_Control_Destroy = null!;
            public static ADL2_Main_Control_Destroy_Func ADL2_Main_Control_Destroy = null!;
            public static ADL_Graphics_Versions_Get_Func ADL_Graphics_Versions_Get = null!;
            public static ADL_Adapter_NumberOfAdapters_Get_Func ADL_Adapter_NumberOfAdapters_Get = null!;
            public static ADL_Adapter_AdapterInfo_Get_Func ADL_Adapter_AdapterInfo_Get = null!;
            public static ADL_Adapter_Active_Get_Func ADL_Adapter_Active_Get = null!;
            public static ADL2_Display_DisplayInfo_Get_Func ADL2_Display_DisplayInfo_Get = null!;
            public static ADL_Overdrive_Caps_Func ADL_Overdrive_Caps = null!;
            public static ADL_Adapter_VideoBiosInfo_Get_Func ADL_Adapter_VideoBiosInfo_Get = null!;
            public static ADL_Overdrive5_Temperature_Get_Func ADL_Overdrive5_Temperature_Get = null!;
            public static ADL_Overdrive5_FanSpeedInfo_Get_Func ADL_Overdrive5_FanSpeedInfo_Get = null!;
            public static ADL_Overdrive5_FanSpeed_Get_Func ADL_Overdrive5_FanSpeed_Get = null!;
            public static ADL_Adapter_MemoryInfo_Get_Func ADL_Adapter_MemoryInfo_Get = null!;
            public static ADL_Overdrive5_CurrentActivity_Get_Func ADL_Overdrive5_CurrentActivity_Get = null!;
            public static ADL_Overdrive5_ODParameters_Get_Func ADL_Overdrive5_ODParameters_Get = null!;

            /// <summary>
            /// Loads atiadlxx (atiadlxx.dll on Windows, libatiadlxx.so elsewhere) and binds each
            /// delegate above to the export of its own name. Throws when the library or an export
            /// is missing.
            /// </summary>
            public static void ResolveDelegates()
            {
                // A null search path means default probing for the assembly, which adds the
                // platform's prefix and suffix to the bare name; failure throws
                // DllNotFoundException.
                var library = NativeLibrary.Load("atiadlxx", typeof(AmdDisplayLibrary).Assembly, null);
                // Every public static field is treated as an export binding, so a new one must be
                // a delegate named exactly as its export, or binding throws.
                foreach (var field in typeof(AdlDelegator).GetFields(BindingFlags.Public | BindingFlags.Static))
                {
                    // If an export is missing, GetExport throws and the loop stops, leaving the
                    // fields reached so far bound and the rest null.
                    field.SetValue(null, Marshal.GetDelegateForFunctionPointer(NativeLibrary.GetExport(library, field.Name), field.FieldType));
                }
            }

            public static bool IsSucceeded(AdlStatus status)
            {
                // Ok through OkWait pass, so OkWarning (1) counts as success while Err (-1) and
                // ErrNotSupported (-8) do not.
                return status >= AdlStatus.Ok;
            }
        }
    }
}
