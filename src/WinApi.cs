/*
 * Declares the Win32 display interop the program uses: the topology IDs, a DEVMODE layout for
 * EnumDisplaySettings and ChangeDisplaySettings, and the user32 imports. Get_Display_State reads
 * the current topology in three steps: it asks user32 for the path and mode counts, allocates
 * unmanaged buffers of that many fixed-size records, and then queries the configuration. Both
 * buffers are freed on every way out of the query. Any failed call returns
 * DISPLAYCONFIG_TOPOLOGY_FORCE_UINT32 instead of throwing, so callers must compare against that
 * value.
 */
using System;
using System.Runtime.InteropServices;

namespace LogonDisplayControl
{
    /// <summary>
    /// Each topology is its own bit. FORCE_UINT32 is no real topology, and Get_Display_State
    /// returns it to mean the read failed.
    /// </summary>
    public enum DISPLAYCONFIG_TOPOLOGY_ID : uint
    {
        DISPLAYCONFIG_TOPOLOGY_INTERNAL = 0x1,
        DISPLAYCONFIG_TOPOLOGY_CLONE = 0x2,
        DISPLAYCONFIG_TOPOLOGY_EXTEND = 0x4,
        DISPLAYCONFIG_TOPOLOGY_EXTERNAL = 0x8,
        DISPLAYCONFIG_TOPOLOGY_FORCE_UINT32 = 0xFFFFFFFF,
    }

    class WinApi
    {
        /// <summary>
        /// DEVMODE with the display fields of its union, laid out as user32 expects.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public struct DEVMODE
        {
            /// <summary>
            /// ByValTStr with SizeConst 32 marshals the name as an inline fixed 32-character buffer
            /// rather than a pointer, which keeps every later field at the offset user32 expects.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string dmDeviceName;
            public short dmSpecVersion;
            public short dmDriverVersion;
            /// <summary>
            /// user32 reads dmSize to learn which DEVMODE layout it was given, so it must hold the
            /// marshalled size of this struct before EnumDisplaySettings is called.
            /// </summary>
            public short dmSize;
            public short dmDriverExtra;
            public int dmFields;
            public int dmPositionX;
            public int dmPositionY;
            /// <summary>
            /// Orientation counts quarter turns, 0 to 3; in 1 and 3 the width and height are
            /// swapped against 0 and 2.
            /// </summary>
            public uint dmDisplayOrientation;
            public int dmDisplayFixedOutput;
            public short dmColor;
            public short dmDuplex;
            public short dmYResolution;
            public short dmTTOption;
            public short dmCollate;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string dmFormName;
            public short dmLogPixels;
            public int dmBitsPerPel;
            /// <summary>
            /// A turn between landscape and portrait also needs these two values swapped, for
            /// example 1280x800 to 800x1280.
            /// </summary>
            public uint dmPelsWidth;
            public uint dmPelsHeight;
            public int dmDisplayFlags;
            public int dmDisplayFrequency;
            public int dmICMMethod;
            public int dmICMIntent;
            public int dmMediaType;
            public int dmDitherType;
            public int dmReserved1;
            public int dmReserved2;
            public int dmPanningWidth;
            public int dmPanningHeight;
        }

        public class User_32
        {
            /// <summary>
            /// Only with this flag does QueryDisplayConfig fill currentTopologyId, which is the one
            /// value read here.
            /// </summary>
            private const uint QDC_DATABASE_CURRENT = 0x4;

            // Sizes of DISPLAYCONFIG_PATH_INFO and DISPLAYCONFIG_MODE_INFO: only the topology is
            // read, so the arrays are plain buffers.
            private const int PATH_INFO_SIZE = 72;
            private const int MODE_INFO_SIZE = 64;

            [DllImport("user32.dll")]
            public static extern int EnumDisplaySettings(string deviceName, int modeNum, ref DEVMODE devMode);

            [DllImport("user32.dll")]
            public static extern int ChangeDisplaySettings(ref DEVMODE devMode, int flags);

            [DllImport("user32.dll")]
            private static extern int GetDisplayConfigBufferSizes(uint flags, out uint numPathArrayElements, out uint numModeInfoArrayElements);

            /// <summary>
            /// pathArray and modeArray are raw IntPtr buffers, so the records are never marshalled
            /// or parsed.
            /// </summary>
            [DllImport("user32.dll")]
            private static extern int QueryDisplayConfig(uint flags, ref uint numPathArrayElements, IntPtr pathArray, ref uint numModeInfoArrayElements, IntPtr modeInfoArray, out DISPLAYCONFIG_TOPOLOGY_ID currentTopologyId);

            /// <summary>
            /// The current display topology, or FORCE_UINT32 when it can't be read.
            /// </summary>
            public static DISPLAYCONFIG_TOPOLOGY_ID Get_Display_State()
            {
                uint numPath;
                uint numMode;

                // A nonzero return is a Win32 error code, and nothing has been allocated yet.
                if (GetDisplayConfigBufferSizes(QDC_DATABASE_CURRENT, out numPath, out numMode) != 0)
                {
                    return DISPLAYCONFIG_TOPOLOGY_ID.DISPLAYCONFIG_TOPOLOGY_FORCE_UINT32;
                }

                // The buffer sizes are counts times record sizes, for example 2 paths × 72 = 144
                // bytes.
                IntPtr pathArray = Marshal.AllocHGlobal((int)numPath * PATH_INFO_SIZE);
                IntPtr modeArray = Marshal.AllocHGlobal((int)numMode * MODE_INFO_SIZE);
                try
                {
                    DISPLAYCONFIG_TOPOLOGY_ID topology;

                    // The counts are passed by ref, and user32 sets them to the number of records
                    // it actually wrote.
                    if (QueryDisplayConfig(QDC_DATABASE_CURRENT, ref numPath, pathArray, ref numMode, modeArray, out topology) != 0)
                    {
                        return DISPLAYCONFIG_TOPOLOGY_ID.DISPLAYCONFIG_TOPOLOGY_FORCE_UINT32;
                    }

                    return topology;
                }
                finally
                {
                    // The finally block also runs on both early returns, so neither buffer
                    // outlives the call.
                    Marshal.FreeHGlobal(pathArray);
                    Marshal.FreeHGlobal(modeArray);
                }
            }
        }
    }
}
