/*
 * Wraps the AMD Display Library through the AdlDelegator bindings so the rest of the program can
 * read driver, BIOS, memory, temperature, fan, activity and overdrive data from AMD adapters. The
 * constructor runs InitializeAdl, which checks the signature on the system-directory atiadlxx.dll,
 * resolves the native delegates, then creates the ADL context and after it the ADL2 context. Each
 * query method makes one or two ADL calls, logs what comes back at trace level, converts the raw
 * values, and turns a failed status or any exception into null, 0 or false instead of throwing.
 * The two creation flags and the ADL2 context handle are the shared state: IsApu passes the handle
 * to its ADL2 call, and Dispose destroys only the contexts whose flag is set. Callers are expected
 * to construct, check IsInitialized, query, then Dispose.
 */
using System;
using System.Runtime.InteropServices;
using Torritix.TechHub.Sdk.Common.Utilities.Helpers;
using Torritix.TechHub.Sdk.Common.Utilities.Logging;
using Torritix.TechHub.Sdk.Exceptions;

namespace Torritix.TechHub.Plugins
{
    /// <summary>
    /// The same log instance is handed to the DebugExProperty base and kept in _log for this
    /// class's own tracing and error output.
    /// </summary>
    public class AdlWrapper : DebugExProperty, IDisposable
    {
        private readonly IDtpLog _log;

        /// <summary>
        /// Static, so every instance shares one validator; InitializeAdl calls it before any ADL
        /// delegate is resolved, and anything it throws is caught there and leaves both creation
        /// flags false.
        /// </summary>
        private static ISignatureValidator _signatureValidator = new SignatureValidatorPrivate();

        /// <summary>
        /// Set only by a successful ADL_Main_Control_Create; ReleaseAdl reads it to decide whether
        /// ADL_Main_Control_Destroy must be called.
        /// </summary>
        private bool _isAdCreated;
        /// <summary>
        /// Set only by a successful ADL2_Main_Control_Create, which is attempted only after the ADL
        /// context was created, so this is never true while _isAdCreated is false.
        /// </summary>
        private bool _isAd2Created;
        /// <summary>
        /// Filled through the out parameter of ADL2_Main_Control_Create and stays IntPtr.Zero if
        /// that call is never reached; IsApu and ADL2_Main_Control_Destroy both take it as their
        /// first argument.
        /// </summary>
        private IntPtr _adl2Context = IntPtr.Zero;
        /// <summary>
        /// Allocation callback passed to both create calls. Holding it in a field keeps the
        /// delegate reachable while native code may call it, and because it allocates with
        /// AllocCoTaskMem, memory the library returns through it is released with FreeCoTaskMem, as
        /// IsApu does with its display buffer.
        /// </summary>
        private AmdDisplayLibrary.USER_Main_Memory_Alloc_Func _memoryAllocate = (size) => Marshal.AllocCoTaskMem(size);

        /// <summary>
        /// Does not throw when initialization fails; it only logs an error, so callers must check
        /// IsInitialized before trusting the query results.
        /// </summary>
        public AdlWrapper(IDtpLog log) : base(log)
        {
            _log = log;
            InitializeAdl();
            if (!IsInitialized)
            {
                _log.Error("failed to initialize AMD's ADL library");
            }
        }

        public bool IsInitialized
        {
            // Both contexts must exist; a failure in either create call, or an exception anywhere
            // in InitializeAdl, makes this false.
            get { return _isAdCreated && _isAd2Created; }
        }

        /// <summary>
        /// The order matters: the signature is checked before delegates are resolved, and delegates
        /// must be resolved before any ADL function can be called.
        /// </summary>
        private void InitializeAdl()
        {
            try
            {
                _signatureValidator.Validate(Environment.SystemDirectory + "\\atiadlxx.dll");
                AmdDisplayLibrary.AdlDelegator.ResolveDelegates();

                var result = AmdDisplayLibrary.AdlDelegator.ADL_Main_Control_Create(_memoryAllocate, 1);
                _log.Trace($"{nameof(AmdDisplayLibrary.AdlDelegator.ADL_Main_Control_Create)} returns {result}");
                // IsSucceeded decides success, so this flag records the library's status code
                // rather than the mere absence of an exception.
                _isAdCreated = AmdDisplayLibrary.AdlDelegator.IsSucceeded(result);
                if (!_isAdCreated)
                {
                    // Leaving here keeps _isAd2Created false and _adl2Context at IntPtr.Zero, so
                    // ReleaseAdl later skips the ADL2 destroy.
                    return;
                }
                result = AmdDisplayLibrary.AdlDelegator.ADL2_Main_Control_Create(_memoryAllocate, 1, out _adl2Context);
                _log.Trace($"{nameof(AmdDisplayLibrary.AdlDelegator.ADL2_Main_Control_Create)} returns {result}");
                _isAd2Created = AmdDisplayLibrary.AdlDelegator.IsSucceeded(result);
            }
            catch (Exception e)
            {
                // The exception is logged and swallowed; any flag set before the throw keeps its
                // value, and IsInitialized reports the outcome.
                _log.Error($"Failure during the collection of Amd graphic performance data.").Debug($"exception: {e.Message}");
            }
        }
        
