/*
 * Finds and toggles Windows devices through the SetupAPI device-installation functions.
 * FindSensors and SetDeviceEnabled each build a fresh list of every present device across all
 * classes, walk it by index until enumeration stops, and read each device's instance ID to decide
 * whether it matches. FindSensors collects every ID containing both the VID_ and PID_ fragments.
 * DisableDevice and EnableDevice both route to SetDeviceEnabled, which sends a property-change
 * request to the first device whose ID equals the given string. Each path releases the list in a
 * finally block and reports failure as an empty list or false rather than an exception.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;

namespace TordaRen.Service
{
    internal static class DeviceControl
    {
        // Setup API constants
        private const int DIGCF_PRESENT = 0x00000002;
        /// <summary>
        /// Combined with DIGCF_PRESENT and a null class GUID, this flag makes SetupDiGetClassDevsW
        /// return every connected device regardless of class.
        /// </summary>
        private const int DIGCF_ALLCLASSES = 0x00000004;
        /// <summary>
        /// The same install-function code goes into the class-install header and into
        /// SetupDiCallClassInstaller; the two must agree.
        /// </summary>
        private const int DIF_PROPERTYCHANGE = 0x00000012;
        private const int DICS_ENABLE = 0x00000001;
        private const int DICS_DISABLE = 0x00000002;
        /// <summary>
        /// Global scope applies the enable or disable state to all hardware profiles, which is why
        /// HwProfile is left at 0 below.
        /// </summary>
        private const int DICS_FLAG_GLOBAL = 0x00000001;

        /// <summary>
        /// Sequential layout mirrors the native struct, and cbSize must hold its marshaled size;
        /// Reserved is pointer-sized, so that size differs between 32-bit and 64-bit processes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct SP_DEVINFO_DATA
        {
            public int cbSize;
            public Guid ClassGuid;
            public int DevInst;
            public IntPtr Reserved;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct SP_CLASSINSTALL_HEADER
        {
            public int cbSize;
            public int InstallFunction;
        }

        /// <summary>
        /// The header must come first because the native call reads it from the start of the
        /// buffer, while the size passed is that of the whole struct.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct SP_PROPCHANGE_PARAMS
        {
            public SP_CLASSINSTALL_HEADER ClassInstallHeader;
            public int StateChange;
            public int Scope;
            public int HwProfile;
        }

        [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr SetupDiGetClassDevsW(IntPtr ClassGuid, string Enumerator, IntPtr hwndParent, int Flags);

        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern bool SetupDiEnumDeviceInfo(IntPtr DeviceInfoSet, int MemberIndex, ref SP_DEVINFO_DATA DeviceInfoData);

        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern bool SetupDiDestroyDeviceInfoList(IntPtr DeviceInfoSet);

        [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool SetupDiGetDeviceInstanceIdW(IntPtr DeviceInfoSet, ref SP_DEVINFO_DATA DeviceInfoData, StringBuilder DeviceInstanceId, int DeviceInstanceIdSize, out int RequiredSize);

        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern bool SetupDiSetClassInstallParamsW(IntPtr DeviceInfoSet, ref SP_DEVINFO_DATA DeviceInfoData, ref SP_PROPCHANGE_PARAMS ClassInstallParams, int ClassInstallParamsSize);

        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern bool SetupDiCallClassInstaller(int InstallFunction, IntPtr DeviceInfoSet, ref SP_DEVINFO_DATA DeviceInfoData);

        // Find sensor device instances for given VID/PID by scanning all present devices
        public static List<string> FindSensors(string vid = "0661", string pid = "4400")
        {
            var results = new List<string>();
            IntPtr devs = IntPtr.Zero;
            try
            {
                devs = SetupDiGetClassDevsW(IntPtr.Zero, null, IntPtr.Zero, DIGCF_PRESENT | DIGCF_ALLCLASSES);
                // Failure can come back as a null handle or as the all-ones invalid-handle value,
                // so both are checked.
                if (devs == IntPtr.Zero || devs.ToInt64() == -1)
                    return results;

                SP_DEVINFO_DATA data = new SP_DEVINFO_DATA();
                data.cbSize = Marshal.SizeOf<SP_DEVINFO_DATA>();

                for (int i = 0; ; i++)
                {
                    // cbSize is reset before every call so the struct is valid on each enumeration
                    // step.
                    data.cbSize = Marshal.SizeOf<SP_DEVINFO_DATA>();
                    // SetupDiEnumDeviceInfo returns false once the index passes the last device,
                    // and on any other error, so either one ends the scan.
                    if (!SetupDiEnumDeviceInfo(devs, i, ref data))
                        break;

                    // Get instance ID
                    var sb = new StringBuilder(512);
                    // The buffer holds 512 characters; an ID that doesn't fit makes the call fail
                    // and that device is skipped. The required size is discarded.
                    if (SetupDiGetDeviceInstanceIdW(devs, ref data, sb, sb.Capacity, out _))
                    {
                        var instanceId = sb.ToString();
                        // Match VID/PID in instance ID, case-insensitive
                        if (instanceId.IndexOf("VID_" + vid, StringComparison.OrdinalIgnoreCase) >= 0 &&
                            instanceId.IndexOf("PID_" + pid, StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            results.Add(instanceId);
                        }
                    }
                }
            }
            catch
            {
                // ignore enumeration failures
            }
            finally
            {
                // Runs on every exit path after the list call, so an exception during enumeration
                // still releases the device list.
                if (devs != IntPtr.Zero) SetupDiDestroyDeviceInfoList(devs);
            }
            return results;
        }

        /// <summary>
        /// Returns true only when a device with exactly this instance ID is present and both
        /// SetupAPI calls succeed.
        /// </summary>
        public static bool DisableDevice(string instanceId)
        {
            return SetDeviceEnabled(instanceId, enable: false);
        }

        public static bool EnableDevice(string instanceId)
        {
            return SetDeviceEnabled(instanceId, enable: true);
        }

        /// <summary>
        /// Compares complete instance IDs case-insensitively. Any Win32 failure is thrown as a
        /// Win32Exception and caught below, so callers see only false, never an error code.
        /// </summary>
        private static bool SetDeviceEnabled(string instanceId, bool enable)
        {
            IntPtr devs = IntPtr.Zero;
            try
            {
                devs = SetupDiGetClassDevsW(IntPtr.Zero, null, IntPtr.Zero, DIGCF_PRESENT | DIGCF_ALLCLASSES);
                if (devs == IntPtr.Zero || devs.ToInt64() == -1)
                    return false;

                SP_DEVINFO_DATA data = new SP_DEVINFO_DATA();
                data.cbSize = Marshal.SizeOf<SP_DEVINFO_DATA>();

                for (int i = 0; ; i++)
                {
                    data.cbSize = Marshal.SizeOf<SP_DEVINFO_DATA>();
                    if (!SetupDiEnumDeviceInfo(devs, i, ref data))
                        break;

                    var sb = new StringBuilder(512);
                    if (SetupDiGetDeviceInstanceIdW(devs, ref data, sb, sb.Capacity, out _))
                    {
                        if (string.Equals(sb.ToString(), instanceId, StringComparison.OrdinalIgnoreCase))
                        {
                            var header = new SP_CLASSINSTALL_HEADER
                            {
                                cbSize = Marshal.SizeOf<SP_CLASSINSTALL_HEADER>(),
                                InstallFunction = DIF_PROPERTYCHANGE
                            };

                            var propChange = new SP_PROPCHANGE_PARAMS
                            {
                                ClassInstallHeader = header,
                                StateChange = enable ? DICS_ENABLE : DICS_DISABLE,
                                Scope = DICS_FLAG_GLOBAL,
                                HwProfile = 0
                            };

                            // The parameters must be attached to the device before the class
                            // installer runs, because the installer reads them to know which state
                            // change to apply.
                            if (!SetupDiSetClassInstallParamsW(devs, ref data, ref propChange, Marshal.SizeOf<SP_PROPCHANGE_PARAMS>()))
                                throw new Win32Exception(Marshal.GetLastWin32Error());

                            if (!SetupDiCallClassInstaller(DIF_PROPERTYCHANGE, devs, ref data))
                                throw new Win32Exception(Marshal.GetLastWin32Error());

                            // Stops at the first matching device, so any later device with the
                            // same ID is left untouched.
                            return true;
                        }
                    }
                }
            }
            catch
            {
                // swallow failures; report false
            }
            finally
            {
                if (devs != IntPtr.Zero) SetupDiDestroyDeviceInfoList(devs);
            }
            // Reached when no present device matches the ID or when any step failed.
            return false;
        }
    }
}
