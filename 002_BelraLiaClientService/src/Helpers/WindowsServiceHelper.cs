/*
 * Changes the startup type of a named Windows service through the Service Control Manager
 * functions in advapi32. SetServiceStartupType opens the manager, then the service, maps the enum
 * to a native start type and calls ChangeServiceConfig. Finally blocks close whichever handles
 * were opened, the service handle before the manager handle, even when a later step throws. A
 * failure to open either handle or to change the configuration surfaces as an
 * InvalidOperationException, and only the last one carries the Win32 error code.
 */
using BelraLia.Shared.Enums.AutomationTasks;
using System;
using System.Runtime.InteropServices;

namespace BelraLia.Client.Service.Helpers;

public static class WindowsServiceHelper
{
    // Constants
    private const UInt32 SERVICE_NO_CHANGE = 0xFFFFFFFF;
    /// <summary>
    /// The ALL_ACCESS values combine STANDARD_RIGHTS_REQUIRED with specific bits, for example
    /// 0xF0000 | 0x1BB gives 0xF01BB, which includes SERVICE_CHANGE_CONFIG.
    /// </summary>
    private const UInt32 SERVICE_QUERY_CONFIG = 0x00000001;
    private const UInt32 SERVICE_CHANGE_CONFIG = 0x00000002;
    private const UInt32 STANDARD_RIGHTS_REQUIRED = 0xF0000;
    private const UInt32 SERVICE_START = 0x00000010;
    private const UInt32 SERVICE_STOP = 0x00000020;
    private const UInt32 SERVICE_ENUMERATE_DEPENDENTS = 0x00000008;
    private const UInt32 SERVICE_INTERROGATE = 0x00000080;
    private const UInt32 SERVICE_USER_DEFINED_CONTROL = 0x00000100;
    private const UInt32 SC_MANAGER_ALL_ACCESS = 0xF003F;
    private const UInt32 SERVICE_ALL_ACCESS = 0xF01BB;

    // Service start types
    private const UInt32 SERVICE_BOOT_START = 0x00000000;
    private const UInt32 SERVICE_SYSTEM_START = 0x00000001;
    private const UInt32 SERVICE_AUTO_START = 0x00000002;
    private const UInt32 SERVICE_DEMAND_START = 0x00000003;
    private const UInt32 SERVICE_DISABLED = 0x00000004;

    // P/Invoke
    [DllImport("advapi32.dll", EntryPoint = "OpenSCManager", SetLastError = true)]
    private static extern IntPtr OpenSCManager(string machineName, string databaseName, UInt32 dwAccess);

    /// <summary>
    /// No CharSet is given on this import or on OpenSCManager, so their string arguments use the
    /// default ANSI marshalling, unlike the Unicode ChangeServiceConfig below.
    /// </summary>
    [DllImport("advapi32.dll", EntryPoint = "OpenService", SetLastError = true)]
    private static extern IntPtr OpenService(IntPtr hSCManager, string lpServiceName, UInt32 dwDesiredAccess);

    /// <summary>
    /// The tag id is taken as an IntPtr so that IntPtr.Zero can be passed when no tag is wanted.
    /// </summary>
    [DllImport("advapi32.dll", EntryPoint = "ChangeServiceConfig", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool ChangeServiceConfig(
        IntPtr hService,
        UInt32 nServiceType,
        UInt32 nStartType,
        UInt32 nErrorControl,
        string? lpBinaryPathName,
        string? lpLoadOrderGroup,
        IntPtr lpdwTagId,
        string? lpDependencies,
        string? lpServiceStartName,
        string? lpPassword,
        string? lpDisplayName);

    [DllImport("advapi32.dll", EntryPoint = "CloseServiceHandle")]
    private static extern bool CloseServiceHandle(IntPtr hSCObject);

    // Set service startup type
    public static void SetServiceStartupType(string serviceName, ServiceStartupType startupType)
    {
        // An empty machine name targets the local computer, and full manager access is requested,
        // which normally requires administrative rights.
        var scmHandle = OpenSCManager(string.Empty, string.Empty, SC_MANAGER_ALL_ACCESS);
        if (scmHandle == IntPtr.Zero)
            throw new InvalidOperationException("Failed to open Service Control Manager.");

        try
        {
            // Full service access includes the change-config right that ChangeServiceConfig needs
            // on this handle.
            var serviceHandle = OpenService(scmHandle, serviceName, SERVICE_ALL_ACCESS);
            if (serviceHandle == IntPtr.Zero)
                throw new InvalidOperationException($"Failed to open service {serviceName}.");

            try
            {
                // For example, Manual maps to demand start (3); any enum value not listed also
                // falls back to demand start.
                uint startType = startupType switch
                {
                    ServiceStartupType.Automatic => SERVICE_AUTO_START,
                    ServiceStartupType.Manual => SERVICE_DEMAND_START,
                    ServiceStartupType.Disabled => SERVICE_DISABLED,
                    _ => SERVICE_DEMAND_START
                };

                // The type and error-control arguments use SERVICE_NO_CHANGE and the strings are
                // null, so only the start type changes.
                var success = ChangeServiceConfig(
                    serviceHandle,
                    SERVICE_NO_CHANGE,
                    startType,
                    SERVICE_NO_CHANGE,
                    null,
                    null,
                    IntPtr.Zero,
                    null,
                    null,
                    null,
                    null);

                if (!success)
                {
                    // This read works because the import sets SetLastError, and it must come
                    // straight after the failed call so no other call overwrites the error.
                    var error = Marshal.GetLastWin32Error();
                    throw new InvalidOperationException($"Failed to change startup type for {serviceName}. Win32Error={error}");
                }
            }
            finally
            {
                // The inner finally runs first, so the service handle is released before the
                // manager handle it was opened from.
                CloseServiceHandle(serviceHandle);
            }
        }
        finally
        {
            CloseServiceHandle(scmHandle);
        }
    }
}