        /// <summary>
        /// Destroys the contexts in the order they were created, each only if its flag says
        /// creation succeeded; Dispose is the only caller in this class.
        /// </summary>
        private void ReleaseAdl()
        {
            try
            {
                if (_isAdCreated)
                {
                    // The returned status is only logged; a failing destroy does not stop the ADL2
                    // context from being released next.
                    var result = AmdDisplayLibrary.AdlDelegator.ADL_Main_Control_Destroy();
                    _log.Trace($"{nameof(AmdDisplayLibrary.AdlDelegator.ADL_Main_Control_Destroy)} returns {result}");
                }
                if (_isAd2Created)
                {
                    // The library owns the context and frees it here.
                    var result = AmdDisplayLibrary.AdlDelegator.ADL2_Main_Control_Destroy(_adl2Context);
                    _log.Trace($"{nameof(AmdDisplayLibrary.AdlDelegator.ADL2_Main_Control_Destroy)} returns {result}");
                }
            }
            catch (Exception e)
            {
                // Exceptions during release are logged and not rethrown, so Dispose never throws
                // because of ADL.
                _log.Error($"Failure during the collection of Amd graphic performance data.").Trace($"exception: {e.Message}");
            }
        }

        /// <summary>
        /// Returns the driver version string from ADL_Graphics_Versions_Get, or null when the call
        /// reports failure or throws.
        /// </summary>
        public string? GetDriverVersion()
        {
            string? driverVersion = null;
            try
            {
                var result = AmdDisplayLibrary.AdlDelegator.ADL_Graphics_Versions_Get(
                        out var adlVersions
                    );
                // The DriverVersion field is logged before the status is checked, so the trace can
                // show a value from a failed call.
                _log.Trace($"{nameof(AmdDisplayLibrary.AdlDelegator.ADL_Graphics_Versions_Get)} returns {result}, {nameof(AmdDisplayLibrary.ADLVersionsInfo.DriverVersion)}: {adlVersions.DriverVersion}");
                if (AmdDisplayLibrary.AdlDelegator.IsSucceeded(result))
                {
                    driverVersion = adlVersions.DriverVersion;
                }
            }
            catch (Exception e)
            {
                _log.Error($"Failure during the collection of Amd graphic performance data.").Trace($"exception: {e.Message}");
            }

            return driverVersion;
        }

        /// <summary>
        /// Returns the adapter count ADL reports; a failed status, an exception and a genuine count
        /// of zero all give 0, so callers cannot tell these apart.
        /// </summary>
        public int GetNumberOfAdapters()
        {
            try
            {
                int numberOfAdapters = 0;
                var result = AmdDisplayLibrary.AdlDelegator.ADL_Adapter_NumberOfAdapters_Get(
                        ref numberOfAdapters
                    );
                _log.Trace($"{nameof(AmdDisplayLibrary.AdlDelegator.ADL_Adapter_NumberOfAdapters_Get)} returns {result}, {nameof(numberOfAdapters)}: {numberOfAdapters}");
                // numberOfAdapters starts at 0 and is passed by ref, so it is used only when
                // IsSucceeded accepts the result.
                return AmdDisplayLibrary.AdlDelegator.IsSucceeded(result) ? numberOfAdapters : 0;
            }
            catch (Exception e)
            {
                _log.Error($"Failure during the collection of Amd graphic performance data.").Trace($"exception: {e.Message}");
                return 0;
            }
        }

