/*
 * Declares the setupapi.dll entry points and the two structures they take by reference, for
 * listing devices and reading their properties. A device set comes from SetupDiGetClassDevsW,
 * SetupDiEnumDeviceInfo walks it by increasing index, and each SP_DEVINFO_DATA it fills then
 * identifies one device to the property calls. The property calls take a buffer, its size and an
 * out count of bytes needed, so a caller can ask once for the size and again with a large enough
 * buffer.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace LanmeLio.DriverInspector
{
    /// <summary>
    /// Sequential layout keeps the fields in native order; Reserved is pointer-sized, so the
    /// struct's size differs between 32- and 64-bit processes, and cbSize must hold that size
    /// before the struct is passed in.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct SP_DEVINFO_DATA
    {
        public int cbSize;
        public Guid ClassGuid;
        public int DevInst;
        public IntPtr Reserved;
    }

    /// <summary>
    /// A device property key: a format GUID plus a property number within it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct DEVPROPKEY
    {
        public Guid fmtid;
        public int pid;
    }

    /// <summary>The SetupAPI calls Scanner makes.</summary>
    internal static class DevNative
    {
        const string SetupApi = "setupapi.dll";

        public const int DIGCF_PRESENT = 0x2, DIGCF_ALLCLASSES = 0x4;
        /// <summary>
        /// Codes for the property argument of SetupDiGetDeviceRegistryPropertyW.
        /// </summary>
        public const int SPDRP_DEVICEDESC = 0x0, SPDRP_HARDWAREID = 0x1, SPDRP_COMPATIBLEIDS = 0x2, SPDRP_SERVICE = 0x4,
                         SPDRP_CLASS = 0x7, SPDRP_MFG = 0xB, SPDRP_FRIENDLYNAME = 0xC, SPDRP_ENUMERATOR_NAME = 0x16;
        public const int ERROR_INSUFFICIENT_BUFFER = 122;

        /// <summary>
        /// SetLastError lets Marshal.GetLastWin32Error read the failure code, such as
        /// ERROR_INSUFFICIENT_BUFFER, after a false return.
        /// </summary>
        [DllImport(SetupApi, CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern DevInfoHandle SetupDiGetClassDevsW(IntPtr classGuid, string enumerator, IntPtr parent, int flags);

        [DllImport(SetupApi, SetLastError = true)]
        public static extern bool SetupDiEnumDeviceInfo(DevInfoHandle set, int index, ref SP_DEVINFO_DATA data);

        [DllImport(SetupApi, SetLastError = true)]
        public static extern bool SetupDiDestroyDeviceInfoList(IntPtr set);

        [DllImport(SetupApi, CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool SetupDiGetDeviceRegistryPropertyW(DevInfoHandle set, ref SP_DEVINFO_DATA data, int property,
            out int regType, byte[] buffer, int size, out int required);

        [DllImport(SetupApi, CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool SetupDiGetDevicePropertyW(DevInfoHandle set, ref SP_DEVINFO_DATA data, ref DEVPROPKEY key,
            out int type, byte[] buffer, int size, out int required, int flags);

        /// <summary>
        /// The size argument should not exceed the StringBuilder's capacity.
        /// </summary>
        [DllImport(SetupApi, CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool SetupDiGetClassDescriptionW(ref Guid classGuid, StringBuilder description, int size, out int required);

        [DllImport(SetupApi, CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool SetupGetInfDriverStoreLocationW(string fileName, IntPtr platform, string locale,
            StringBuilder path, int size, out int required);
    }
}
