/*
 * Derives a stable per-machine identifier from the WMI baseboard serial, processor id and BIOS
 * serial plus the machine name, hashed with SHA-256.
 */
using System.Management;
using System.Security.Cryptography;
using System.Text;

namespace GalmeRel.Core.Services;

public static class MachineIdentifier
{
    public static string GetMachineId()
    {
        try
        {
            var cpuId = GetWmiValue("Win32_BaseBoard", "SerialNumber");
            var procId = GetWmiValue("Win32_Processor", "ProcessorId");
            var biosId = GetWmiValue("Win32_BIOS", "SerialNumber");
            var machine = Environment.MachineName;

            // A WMI value that cannot be read becomes an empty segment rather than an error, so
            // only the remaining parts shape the hash.
            var combined = $"{cpuId}|{procId}|{biosId}|{machine}";
            var hash = SHA256.HashData(Encoding.UTF8.GetBytes(combined));
            // The first 16 hash bytes encode to 24 Base64 characters ending in "=="; trimming
            // leaves 22.
            return Convert.ToBase64String(hash[..16]).TrimEnd('=');
        }
        catch
        {
            // If the main path throws, the identifier is built from the machine name and user name
            // instead, so it also changes with the user.
            var fallback = Environment.MachineName + "|" + Environment.UserName;
            var hash = SHA256.HashData(Encoding.UTF8.GetBytes(fallback));
            return Convert.ToBase64String(hash[..16]).TrimEnd('=');
        }
    }

    private static string GetWmiValue(string wmiClass, string property)
    {
        try
        {
            using var searcher = new ManagementObjectSearcher($"SELECT {property} FROM {wmiClass}");
            foreach (var obj in searcher.Get())
            {
                var val = obj[property]?.ToString();
                if (!string.IsNullOrWhiteSpace(val)) return val;
            }
        }
        catch { }
        // Returns the first non-blank value over all returned objects, or empty if there is none
        // or the query fails.
        return string.Empty;
    }
}