        /// <summary>
        /// Decides whether the AMD GPU is an APU by reading display info for all adapters with
        /// forced detection. A failed status or a display whose info has the tested bit set gives
        /// false (discrete); true comes back only when every entry read lacks that bit. The display
        /// buffer is freed with FreeCoTaskMem on each path after the first call succeeds.
        /// </summary>
        public bool IsApu()
        {
            int numDisplays = 0;
            IntPtr displaysBuffer = IntPtr.Zero;
            try
            {
                // Adapter index -1 asks for displays across all adapters rather than one adapter.
                const int IOADAPTER_INDEX_ALL = -1;
                const int IODISPLAYFORCEDETECT_TRUE = 1;
                var result = AmdDisplayLibrary.AdlDelegator.ADL2_Display_DisplayInfo_Get(
                    _adl2Context, 
                    IOADAPTER_INDEX_ALL,
                    ref numDisplays,
                    out displaysBuffer,
                    IODISPLAYFORCEDETECT_TRUE);
                _log.Trace($"{nameof(AmdDisplayLibrary.AdlDelegator.ADL2_Display_DisplayInfo_Get)} returns {result}, displayAmount: {numDisplays}, forceDetect: {IODISPLAYFORCEDETECT_TRUE}");
                // On a failed status the method returns at once, before any buffer read or free.
                if (!AmdDisplayLibrary.AdlDelegator.IsSucceeded(result))
                {
                    _log.Trace($"Cannot retrieve display info. Assume it is a discrete gpu.");
                    return false;
                }
            }
            catch (Exception e)
            {
                // An exception here is logged at trace level only and execution continues to the
                // loop below.
                _log.Trace($"exception at {nameof(AmdDisplayLibrary.AdlDelegator.ADL2_Display_DisplayInfo_Get)}; {e.Message}");
            }
                
            // A count of zero or less still makes the loop run once, so at least one entry is
            // read.
            if (numDisplays <= 0)
            {
                numDisplays = 1;
                _log.Trace("Set displayAmount to 1 to retrieve display info at least once");
            }

            // Each entry is read at displaysBuffer plus dispIndex times SizeOf(ADLDisplayInfo);
            // for dispIndex 2 that is the buffer start plus twice the struct size.
            for (int dispIndex = 0; dispIndex < numDisplays; dispIndex++)
            {
                try
                {
                    // A null from PtrToStructure becomes a DtpException, which the catch below
                    // turns into a discrete-GPU answer.
                    var displayInfo = 
                        (AmdDisplayLibrary.ADLDisplayInfo?)Marshal.PtrToStructure(new IntPtr(displaysBuffer.ToInt64() + dispIndex * Marshal.SizeOf(typeof(AmdDisplayLibrary.ADLDisplayInfo))), typeof(AmdDisplayLibrary.ADLDisplayInfo))
                        ?? throw new DtpException("buffer is marshalled into a null ADLDisplayInfo instance");
                    _log.Trace($"DisplayLogicalIndex = {displayInfo.DisplayID.DisplayLogicalIndex}," +
                        $" DisplayPhysicalIndex = {displayInfo.DisplayID.DisplayPhysicalIndex}," +
                        $" DisplayLogicalAdapterIndex = {displayInfo.DisplayID.DisplayLogicalAdapterIndex}," +
                        $" DisplayPhysicalAdapterIndex = {displayInfo.DisplayID.DisplayPhysicalAdapterIndex}," +
                        $" DisplayControllerIndex = {displayInfo.DisplayControllerIndex}," +
                        $" DisplayName = {displayInfo.DisplayName}," +
                        $" DisplayManufacturerName = {displayInfo.DisplayManufacturerName}," +
                        $" DisplayType = {displayInfo.DisplayType}," +
                        $" DisplayOutputType = {displayInfo.DisplayOutputType}," +
                        $" DisplayConnector = {displayInfo.DisplayConnector}," +
                        $" DisplayInfoMask = 0x{displayInfo.DisplayInfoMask:X}," +
                        $" DisplayInfoValue = 0x{displayInfo.DisplayInfoValue:X}");
                    // Counts a display only when 0x00010000 is set in both DisplayInfoMask and
                    // DisplayInfoValue. The mask says the bit is valid and the value says it is
                    // on. For example, mask 0x10000 with value 0 gives 0, so the display does
                    // not count.
                    if ((displayInfo.DisplayInfoMask & displayInfo.DisplayInfoValue & 0x00010000) != 0)
                    {
                        _log.Trace($"MannerSupportedNStretch1Gpu is specified. It's a discrete gpu.");
                        // The first display with the bit decides the answer. True is returned
                        // only when no entry read has the bit set.
                        Marshal.FreeCoTaskMem(displaysBuffer);
                        return false;
                    }
                }
                catch (Exception e)
                {
                    // Any exception while reading or logging an entry stops the loop, frees the
                    // buffer and reports a discrete GPU.
                    _log.Trace("Cannot retrieve display info. Assume it is a discrete gpu. Exception: " + e.Message);
                    Marshal.FreeCoTaskMem(displaysBuffer);
                    return false;
                }
            }
            // Reached only when the loop finished without finding the bit on any entry read.
            _log.Trace($"MannerSupportedNStretch1Gpu is not specified on any DisplayInfo. It's a apu.");
            Marshal.FreeCoTaskMem(displaysBuffer);
            return true;
        }

