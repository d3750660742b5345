/*
 * Wraps a SetupAPI device information list handle so SetupDiDestroyDeviceInfoList releases it when
 * freed.
 */
using Microsoft.Win32.SafeHandles;

namespace LanmeLio.DriverInspector
{
    sealed class DevInfoHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        public DevInfoHandle() : base(true) { }
        protected override bool ReleaseHandle() { return DevNative.SetupDiDestroyDeviceInfoList(handle); }
    }
}
