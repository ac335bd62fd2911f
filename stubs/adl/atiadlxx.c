/*
 * Stand-in for AMD's driver library (atiadlxx.dll, ADL) and the card it reads, for machines with
 * neither. It exports the ADL functions that src/AdlWrapper.cs calls, with ADL's C signatures,
 * structs and return codes, and answers them from a simulated device: a plain text file named by
 * the environment variable ADL_DEVICE, read at each ADL_Main_Control_Create (and at
 * ADL2_Main_Control_Create when no ADL session is open). Without ADL_DEVICE, or with a file it
 * cannot read or parse, they fail.
 *
 * The file: one "key values" line each; a line starting with # is a comment. Numbers are decimal
 * or 0x hex; <text> is the rest of the line. An "adapter" line starts an adapter and the adapter
 * lines under it fill it; a "display" line starts a display of that adapter and the display lines
 * under it fill it. A reading that no line gives answers ADL_ERR_NOT_SUPPORTED.
 *   driver <text>                                 driver version
 *   adapter <name>                                adapter lines:
 *   udid <text>
 *   bus <bus> <device> <function> <vendorId> <present> <exist> <osDisplayIndex>
 *   adapter_display <text> / driver_path <text> / driver_path_ext <text> / pnp <text>
 *   active <0|1>
 *   bios_part <text> / bios_version <text> / bios_date <text>
 *   temperature <thousandths of a degree Celsius>
 *   fan_info <flags> <minPercent> <maxPercent> <minRPM> <maxRPM>
 *   fan_percent <speed> / fan_rpm <speed>         current fan speed in each unit
 *   memory <bytes> <bandwidth> <type text>
 *   activity <engineClock> <memoryClock> <vddc> <percent> <performanceLevel> <busSpeed> <busLanes> <maxBusLanes>
 *   od <levels> <activityReporting> <discrete> <engine min max step> <memory min max step> <vddc min max step>
 *   overdrive <supported> <enabled> <version>     ADL_Overdrive_Caps
 *   display <name>                                display lines:
 *   display_manufacturer <text>
 *   display_id <logical> <physical> <logicalAdapter> <physicalAdapter> <controller>
 *   display_type <type> <outputType> <connector> <infoMask> <infoValue>
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define ADL_OK 0
#define ADL_ERR -1
#define ADL_ERR_NOT_INIT -2
#define ADL_ERR_INVALID_PARAM_SIZE -4
#define ADL_ERR_INVALID_ADL_IDX -5
#define ADL_ERR_NOT_SUPPORTED -8
#define ADL_ERR_NULL_POINTER -9
#define ADL_DL_FANCTRL_SPEED_TYPE_RPM 2
#define ADL_MAX_PATH 256
#define MAX_ADAPTERS 40
#define MAX_DISPLAYS 64

typedef void *(*ADL_MAIN_MALLOC_CALLBACK)(int size);
typedef struct { char strDriverVer[ADL_MAX_PATH], strCatalystVersion[ADL_MAX_PATH], strCatalystWebLink[ADL_MAX_PATH]; } ADLVersionsInfo;
typedef struct {
    int iSize, iAdapterIndex; char strUDID[ADL_MAX_PATH]; int iBusNumber, iDeviceNumber, iFunctionNumber, iVendorID;
    char strAdapterName[ADL_MAX_PATH], strDisplayName[ADL_MAX_PATH]; int iPresent, iExist;
    char strDriverPath[ADL_MAX_PATH], strDriverPathExt[ADL_MAX_PATH], strPNPString[ADL_MAX_PATH]; int iOSDisplayIndex;
} AdapterInfo;
typedef struct { int iDisplayLogicalIndex, iDisplayPhysicalIndex, iDisplayLogicalAdapterIndex, iDisplayPhysicalAdapterIndex; } ADLDisplayID;
typedef struct {
    ADLDisplayID displayID; int iDisplayControllerIndex; char strDisplayName[ADL_MAX_PATH], strDisplayManufacturerName[ADL_MAX_PATH];
    int iDisplayType, iDisplayOutputType, iDisplayConnector, iDisplayInfoMask, iDisplayInfoValue;
} ADLDisplayInfo;
typedef struct { char strPartNumber[ADL_MAX_PATH], strVersion[ADL_MAX_PATH], strDate[ADL_MAX_PATH]; } ADLBiosInfo;
typedef struct { int iSize, iTemperature; } ADLTemperature;
typedef struct { int iSize, iFlags, iMinPercent, iMaxPercent, iMinRPM, iMaxRPM; } ADLFanSpeedInfo;
typedef struct { int iSize, iSpeedType, iFanSpeed, iFlags; } ADLFanSpeedValue;
typedef struct { long long iMemorySize; char strMemoryType[ADL_MAX_PATH]; long long iMemoryBandwidth; } ADLMemoryInfo;
typedef struct {
    int iSize, iEngineClock, iMemoryClock, iVddc, iActivityPercent, iCurrentPerformanceLevel,
        iCurrentBusSpeed, iCurrentBusLanes, iMaximumBusLanes, iReserved;
} ADLPMActivity;
typedef struct { int iMin, iMax, iStep; } ADLODParameterRange;
typedef struct {
    int iSize, iNumberOfPerformanceLevels, iActivityReportingSupported, iDiscretePerformanceLevels, iReserved;
    ADLODParameterRange sEngineClock, sMemoryClock, sVddc;
} ADLODParameters;

/* The readings an adapter's lines give, as bits of Adapter.given. */
enum { ACTIVE = 1, BIOS = 2, TEMPERATURE = 4, FAN_INFO = 8, FAN_PERCENT = 16, FAN_RPM = 32, MEMORY = 64, ACTIVITY = 128, OD = 256, CAPS = 512 };