        /// <summary>
        /// True only when the call succeeds and isActive is exactly 1; any other value, a failed
        /// status or an exception gives false.
        /// </summary>
        public bool IsAdapterActive(int adapterIndex)
        {
            try
            {
                int isActive = 0;
                return AmdDisplayLibrary.AdlDelegator.IsSucceeded(
                    AmdDisplayLibrary.AdlDelegator.ADL_Adapter_Active_Get(
                        adapterIndex, ref isActive))
                    && isActive == 1;
            }
            catch (Exception e)
            {
                _log.Error($"Failure during the collection of Amd graphic performance data.").Trace($"exception: {e.Message}");
                return false;
            }
        }

        /// <summary>
        /// Returns whether ADL reports overdrive version 7 or above; exceptions give false.
        /// </summary>
        public bool IsOverdriveNSupported()
        {
            try
            {
                var result = AmdDisplayLibrary.AdlDelegator.ADL_Overdrive_Caps(
                    0,
                    out var supported,
                    out var enabled,
                    out var overdriveVersion);
                // The status, supported and enabled values are only logged; the returned answer
                // depends only on overdriveVersion as written by the call.
                _log.Trace($"{nameof(AmdDisplayLibrary.AdlDelegator.ADL_Overdrive_Caps)} returns {result}, {nameof(supported)}: {supported}, {nameof(enabled)}: {enabled}, {nameof(overdriveVersion)}: {overdriveVersion}");
                // Overdrive version 7 or higher is taken as OverdriveN support. Only adapter 0 is
                // queried.
                return overdriveVersion >= 7;
            }
            catch (Exception e)
            {
                _log.Error($"Failure during the collection of Amd graphic performance data.").Trace($"exception: {e.Message}");
                return false;
            }
        }

        /// <summary>
        /// Returns the video BIOS Version string for the adapter, or null when the call fails or
        /// throws.
        /// </summary>
        public string? GetBiosVersion(int adapterIndex)
        {
            string? biosLabel = null;
            try
            {
                AmdDisplayLibrary.ADLBiosInfo adlBiosInfo = new AmdDisplayLibrary.ADLBiosInfo();
                if (AmdDisplayLibrary.AdlDelegator.IsSucceeded(
                    AmdDisplayLibrary.AdlDelegator.ADL_Adapter_VideoBiosInfo_Get(adapterIndex, ref adlBiosInfo)))
                {
                    biosLabel = adlBiosInfo.Version;
                }
            }
            catch (Exception e)
            {
                _log.Error($"Failure during the collection of Amd graphic performance data.").Trace($"exception: {e.Message}");
            }
            return biosLabel;
        }

        /// <summary>
        /// Returns the adapter temperature scaled by 0.001, or null on a failed status or
        /// exception.
        /// </summary>
        public float? GetTemperature(int adapterIndex)
        {
            float? tVal = null;
            try
            {
                // Size is set to the managed struct size before the call, so the structure passed
                // in carries its own length.
                AmdDisplayLibrary.ADLTemperature adlTemperature = new() { Size = Marshal.SizeOf(typeof(AmdDisplayLibrary.ADLTemperature)) };
                _log.Trace($"sizeof({nameof(AmdDisplayLibrary.ADLTemperature)}): {Marshal.SizeOf(typeof(AmdDisplayLibrary.ADLTemperature))}");
                var result = AmdDisplayLibrary.AdlDelegator.ADL_Overdrive5_Temperature_Get(adapterIndex, 0, ref adlTemperature);
                _log.Trace($"{nameof(AmdDisplayLibrary.AdlDelegator.ADL_Overdrive5_Temperature_Get)} returns {result}, temperature: {adlTemperature.Temperature}");
                if (AmdDisplayLibrary.AdlDelegator.IsSucceeded(result))
                {
                    // The raw reading is multiplied by 0.001; a raw 65000 becomes 65.0.
                    tVal = adlTemperature.Temperature * 0.001f;
                }
            }
            catch (Exception e)
            {
                _log.Error($"Failure during the collection of Amd graphic performance data.").Trace($"exception: {e.Message}");
            }
            return tVal;
        }

