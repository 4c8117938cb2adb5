/*
 * Stand-in for the parts of Windows' user32 and kernel32 that the program calls, over a
 * simulated display. Its state is a text file of key=value lines, read at every call: the file
 * that DISPLAY_STUB_STATE names, else display_state.txt in the current folder.
 *
 *   mode=laptop          laptop or slate (GetSystemMetrics(SM_CONVERTIBLESLATEMODE))
 *   topology=internal    internal, clone, extend, external, or unknown (QueryDisplayConfig fails)
 *   width=1280           the current display mode (EnumDisplaySettings, ChangeDisplaySettings)
 *   height=800
 *   orientation=0        0 landscape, 1 portrait, 2 landscape flipped, 3 portrait flipped
 *   session=1            WTSGetActiveConsoleSessionId
 *
 * Other lines (the CUI stand-in's "driver") are kept as they are.
 * Build: gcc -shared -fPIC -Wl,-soname,libuser32.so -o stubs/libuser32.so stubs/user32.c
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define SM_CONVERTIBLESLATEMODE 0x2003
#define ENUM_CURRENT_SETTINGS 0xFFFFFFFFu
#define DM_DISPLAYORIENTATION 0x00000080u
#define DM_PELSWIDTH 0x00080000u
#define DM_PELSHEIGHT 0x00100000u
#define DISP_CHANGE_SUCCESSFUL 0
#define DISP_CHANGE_FAILED (-1)
#define ERROR_SUCCESS 0
#define ERROR_GEN_FAILURE 31
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INSUFFICIENT_BUFFER 122
#define QDC_DATABASE_CURRENT 0x4u
#define PATH_INFO_SIZE 72
#define MODE_INFO_SIZE 64

typedef unsigned int DWORD;
typedef unsigned short WORD;

/* DEVMODEA with the display fields of its union */
typedef struct {
    char dmDeviceName[32];
    WORD dmSpecVersion, dmDriverVersion, dmSize, dmDriverExtra;
    DWORD dmFields;
    int dmPositionX, dmPositionY;
    DWORD dmDisplayOrientation, dmDisplayFixedOutput;
    short dmColor, dmDuplex, dmYResolution, dmTTOption, dmCollate;
    char dmFormName[32];
    WORD dmLogPixels;
    DWORD dmBitsPerPel, dmPelsWidth, dmPelsHeight, dmDisplayFlags, dmDisplayFrequency;
    DWORD dmICMMethod, dmICMIntent, dmMediaType, dmDitherType, dmReserved1, dmReserved2;
    DWORD dmPanningWidth, dmPanningHeight;
} DEVMODEA;

static const char *state_path(void)
{
    const char *path = getenv("DISPLAY_STUB_STATE");
    return path && *path ? path : "display_state.txt";
}

/* Copies the value of key into value (at most size bytes); returns 0 when the key is missing. */
static int get_value(const char *key, char *value, size_t size)
{
    char line[256];
    size_t len = strlen(key);
    int found = 0;
    FILE *f = fopen(state_path(), "r");
    if (!f)
        return 0;
    while (fgets(line, sizeof line, f)) {
        if (strncmp(line, key, len) == 0 && line[len] == '=') {
            snprintf(value, size, "%s", line + len + 1);
            value[strcspn(value, "\r\n")] = '\0';
            found = 1;
        }
    }
    fclose(f);
    return found;
}

static DWORD get_number(const char *key, DWORD fallback)
{
    char value[64];
    return get_value(key, value, sizeof value) ? (DWORD)strtoul(value, NULL, 10) : fallback;
}

/* 0 for an unknown topology, whose query fails */
static DWORD get_topology(void)
{
    static const char *names[] = { "internal", "clone", "extend", "external" };
    char value[64] = "internal";
    get_value("topology", value, sizeof value);
    for (int i = 0; i < 4; i++)
        if (strcmp(value, names[i]) == 0)
            return 1u << i;
    return 0;
}