typedef struct {
    int given, active, temperature, fanPercent, fanRpm, supported, enabled, version;
    AdapterInfo info; ADLBiosInfo bios; ADLFanSpeedInfo fan; ADLMemoryInfo memory; ADLPMActivity activity; ADLODParameters od;
} Adapter;

static struct {
    int hasDriver, adapterCount, displayCount, displayAdapter[MAX_DISPLAYS];
    char driver[ADL_MAX_PATH]; Adapter adapters[MAX_ADAPTERS]; ADLDisplayInfo displays[MAX_DISPLAYS];
} device;
static ADL_MAIN_MALLOC_CALLBACK allocate;
static int created;    /* ADL_Main_Control_Create succeeded and no destroy came since */
static void *context2; /* the context of the open ADL2 session */

static int copy(char *to, const char *text)
{
    snprintf(to, ADL_MAX_PATH, "%s", text);
    return 1;
}

/* Takes one line of the device file; answers 0 when it is not a line of the format above. */
static int parse(const char *key, const char *text)
{
    Adapter *a = device.adapterCount ? &device.adapters[device.adapterCount - 1] : NULL;
    ADLDisplayInfo *d = device.displayCount ? &device.displays[device.displayCount - 1] : NULL;
    int n = 0;
#define IS(name) !strcmp(key, name)
    if (IS("driver")) return device.hasDriver = copy(device.driver, text);
    if (IS("adapter") && device.adapterCount < MAX_ADAPTERS) {
        a = &device.adapters[device.adapterCount];
        a->info.iSize = sizeof(AdapterInfo);
        a->info.iAdapterIndex = device.adapterCount++;
        return copy(a->info.strAdapterName, text);
    }
    if (!a) return 0;
    if (IS("udid")) return copy(a->info.strUDID, text);
    if (IS("bus")) return sscanf(text, "%i %i %i %i %i %i %i", &a->info.iBusNumber, &a->info.iDeviceNumber, &a->info.iFunctionNumber,
        &a->info.iVendorID, &a->info.iPresent, &a->info.iExist, &a->info.iOSDisplayIndex) == 7;
    if (IS("adapter_display")) return copy(a->info.strDisplayName, text);
    if (IS("driver_path")) return copy(a->info.strDriverPath, text);
    if (IS("driver_path_ext")) return copy(a->info.strDriverPathExt, text);
    if (IS("pnp")) return copy(a->info.strPNPString, text);
    if (IS("active")) return a->given |= ACTIVE, sscanf(text, "%i", &a->active) == 1;
    if (IS("bios_part")) return a->given |= BIOS, copy(a->bios.strPartNumber, text);
    if (IS("bios_version")) return a->given |= BIOS, copy(a->bios.strVersion, text);
    if (IS("bios_date")) return a->given |= BIOS, copy(a->bios.strDate, text);
    if (IS("temperature")) return a->given |= TEMPERATURE, sscanf(text, "%i", &a->temperature) == 1;
    if (IS("fan_info")) return a->given |= FAN_INFO, a->fan.iSize = sizeof(ADLFanSpeedInfo),
        sscanf(text, "%i %i %i %i %i", &a->fan.iFlags, &a->fan.iMinPercent, &a->fan.iMaxPercent, &a->fan.iMinRPM, &a->fan.iMaxRPM) == 5;
    if (IS("fan_percent")) return a->given |= FAN_PERCENT, sscanf(text, "%i", &a->fanPercent) == 1;
    if (IS("fan_rpm")) return a->given |= FAN_RPM, sscanf(text, "%i", &a->fanRpm) == 1;
    if (IS("memory")) return a->given |= MEMORY,
        sscanf(text, "%lli %lli %n", &a->memory.iMemorySize, &a->memory.iMemoryBandwidth, &n) == 2 && copy(a->memory.strMemoryType, text + n);
    if (IS("activity")) return a->given |= ACTIVITY, a->activity.iSize = sizeof(ADLPMActivity),
        sscanf(text, "%i %i %i %i %i %i %i %i", &a->activity.iEngineClock, &a->activity.iMemoryClock, &a->activity.iVddc,
            &a->activity.iActivityPercent, &a->activity.iCurrentPerformanceLevel, &a->activity.iCurrentBusSpeed,
            &a->activity.iCurrentBusLanes, &a->activity.iMaximumBusLanes) == 8;
    if (IS("od")) return a->given |= OD, a->od.iSize = sizeof(ADLODParameters),
        sscanf(text, "%i %i %i %i %i %i %i %i %i %i %i %i", &a->od.iNumberOfPerformanceLevels, &a->od.iActivityReportingSupported,
            &a->od.iDiscretePerformanceLevels, &a->od.sEngineClock.iMin, &a->od.sEngineClock.iMax, &a->od.sEngineClock.iStep,
            &a->od.sMemoryClock.iMin, &a->od.sMemoryClock.iMax, &a->od.sMemoryClock.iStep,
            &a->od.sVddc.iMin, &a->od.sVddc.iMax, &a->od.sVddc.iStep) == 12;
    if (IS("overdrive")) return a->given |= CAPS, sscanf(text, "%i %i %i", &a->supported, &a->enabled, &a->version) == 3;
    if (IS("display") && device.displayCount < MAX_DISPLAYS) {
        device.displayAdapter[device.displayCount] = device.adapterCount - 1;
        return copy(device.displays[device.displayCount++].strDisplayName, text);
    }
    if (!d) return 0;
    if (IS("display_manufacturer")) return copy(d->strDisplayManufacturerName, text);
    if (IS("display_id")) return sscanf(text, "%i %i %i %i %i", &d->displayID.iDisplayLogicalIndex, &d->displayID.iDisplayPhysicalIndex,
        &d->displayID.iDisplayLogicalAdapterIndex, &d->displayID.iDisplayPhysicalAdapterIndex, &d->iDisplayControllerIndex) == 5;
    if (IS("display_type")) return sscanf(text, "%i %i %i %i %i", &d->iDisplayType, &d->iDisplayOutputType, &d->iDisplayConnector,
        &d->iDisplayInfoMask, &d->iDisplayInfoValue) == 5;
#undef IS
    return 0;
}