        /// <summary>
        /// Reads the fan's speed range and flags first, chooses percent or RPM reporting from the
        /// flags, reads the speed, and returns it as a percentage. Null comes back on either failed
        /// call, when the range is empty, or on an exception.
        /// </summary>
        public float? GetFanPercentage(int adapterIndex)
        {
            float? fanSpeedPct = null;
            try
            {
                AmdDisplayLibrary.ADLFanSpeedInfo fanSpeedInfo = new() { Size = Marshal.SizeOf(typeof(AmdDisplayLibrary.ADLFanSpeedInfo)) };
                _log.Trace($"sizeof({nameof(AmdDisplayLibrary.ADLFanSpeedInfo)}): {Marshal.SizeOf(typeof(AmdDisplayLibrary.ADLFanSpeedInfo))}");
                var result = AmdDisplayLibrary.AdlDelegator.ADL_Overdrive5_FanSpeedInfo_Get(adapterIndex, 0, ref fanSpeedInfo);
                _log.Trace($"{nameof(AmdDisplayLibrary.AdlDelegator.ADL_Overdrive5_FanSpeedInfo_Get)} returns {result}");
                _log.Trace($"{nameof(fanSpeedInfo.Flags)}: {fanSpeedInfo.Flags}");
                _log.Trace($"{nameof(fanSpeedInfo.MaxRPM)}: {fanSpeedInfo.MaxRPM}, {nameof(fanSpeedInfo.MinRPM)}: {fanSpeedInfo.MinRPM}");
                _log.Trace($"{nameof(fanSpeedInfo.MaxPercent)}: {fanSpeedInfo.MaxPercent}, {nameof(fanSpeedInfo.MinPercent)}: {fanSpeedInfo.MinPercent}");
                if (!AmdDisplayLibrary.AdlDelegator.IsSucceeded(result))
                {
                    return null;
                }
                // && binds tighter than ||, so null is returned when both RPM bounds are zero or
                // when both percent bounds are zero.
                if (fanSpeedInfo.MaxRPM == 0 && fanSpeedInfo.MinRPM == 0 || fanSpeedInfo.MaxPercent == 0 && fanSpeedInfo.MinPercent == 0)
                {
                    return null;
                }
                AmdDisplayLibrary.ADLFanSpeedValue fanSpeed = new();
                const int ADL_DL_FANCTRL_SPEED_TYPE_PERCENT = 1; // 0x01; Fan speed reporting in percent.
                const int ADL_DL_FANCTRL_SPEED_TYPE_RPM = 2; // 0x02 Fan speed reporting in RPM.
                const int ADL_DL_FANCTRL_FLAG_USER_DEFINED_SPEED = 1; // 0x1 Retrieving User Defined Fan Speed Type
                // When flag bit 0x1 is set the speed is requested in percent, otherwise in RPM.
                fanSpeed.SpeedType = (fanSpeedInfo.Flags & ADL_DL_FANCTRL_FLAG_USER_DEFINED_SPEED) == ADL_DL_FANCTRL_FLAG_USER_DEFINED_SPEED ? ADL_DL_FANCTRL_SPEED_TYPE_PERCENT : ADL_DL_FANCTRL_SPEED_TYPE_RPM;
                result = AmdDisplayLibrary.AdlDelegator.ADL_Overdrive5_FanSpeed_Get(adapterIndex, 0, ref fanSpeed);
                _log.Trace($"{nameof(AmdDisplayLibrary.AdlDelegator.ADL_Overdrive5_FanSpeed_Get)} returns {result}, {nameof(fanSpeed.SpeedType)}: {fanSpeed.SpeedType}, {fanSpeed.FanSpeed}");
                if (AmdDisplayLibrary.AdlDelegator.IsSucceeded(result))
                {
                    // A percent reading is returned as is. An RPM reading is clamped to 0..MaxRPM
                    // and scaled: with MaxRPM 3000, 1500 gives 50, 3600 clamps to 3000 and gives
                    // 100, and -5 clamps to 0.
                    fanSpeedPct = fanSpeed.SpeedType == ADL_DL_FANCTRL_SPEED_TYPE_PERCENT
                        ? fanSpeed.FanSpeed
                        : (fanSpeed.FanSpeed > fanSpeedInfo.MaxRPM ? fanSpeedInfo.MaxRPM : fanSpeed.FanSpeed < 0 ? 0 : fanSpeed.FanSpeed) * 100.0f / fanSpeedInfo.MaxRPM;
                }
            }
            catch (Exception e)
            {
                _log.Error($"Failure during the collection of Amd graphic performance data.").Trace($"exception: {e.Message}");
            }
            return fanSpeedPct;
        }

