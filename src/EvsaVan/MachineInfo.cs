/*
 * Gathers a snapshot of the local Windows machine into a string-keyed dictionary for reporting. It
 * reads hardware and memory from WMI, OS identity from the registry, fixed disks, the first IPv4
 * address, camera and microphone devices, and settings the caller passes in. Collect is the entry
 * point and every other method is a helper it calls. Most sources are read inside try blocks that
 * fall back to an empty string, zero or an empty array, so one unavailable source leaves a blank
 * field instead of aborting the report. With includeInventory the result also gets heavier lists
 * of programs, processes, services, updates and network data, each capped in size.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace EvsaVan;

internal static class MachineInfo
{
    /// <summary>
    /// Returns snake_case keys mapped to plain values, arrays or anonymous objects, so the
    /// dictionary can be handed to a serializer as is.
    /// </summary>
    public static Dictionary<string, object?> Collect(
        string rustDeskId = "",
        string rustDeskPath = "",
        bool autoStart = false,
        bool mediaConsent = false,
        bool includeInventory = false)
    {
        // All three stay at their defaults when WMI fails, so the report still builds with zero
        // memory and an empty CPU name.
        ulong totalMem = 0, freeMem = 0;
        string cpu = "";
        try
        {
            // Only the first Win32_ComputerSystem instance is used. The CPU name is fetched first,
            // so if QueryOne throws, the shared catch also leaves totalMem at 0.
            using (var systems = new ManagementObjectSearcher("SELECT Name,TotalPhysicalMemory FROM Win32_ComputerSystem"))
            {
                foreach (ManagementObject system in systems.Get())
                {
                    cpu = QueryOne("Win32_Processor", "Name");
                    totalMem = Convert.ToUInt64(system["TotalPhysicalMemory"] ?? 0);
                    break;
                }
            }
        }
        catch { }

        try
        {
            using (var operatingSystems = new ManagementObjectSearcher("SELECT FreePhysicalMemory FROM Win32_OperatingSystem"))
            {
                foreach (ManagementObject os in operatingSystems.Get())
                {
                    // FreePhysicalMemory is multiplied by 1024 to put it in the same byte unit as
                    // TotalPhysicalMemory, for example 2048 becomes 2097152.
                    freeMem = Convert.ToUInt64(os["FreePhysicalMemory"] ?? 0) * 1024;
                    break;
                }
            }
        }
        catch { }

        // Only ready, fixed drives are listed. A drive that is not ready would throw when
        // TotalSize is read, and removable or network drives are not reported.
        var disks = DriveInfo.GetDrives()
            .Where(d => d.IsReady && d.DriveType == DriveType.Fixed)
            .Select(d => new { name = d.Name, sizeBytes = d.TotalSize, freeBytes = d.AvailableFreeSpace })
            .ToArray();

        // Registry.GetValue returns the given default when the value is missing but null when the
        // key is missing, so each read adds its own ?? fallback.
        string product = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion",
            "ProductName", "Windows")?.ToString() ?? "Windows";
        string displayVersion = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion",
            "DisplayVersion", "")?.ToString() ?? "";
        string edition = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion",
            "EditionID", "")?.ToString() ?? "";
        string build = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion",
            "CurrentBuildNumber", "")?.ToString() ?? "";
        var cameras = PnpDevices("Camera", "Image");
        // Audio endpoints are kept only when the name contains "micro", ignoring case, so outputs
        // such as speakers are dropped.
        var microphones = PnpDevices("AudioEndpoint").Where(item =>
            item.name.Contains("micro", StringComparison.OrdinalIgnoreCase)).ToArray();

        // windows_version joins product and display version and skips blank parts, for example
        // "Windows 10 Pro" and "22H2" give "Windows 10 Pro 22H2". An empty DisplayVersion leaves
        // just the product. ram_used_bytes is clamped to 0 so the unsigned subtraction cannot wrap
        // when free exceeds total or both are 0.
        var info = new Dictionary<string, object?>
        {
            ["hostname"] = Environment.MachineName,
            ["windows_version"] = string.Join(" ", new[] { product, displayVersion }.Where(v => !string.IsNullOrWhiteSpace(v))),
            ["windows_edition"] = edition,
            ["windows_build"] = build,
            ["architecture"] = RuntimeInformation.OSArchitecture.ToString(),
            ["cpu"] = cpu,
            ["cpu_usage_percent"] = QueryUInt("Win32_Processor", "LoadPercentage"),
            ["ram_bytes"] = totalMem,
            ["ram_free_bytes"] = freeMem,
            ["ram_used_bytes"] = totalMem > freeMem ? totalMem - freeMem : 0,
            ["disks"] = disks,
            ["local_ip"] = LocalIp(),
            ["uptime_seconds"] = Environment.TickCount64 / 1000,
            ["agent_version"] = "0.2.0",
            ["assist_version"] = "0.2.0",
            ["rustdesk_version"] = FileVersion(rustDeskPath),
            ["rustdesk_id"] = rustDeskId,
            ["auto_start"] = autoStart,
            ["media_permission"] = mediaConsent ? "granted" : "denied",
            ["camera_available"] = cameras.Length > 0,
            ["microphone_available"] = microphones.Length > 0,
            ["camera_devices"] = cameras,
            ["microphone_devices"] = microphones,
            ["camera_active"] = false,
            ["microphone_active"] = false
        };
        // Inventory lists are only gathered on request because they enumerate every program,
        // process and service.
        if (includeInventory)
        {
            info["installed_programs"] = InstalledPrograms();
            info["running_processes"] = RunningProcesses();
            info["windows_services"] = WindowsServices();
            info["windows_update"] = WindowsUpdateInfo();
            info["network_info"] = NetworkInfo();
        }
        return info;
    }

    /// <summary>
    /// Returns the first WMI instance's value, so on a multi-socket machine only one processor's
    /// load is reported. A failure also returns 0, which looks the same as an idle reading.
    /// </summary>
    private static uint QueryUInt(string klass, string property)
    {
        try
        {
            using var searcher = new ManagementObjectSearcher($"SELECT {property} FROM {klass}");
            foreach (ManagementObject item in searcher.Get()) return Convert.ToUInt32(item[property] ?? 0);
        }
        catch { }
        return 0;
    }

    /// <summary>
    /// Keeps only the text before any '+', so "1.2.3+abc" becomes "1.2.3". A blank or missing path
    /// gives "".
    /// </summary>
    private static string FileVersion(string path)
    {
        try
        {
            return string.IsNullOrWhiteSpace(path) || !File.Exists(path)
                ? ""
                : FileVersionInfo.GetVersionInfo(path).ProductVersion?.Split('+')[0] ?? "";
        }
        catch { return ""; }
    }

    /// <summary>
    /// Takes the first IPv4 unicast address on the first up, non-loopback interface in enumeration
    /// order. An IPv6-only machine gets "".
    /// </summary>
    private static string LocalIp()
    {
        try
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                .FirstOrDefault(a => a.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork && !IPAddress.IsLoopback(a.Address))
                ?.Address.ToString() ?? "";
        }
        catch { return ""; }
    }

    /// <summary>
    /// Each class is queried separately, so a failure for one class keeps devices already found.
    /// DeviceID falls back to the name when it is absent. DistinctBy removes a device listed under
    /// two classes, and the result is capped at 16.
    /// </summary>
    private static PnpDeviceInfo[] PnpDevices(params string[] classes)
    {
        var devices = new List<PnpDeviceInfo>();
        foreach (var klass in classes)
        {
            try
            {
                using var searcher = new ManagementObjectSearcher($"SELECT DeviceID,Name FROM Win32_PnPEntity WHERE PNPClass='{klass}'");
                foreach (ManagementObject item in searcher.Get())
                {
                    var name = item["Name"]?.ToString() ?? "";
                    if (!string.IsNullOrWhiteSpace(name)) devices.Add(new PnpDeviceInfo(item["DeviceID"]?.ToString() ?? name, name));
                }
            }
            catch { }
        }
        return devices.DistinctBy(item => item.id).Take(16).ToArray();
    }

    /// <summary>
    /// Reads the Uninstall key in both the 64-bit and 32-bit registry views. Entries are keyed by
    /// display name, ignoring case, so a program listed in both views, or twice in one view,
    /// appears once with the last details read.
    /// </summary>
    private static object[] InstalledPrograms()
    {
        var values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        foreach (var (hive, view) in new[] { (RegistryHive.LocalMachine, RegistryView.Registry64), (RegistryHive.LocalMachine, RegistryView.Registry32) })
        {
            try
            {
                using var baseKey = RegistryKey.OpenBaseKey(hive, view);
                using var uninstall = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall");
                if (uninstall is null) continue;
                foreach (var name in uninstall.GetSubKeyNames())
                {
                    using var key = uninstall.OpenSubKey(name);
                    var display = key?.GetValue("DisplayName")?.ToString()?.Trim() ?? "";
                    if (display.Length == 0) continue;
                    values[display] = new
                    {
                        name = display,
                        version = key?.GetValue("DisplayVersion")?.ToString() ?? "",
                        publisher = key?.GetValue("Publisher")?.ToString() ?? ""
                    };
                }
            }
            catch { }
        }
        // At most 300 entries are returned, taken in dictionary enumeration order.
        return values.Values.Take(300).ToArray();
    }

    /// <summary>
    /// Sorts by working set, largest first, and keeps 150. A process that exits or denies access
    /// sorts as 0 and becomes a placeholder entry. memoryMb uses integer division, so 157286400
    /// bytes gives "150".
    /// </summary>
    private static object[] RunningProcesses() => Process.GetProcesses()
        .OrderByDescending(p => { try { return p.WorkingSet64; } catch { return 0; } })
        .Take(150)
        .Select(p => { try { return new { name = p.ProcessName, pid = p.Id.ToString(), memoryMb = (p.WorkingSet64 / 1048576).ToString() }; } catch { return new { name = "Proceso", pid = "0", memoryMb = "0" }; } })
        .ToArray();

    private static object[] WindowsServices()
    {
        var services = new List<object>();
        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT Name,DisplayName,State,StartMode FROM Win32_Service");
            foreach (ManagementObject item in searcher.Get())
                services.Add(new
                {
                    name = item["Name"]?.ToString() ?? "",
                    displayName = item["DisplayName"]?.ToString() ?? "",
                    status = item["State"]?.ToString() ?? "",
                    startType = item["StartMode"]?.ToString() ?? ""
                });
        }
        catch { }
        // The cap of 250 applies after the full enumeration. If it throws partway, the services
        // already added are still returned.
        return services.Take(250).ToArray();
    }

    private static object? WindowsUpdateInfo()
    {
        var lastHotFix = "";
        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT HotFixID,InstalledOn FROM Win32_QuickFixEngineering");
            // Takes the last hotfix in WMI enumeration order, not sorted by date, formatted as "ID
            // date". Stays "" when there are none.
            lastHotFix = searcher.Get().Cast<ManagementObject>()
                .Select(i => $"{i["HotFixID"]} {i["InstalledOn"]}")
                .LastOrDefault() ?? "";
        }
        catch { }

        // A reboot counts as required whenever this key exists. Its values are not read.
        using var rebootKey = Registry.LocalMachine.OpenSubKey(
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired");
        return new { last_update = lastHotFix, reboot_required = rebootKey is not null };
    }

    private static object? NetworkInfo()
    {
        return new
        {
            hostname = Environment.MachineName,
            local_ip = LocalIp(),
            active_adapters = NetworkInterface.GetAllNetworkInterfaces().Count(n => n.OperationalStatus == OperationalStatus.Up)
        };
    }

    /// <summary>
    /// Has no try of its own. Its only caller wraps the call in Collect's try.
    /// </summary>
    private static string QueryOne(string klass, string property)
    {
        using var searcher = new ManagementObjectSearcher($"SELECT {property} FROM {klass}");
        foreach (ManagementObject item in searcher.Get()) return item[property]?.ToString()?.Trim() ?? "";
        return "";
    }
}