/* Reads the file that ADL_DEVICE names into device; answers 0 when it cannot. */
static int load(void)
{
    const char *path = getenv("ADL_DEVICE");
    FILE *file = path ? fopen(path, "r") : NULL;
    char line[1024], key[64];
    int ok = file != NULL, n;
    memset(&device, 0, sizeof device);
    while (ok && fgets(line, sizeof line, file)) {
        line[strcspn(line, "\r\n")] = 0;
        n = 0;
        if (sscanf(line, "%63s %n", key, &n) == 1 && key[0] != '#') ok = parse(key, line + n);
    }
    if (file) fclose(file);
    return ok;
}

/* The adapter at index when a session is open, the caller's pointers are set and the file gives
 * the reading; otherwise NULL, with the ADL error in status. */
static Adapter *adapter(int index, int reading, int pointers, int *status)
{
    *status = !created ? ADL_ERR_NOT_INIT : !pointers ? ADL_ERR_NULL_POINTER
        : index < 0 || index >= device.adapterCount ? ADL_ERR_INVALID_ADL_IDX
        : (device.adapters[index].given & reading) != reading ? ADL_ERR_NOT_SUPPORTED : ADL_OK;
    return *status == ADL_OK ? &device.adapters[index] : NULL;
}

int ADL_Main_Control_Create(ADL_MAIN_MALLOC_CALLBACK callback, int enumConnectedAdapters)
{
    if (!callback) return ADL_ERR_NULL_POINTER;
    allocate = callback;
    created = load();
    return created ? ADL_OK : ADL_ERR;
}