        /// <summary>
        /// Returns the adapter memory size in MB, or null on a failed status or exception.
        /// </summary>
        public ulong? GetFramebufferMB(int adapterIndex)
        {
            ulong? fbInMB = null;
            try
            {
                AmdDisplayLibrary.ADLMemoryInfo adlMemoryInfo = new();
                var result = AmdDisplayLibrary.AdlDelegator.ADL_Adapter_MemoryInfo_Get(adapterIndex, ref adlMemoryInfo);
                _log.Trace($"{nameof(AmdDisplayLibrary.AdlDelegator.ADL_Adapter_MemoryInfo_Get)} returns {result}");
                _log.Trace($"{nameof(adlMemoryInfo.MemorySize)}: {adlMemoryInfo.MemorySize}");
                _log.Trace($"{nameof(adlMemoryInfo.MemoryBandwidth)}: {adlMemoryInfo.MemoryBandwidth}");
                _log.Trace($"{nameof(adlMemoryInfo.MemoryType)}: {adlMemoryInfo.MemoryType}");
                if (AmdDisplayLibrary.AdlDelegator.IsSucceeded(result))
                {
                    // Integer division by 1048576 truncates; 8589934592 bytes gives 8192, and a
                    // remainder below one MB is dropped.
                    fbInMB = (ulong)adlMemoryInfo.MemorySize / (1024 * 1024);
                }
            }
            catch (Exception e)
            {
                _log.Error($"Failure during the collection of Amd graphic performance data.").Trace($"exception: {e.Message}");
            }
            return fbInMB;
        }

        /// <summary>
        /// Returns the current activity struct only when the call succeeds and ActivityPercent lies
        /// in 0..100; a successful call with an out-of-range percentage still yields null.
        /// </summary>
        public AmdDisplayLibrary.ADLPMActivity? GetActivity(int adapterIndex)
        {
            AmdDisplayLibrary.ADLPMActivity? activity = null;
            try
            {
                AmdDisplayLibrary.ADLPMActivity adlPMActivity = new AmdDisplayLibrary.ADLPMActivity();
                var result = AmdDisplayLibrary.AdlDelegator.ADL_Overdrive5_CurrentActivity_Get(adapterIndex, ref adlPMActivity);
                _log.Trace($"{nameof(AmdDisplayLibrary.AdlDelegator.ADL_Overdrive5_CurrentActivity_Get)} returns {result}");
                _log.Trace($"{nameof(AmdDisplayLibrary.ADLPMActivity.Size)}: {adlPMActivity.Size}");
                _log.Trace($"{nameof(AmdDisplayLibrary.ADLPMActivity.EngineClock)}: {adlPMActivity.EngineClock}");
                _log.Trace($"{nameof(AmdDisplayLibrary.ADLPMActivity.MemoryClock)}: {adlPMActivity.MemoryClock}");
                _log.Trace($"{nameof(AmdDisplayLibrary.ADLPMActivity.Vddc)}: {adlPMActivity.Vddc}");
                _log.Trace($"{nameof(AmdDisplayLibrary.ADLPMActivity.ActivityPercent)}: {adlPMActivity.ActivityPercent}");
                _log.Trace($"{nameof(AmdDisplayLibrary.ADLPMActivity.CurrentPerformanceLevel)}: {adlPMActivity.CurrentPerformanceLevel}");
                _log.Trace($"{nameof(AmdDisplayLibrary.ADLPMActivity.CurrentBusSpeed)}: {adlPMActivity.CurrentBusSpeed}");
                _log.Trace($"{nameof(AmdDisplayLibrary.ADLPMActivity.CurrentBusLanes)}: {adlPMActivity.CurrentBusLanes}");
                _log.Trace($"{nameof(AmdDisplayLibrary.ADLPMActivity.MaximumBusLanes)}: {adlPMActivity.MaximumBusLanes}");
                _log.Trace($"{nameof(AmdDisplayLibrary.ADLPMActivity.Reserved)}: {adlPMActivity.Reserved}");
                if (AmdDisplayLibrary.AdlDelegator.IsSucceeded(result) && adlPMActivity.ActivityPercent >= 0 && adlPMActivity.ActivityPercent <= 100)
                {
                    activity = adlPMActivity;
                }
            }
            catch (Exception e)
            {
                _log.Error($"Failure during the collection of Amd graphic performance data.").Trace($"exception: {e.Message}");
            }
            return activity;
        }

