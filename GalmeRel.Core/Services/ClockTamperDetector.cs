namespace GalmeRel.Core.Services;

using System.Globalization;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using System.Text;

/// <summary>
/// Detekce přetočení systémových hodin do minulosti.
/// Zapisuje freeze timestamp do anonymního souboru. Při dalším startu porovnává.
/// Volitelně ověřuje proti NTP serveru, pokud je dostupný internet.
/// </summary>
public static class ClockTamperDetector
{
    private static string GetTimestampPath()
    {
        // The name depends on machine and assembly name, so renaming either starts with no stored
        // reference.
        var seed = Environment.MachineName + "GalmeRel-ClockGuard" + Assembly.GetExecutingAssembly().GetName().Name;
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(seed));
        var fileName = Convert.ToHexString(bytes)[..24] + ".dat";
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), ".cache");
        return Path.Combine(dir, fileName);
    }

    /// <summary>
    /// True, pokud systémový čas je aspoň o 2 hodiny před dřív zaznamenaným.
    /// </summary>
    public static bool IsClockTampered()
    {
        try
        {
            var path = GetTimestampPath();
            if (!File.Exists(path)) return false;

            // RoundtripKind keeps the stored value as UTC, matching the "o" format written by
            // RecordCurrentTime.
            var ts = DateTime.Parse(File.ReadAllText(path).Trim(),
                CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);

            // Two hours of slack lets small clock corrections pass; unreadable or missing data
            // counts as not tampered.
            return DateTime.UtcNow < ts.AddHours(-2);
        }
        catch { return false; }
    }

    /// <summary>
    /// Uloží aktuální čas jako referenci. Zapisuje se při každém startu.
    /// </summary>
    public static void RecordCurrentTime()
    {
        try
        {
            var path = GetTimestampPath();
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Overwritten on every call, so the reference tracks the latest successful check.
            File.WriteAllText(path, DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture));
        }
        catch { }
    }

    /// <summary>
    /// Zkusí dotázat se NTP serveru na aktuální čas.
    /// Vrací null při chybě (offline, timeout).
    /// </summary>
    public static async Task<DateTime?> GetNetworkTimeAsync()
    {
        try
        {
            using var udpClient = new UdpClient();
            // Socket timeouts do not apply to async calls; the cancellation token below enforces
            // the receive wait.
            udpClient.Client.ReceiveTimeout = 3000;
            udpClient.Client.SendTimeout = 3000;

            var ntpData = new byte[48];
            ntpData[0] = 0x1B; // LI=0, VN=3, Mode=3 (client)

            await udpClient.SendAsync(ntpData, "pool.ntp.org", 123);

            using var cts = new CancellationTokenSource(3000);
            var receivedResult = await udpClient.ReceiveAsync(cts.Token);

            // Reads only the whole seconds of the transmit timestamp at bytes 40 to 43; the
            // fraction is ignored.
            var timestamp = ((ulong)receivedResult.Buffer[40] << 24
                          | (ulong)receivedResult.Buffer[41] << 16
                          | (ulong)receivedResult.Buffer[42] << 8
                          | receivedResult.Buffer[43]) * 1000;
            var time = new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc)
                           .AddMilliseconds((double)timestamp);

            return time;
        }
        catch { return null; }
    }

    /// <summary>
    /// Kompletní kontrola systémového času: lokální + volitelná NTP.
    /// </summary>
    public static async Task<(bool isLegit, string? reason)> FullClockCheckAsync()
    {
        // 1) Lokální detekce přetočení do minulosti
        if (IsClockTampered())
            return (false, "Systémové hodiny byly přetočeny zpět.");

        // 2) Volitelné NTP ověření (internet běží → použij NTP)
        var networkTime = await GetNetworkTimeAsync();
        // Network time differing by more than 48 hours in either direction fails the check; being
        // offline skips it.
        if (networkTime.HasValue && Math.Abs((DateTime.UtcNow - networkTime.Value).TotalHours) > 48)
            return (false, $"Systémový čas se liší o {Math.Abs((DateTime.UtcNow - networkTime.Value).TotalHours):F0} hodin od internetového času.");

        // Uložit aktuální čas jako referenci
        RecordCurrentTime();

        return (true, null);
    }
}