int ADL2_Main_Control_Create(ADL_MAIN_MALLOC_CALLBACK callback, int enumConnectedAdapters, void **context)
{
    if (!callback || !context) return ADL_ERR_NULL_POINTER;
    if (!created && !load()) return ADL_ERR;
    allocate = callback;
    /* The library owns the context, as ADL does: it allocates it here and destroy frees it. */
    *context = context2 = malloc(sizeof(int));
    return ADL_OK;
}

int ADL_Main_Control_Destroy(void)
{
    if (!created) return ADL_ERR_NOT_INIT;
    created = 0;
    return ADL_OK;
}

int ADL2_Main_Control_Destroy(void *context)
{
    if (!context || context != context2) return ADL_ERR_NOT_INIT;
    free(context2);
    context2 = NULL;
    return ADL_OK;
}

int ADL_Graphics_Versions_Get(ADLVersionsInfo *info)
{
    if (!created) return ADL_ERR_NOT_INIT;
    if (!info) return ADL_ERR_NULL_POINTER;
    if (!device.hasDriver) return ADL_ERR_NOT_SUPPORTED;
    memset(info, 0, sizeof *info);
    copy(info->strDriverVer, device.driver);
    return ADL_OK;
}

int ADL_Adapter_NumberOfAdapters_Get(int *count)
{
    if (!created) return ADL_ERR_NOT_INIT;
    if (!count) return ADL_ERR_NULL_POINTER;
    *count = device.adapterCount;
    return ADL_OK;
}

int ADL_Adapter_AdapterInfo_Get(AdapterInfo *info, int bufferSizeInBytes)
{
    int i;
    if (!created) return ADL_ERR_NOT_INIT;
    if (!info) return ADL_ERR_NULL_POINTER;
    if (bufferSizeInBytes < device.adapterCount * (int)sizeof(AdapterInfo)) return ADL_ERR_INVALID_PARAM_SIZE;
    for (i = 0; i < device.adapterCount; i++) info[i] = device.adapters[i].info;
    return ADL_OK;
}