/* Rewrites the display mode in the state file, keeping every other line. */
static int set_mode(DWORD width, DWORD height, DWORD orientation)
{
    char line[256], *text = NULL;
    size_t size = 0;
    FILE *in = fopen(state_path(), "r"), *out = open_memstream(&text, &size);
    if (in) {
        while (fgets(line, sizeof line, in))
            if (strncmp(line, "width=", 6) && strncmp(line, "height=", 7) && strncmp(line, "orientation=", 12))
                fputs(line, out);
        fclose(in);
    }
    fprintf(out, "width=%u\nheight=%u\norientation=%u\n", width, height, orientation);
    fclose(out);

    out = fopen(state_path(), "w");
    int ok = out && fputs(text, out) >= 0;
    if (out && fclose(out) != 0)
        ok = 0;
    free(text);
    return ok;
}

int GetSystemMetrics(int index)
{
    char mode[64] = "laptop";
    if (index != SM_CONVERTIBLESLATEMODE)
        return 0;
    get_value("mode", mode, sizeof mode);
    return strcmp(mode, "slate") != 0;
}

DWORD WTSGetActiveConsoleSessionId(void)
{
    return get_number("session", 1);
}

int EnumDisplaySettingsA(const char *device, DWORD modeNum, DEVMODEA *devMode)
{
    (void)device;
    if (modeNum != ENUM_CURRENT_SETTINGS)
        return 0;
    memset(devMode, 0, sizeof *devMode);
    devMode->dmSize = sizeof *devMode;
    devMode->dmFields = DM_DISPLAYORIENTATION | DM_PELSWIDTH | DM_PELSHEIGHT;
    devMode->dmPelsWidth = get_number("width", 1280);
    devMode->dmPelsHeight = get_number("height", 800);
    devMode->dmDisplayOrientation = get_number("orientation", 0);
    return 1;
}

int ChangeDisplaySettingsA(DEVMODEA *devMode, DWORD flags)
{
    DEVMODEA mode;
    (void)flags;
    EnumDisplaySettingsA(NULL, ENUM_CURRENT_SETTINGS, &mode);
    if (devMode) {
        if (devMode->dmFields & DM_PELSWIDTH)
            mode.dmPelsWidth = devMode->dmPelsWidth;
        if (devMode->dmFields & DM_PELSHEIGHT)
            mode.dmPelsHeight = devMode->dmPelsHeight;
        if (devMode->dmFields & DM_DISPLAYORIENTATION)
            mode.dmDisplayOrientation = devMode->dmDisplayOrientation;
    }
    return set_mode(mode.dmPelsWidth, mode.dmPelsHeight, mode.dmDisplayOrientation) ? DISP_CHANGE_SUCCESSFUL : DISP_CHANGE_FAILED;
}

/* One path for a single display, two for clone and extend; two modes a path. */
static DWORD path_count(DWORD topology)
{
    return topology == 2 || topology == 4 ? 2 : 1;
}

int GetDisplayConfigBufferSizes(DWORD flags, DWORD *numPathArrayElements, DWORD *numModeInfoArrayElements)
{
    (void)flags;
    *numPathArrayElements = path_count(get_topology());
    *numModeInfoArrayElements = 2 * *numPathArrayElements;
    return ERROR_SUCCESS;
}

int QueryDisplayConfig(DWORD flags, DWORD *numPathArrayElements, void *pathArray,
                       DWORD *numModeInfoArrayElements, void *modeInfoArray, DWORD *currentTopologyId)
{
    DWORD topology = get_topology(), paths = path_count(topology);
    if ((flags == QDC_DATABASE_CURRENT) != (currentTopologyId != NULL))
        return ERROR_INVALID_PARAMETER;
    if (topology == 0)
        return ERROR_GEN_FAILURE;
    if (*numPathArrayElements < paths || *numModeInfoArrayElements < 2 * paths)
        return ERROR_INSUFFICIENT_BUFFER;
    memset(pathArray, 0, paths * PATH_INFO_SIZE);
    memset(modeInfoArray, 0, 2 * paths * MODE_INFO_SIZE);
    *numPathArrayElements = paths;
    *numModeInfoArrayElements = 2 * paths;
    if (currentTopologyId)
        *currentTopologyId = topology;
    return ERROR_SUCCESS;
}