        /// <summary>
        /// Passes ADL a CoTaskMem buffer the size of ADLAdapterInfoArray, reads the filled array
        /// back, and logs each adapter entry. The logging loop takes its count from a fresh
        /// GetNumberOfAdapters call. The buffer is freed in finally whether or not anything throws.
        /// </summary>
        public AmdDisplayLibrary.ADLAdapterInfoArray? GetAdapterInfoArray(int numberOfAdapters)
        {
            AmdDisplayLibrary.ADLAdapterInfoArray adapterInfoArray = new AmdDisplayLibrary.ADLAdapterInfoArray();
            IntPtr buffer = IntPtr.Zero;
            // Starting from Err means an exception before the ADL call makes the method return
            // null.
            AmdDisplayLibrary.AdlStatus result = AmdDisplayLibrary.AdlStatus.Err;
            try
            {
                int bufferSize = Marshal.SizeOf(typeof(AmdDisplayLibrary.ADLAdapterInfoArray));
                buffer = Marshal.AllocCoTaskMem(bufferSize);
                // fDeleteOld is false because the freshly allocated buffer holds no earlier
                // structure to release.
                Marshal.StructureToPtr(adapterInfoArray, buffer, false);
                result = AmdDisplayLibrary.AdlDelegator.ADL_Adapter_AdapterInfo_Get(buffer, bufferSize);
                _log.Trace($"{nameof(AmdDisplayLibrary.AdlDelegator.ADL_Adapter_AdapterInfo_Get)} returns {result}, buffer size: {bufferSize}");
                // A null result is turned into a DtpException so the catch handles it the same way
                // as a marshalling failure.
                adapterInfoArray = (AmdDisplayLibrary.ADLAdapterInfoArray?)Marshal.PtrToStructure(buffer, adapterInfoArray.GetType())
                    ?? throw new DtpException("buffer is marshalled into a null ADLAdapterInfoArray instance");
                {
                    int numOfAdapters = GetNumberOfAdapters();
                    for (int i = 0; i < numOfAdapters; ++i)
                    {
                        _log.Trace($"Adapter info, index: {i}");
                        _log.Trace($"{nameof(AmdDisplayLibrary.ADLAdapterInfo.AdapterIndex)}: {adapterInfoArray.ADLAdapterInfo[i].AdapterIndex}, {nameof(AmdDisplayLibrary.ADLAdapterInfo.Udid)}: {adapterInfoArray.ADLAdapterInfo[i].Udid}");
                        _log.Trace($"{nameof(AmdDisplayLibrary.ADLAdapterInfo.BusNumber)}: {adapterInfoArray.ADLAdapterInfo[i].BusNumber}, {nameof(AmdDisplayLibrary.ADLAdapterInfo.DriverNumber)}: {adapterInfoArray.ADLAdapterInfo[i].DriverNumber}, {nameof(AmdDisplayLibrary.ADLAdapterInfo.FunctionNumber)}: {adapterInfoArray.ADLAdapterInfo[i].FunctionNumber}, {nameof(AmdDisplayLibrary.ADLAdapterInfo.VendorID)}: {adapterInfoArray.ADLAdapterInfo[i].VendorID}");
                        _log.Trace($"{nameof(AmdDisplayLibrary.ADLAdapterInfo.AdapterName)}: {adapterInfoArray.ADLAdapterInfo[i].AdapterName}, {nameof(AmdDisplayLibrary.ADLAdapterInfo.DisplayName)}: {adapterInfoArray.ADLAdapterInfo[i].DisplayName}, {nameof(AmdDisplayLibrary.ADLAdapterInfo.Present)}: {adapterInfoArray.ADLAdapterInfo[i].Present}, {nameof(AmdDisplayLibrary.ADLAdapterInfo.Exist)}: {adapterInfoArray.ADLAdapterInfo[i].Exist}");
                        _log.Trace($"{nameof(AmdDisplayLibrary.ADLAdapterInfo.DriverPath)}: {adapterInfoArray.ADLAdapterInfo[i].DriverPath}");
                        _log.Trace($"{nameof(AmdDisplayLibrary.ADLAdapterInfo.DriverPathExt)}: {adapterInfoArray.ADLAdapterInfo[i].DriverPathExt}");
                        _log.Trace($"PNPString: {adapterInfoArray.ADLAdapterInfo[i].PnpString}");

                    }
                }
            }
            catch(Exception e)
            {
                _log.Error($"Failure during the collection of Amd graphic performance data.").Trace($"exception: {e.Message}");
            }
            finally
            {
                if (buffer != IntPtr.Zero)
                {
                    Marshal.FreeCoTaskMem(buffer);
                }
            }
            // The return depends only on the ADL status; if something throws after a successful
            // call, the array as read so far, or the empty one, is still returned.
            return AmdDisplayLibrary.AdlDelegator.IsSucceeded(result) ? adapterInfoArray : null;
        }