int ADL_Adapter_Active_Get(int adapterIndex, int *status)
{
    int result;
    Adapter *a = adapter(adapterIndex, ACTIVE, status != NULL, &result);
    if (a) *status = a->active;
    return result;
}

/* Adapter index -1 asks for the displays of all adapters. */
int ADL2_Display_DisplayInfo_Get(void *context, int adapterIndex, int *numDisplays, ADLDisplayInfo **info, int forceDetect)
{
    ADLDisplayInfo found[MAX_DISPLAYS];
    int i, count = 0;
    if (!context || context != context2) return ADL_ERR_NOT_INIT;
    if (!numDisplays || !info) return ADL_ERR_NULL_POINTER;
    if (adapterIndex < -1 || adapterIndex >= device.adapterCount) return ADL_ERR_INVALID_ADL_IDX;
    for (i = 0; i < device.displayCount; i++)
        if (adapterIndex == -1 || device.displayAdapter[i] == adapterIndex) found[count++] = device.displays[i];
    *info = count ? allocate(count * (int)sizeof(ADLDisplayInfo)) : NULL;
    if (count) memcpy(*info, found, count * sizeof(ADLDisplayInfo));
    *numDisplays = count;
    return ADL_OK;
}

int ADL_Overdrive_Caps(int adapterIndex, int *supported, int *enabled, int *version)
{
    int status;
    Adapter *a = adapter(adapterIndex, CAPS, supported && enabled && version, &status);
    if (a) *supported = a->supported, *enabled = a->enabled, *version = a->version;
    return status;
}

int ADL_Adapter_VideoBiosInfo_Get(int adapterIndex, ADLBiosInfo *info)
{
    int status;
    Adapter *a = adapter(adapterIndex, BIOS, info != NULL, &status);
    if (a) *info = a->bios;
    return status;
}

int ADL_Overdrive5_Temperature_Get(int adapterIndex, int thermalControllerIndex, ADLTemperature *temperature)
{
    int status;
    Adapter *a = adapter(adapterIndex, TEMPERATURE, temperature != NULL, &status);
    if (a) temperature->iTemperature = a->temperature;
    return status;
}

int ADL_Overdrive5_FanSpeedInfo_Get(int adapterIndex, int thermalControllerIndex, ADLFanSpeedInfo *info)
{
    int status;
    Adapter *a = adapter(adapterIndex, FAN_INFO, info != NULL, &status);
    if (a) *info = a->fan;
    return status;
}

/* Answers in the unit that value->iSpeedType asks for: RPM, or else percent. */
int ADL_Overdrive5_FanSpeed_Get(int adapterIndex, int thermalControllerIndex, ADLFanSpeedValue *value)
{
    int status, rpm = value && value->iSpeedType == ADL_DL_FANCTRL_SPEED_TYPE_RPM;
    Adapter *a = adapter(adapterIndex, rpm ? FAN_RPM : FAN_PERCENT, value != NULL, &status);
    if (a) value->iFanSpeed = rpm ? a->fanRpm : a->fanPercent;
    return status;
}

int ADL_Adapter_MemoryInfo_Get(int adapterIndex, ADLMemoryInfo *info)
{
    int status;
    Adapter *a = adapter(adapterIndex, MEMORY, info != NULL, &status);
    if (a) *info = a->memory;
    return status;
}

int ADL_Overdrive5_CurrentActivity_Get(int adapterIndex, ADLPMActivity *activity)
{
    int status;
    Adapter *a = adapter(adapterIndex, ACTIVITY, activity != NULL, &status);
    if (a) *activity = a->activity;
    return status;
}

int ADL_Overdrive5_ODParameters_Get(int adapterIndex, ADLODParameters *parameters)
{
    int status;
    Adapter *a = adapter(adapterIndex, OD, parameters != NULL, &status);
    if (a) *parameters = a->od;
    return status;
}