        /// <summary>
        /// Returns the Overdrive5 parameters with every Max, Min and Step multiplied by 10, or null
        /// when the call fails or throws.
        /// </summary>
        public AmdDisplayLibrary.ADLODParameters? GetParameters(int adapterIndex)
        {
            AmdDisplayLibrary.ADLODParameters? parameter = null;
            try
            {
                var result = AmdDisplayLibrary.AdlDelegator.ADL_Overdrive5_ODParameters_Get(adapterIndex, out var parameters);
                _log.Trace($"{nameof(parameters.Size)}: {parameters.Size}");
                _log.Trace($"{nameof(parameters.NumberOfPerformanceLevels)}: {parameters.NumberOfPerformanceLevels}");
                _log.Trace($"{nameof(parameters.ActivityReportingSupported)}: {parameters.ActivityReportingSupported}");
                _log.Trace($"{nameof(parameters.DiscretePerformanceLevels)}: {parameters.DiscretePerformanceLevels}");
                _log.Trace($"{nameof(parameters.EngineClock.Max)}: {parameters.EngineClock.Max} 10KHz");
                _log.Trace($"{nameof(parameters.EngineClock.Min)}: {parameters.EngineClock.Min} 10KHz");
                _log.Trace($"{nameof(parameters.EngineClock.Step)}: {parameters.EngineClock.Step} 10KHz");
                _log.Trace($"{nameof(parameters.MemoryClock.Max)}: {parameters.MemoryClock.Max} 10KHz");
                _log.Trace($"{nameof(parameters.MemoryClock.Min)}: {parameters.MemoryClock.Min} 10KHz");
                _log.Trace($"{nameof(parameters.MemoryClock.Step)}: {parameters.MemoryClock.Step} 10KHz");
                _log.Trace($"{nameof(parameters.Vddc.Max)}: {parameters.Vddc.Max} 10KHz");
                _log.Trace($"{nameof(parameters.Vddc.Min)}: {parameters.Vddc.Min} 10KHz");
                _log.Trace($"{nameof(parameters.Vddc.Step)}: {parameters.Vddc.Step} 10KHz");
                if (!AmdDisplayLibrary.AdlDelegator.IsSucceeded(result))
                {
                    return null;
                }
                if (AmdDisplayLibrary.AdlDelegator.IsSucceeded(result)) // Convert to KHz
                {
                    // Each field is scaled in place; an EngineClock.Max of 120000 becomes 1200000.
                    parameters.EngineClock.Max *= 10;
                    parameters.EngineClock.Min *= 10;
                    parameters.EngineClock.Step *= 10;
                    parameters.MemoryClock.Max *= 10;
                    parameters.MemoryClock.Min *= 10;
                    parameters.MemoryClock.Step *= 10;
                    parameters.Vddc.Max *= 10;
                    parameters.Vddc.Min *= 10;
                    parameters.Vddc.Step *= 10;
                    parameter = parameters;
                }
            }
            catch (Exception e)
            {
                _log.Error($"Failure during the collection of Amd graphic performance data.").Trace($"exception: {e.Message}");
            }
            return parameter;
        }

        public void Dispose()
        {
            // Releases only the contexts recorded as created, and ReleaseAdl swallows any
            // exception it meets.
            ReleaseAdl();
        }
        /// <summary>
        /// Private validator behind the static _signatureValidator field; it forwards the DLL path
        /// to SignatureValidator.ValidateAnySignature.
        /// </summary>
        class SignatureValidatorPrivate : ISignatureValidator
        {
            public void Validate(string path)
            {
                Torritix.TechHub.Sdk.Common.Utilities.Helpers.SignatureValidator.ValidateAnySignature(path);
            }
        }
    }
}
