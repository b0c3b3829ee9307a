using GalmeRel.Core.Models;

namespace GalmeRel.Core.Services
{
    /// <summary>
    /// Politika retence záloh databáze.
    ///
    /// GFS (Grandfather-Father-Son) rozvržení:
    ///  - Dnešek a 2 předchozí dny
    ///  - Týdenní cíle: dnes−7 (±3), dnes−14 (±4), dnes−30 (±6) dnů
    ///  - Měsíční cíl: nejnovější záloha v každém z měsíců 2 až 12 zpět
    ///
    /// Implementace je pure function, bez I/O — testovatelná v izolaci.
    /// </summary>
    public static class BackupRetentionPolicy
    {
        /// <summary>
        /// Vybere ze seznamu dostupných záloh ty, které se mají zachovat.
        /// Vrací množinu záloh k zachování.
        /// </summary>
        public static HashSet<BackupInfo> SelectKeep(IEnumerable<BackupInfo> all, DateTime today)
        {
            // Newest first, so every later pick that takes the first match gets the newest backup.
            var sorted = all.OrderByDescending(b => b.CreatedAt).ToList();
            var keep = new HashSet<BackupInfo>(
                sorted.Where(b => b.CreatedAt.Date == today.Date));   // všechny dnešní

            // 1) Denní — pro každý den v oknu [today-2 .. today] vyber nejnovější zálohu
            var daily = new Dictionary<DateTime, BackupInfo>();
            foreach (var b in sorted)
            {
                var date = b.CreatedAt.Date;
                int diff = (today.Date - date).Days;
                // Window covers today and two previous days; future-dated backups give negative
                // diff and are skipped.
                if (diff >= 0 && diff <= 2 && !daily.ContainsKey(date))
                    daily[date] = b;
            }
            foreach (var b in daily.Values) keep.Add(b);

            // 2) Týdenní — pro každý cíl nejbližší záloha v toleranci
            var weeklyTargets = new[] { (Days: 7, Tolerance: 3), (Days: 14, Tolerance: 4), (Days: 30, Tolerance: 6) };
            foreach (var (days, tolerance) in weeklyTargets)
            {
                var target = today.Date.AddDays(-days);
                var pick = sorted
                    .Where(b => Math.Abs((b.CreatedAt.Date - target).Days) <= tolerance)
                    .OrderBy(b => Math.Abs((b.CreatedAt.Date - target).Days))
                    .ThenByDescending(b => b.CreatedAt)
                    .FirstOrDefault();
                if (pick != null) keep.Add(pick);
            }

            // 3) Měsíční — pro každý z měsíců 2 až 12 zpět nejnovější záloha toho měsíce
            for (int i = 2; i <= 12; i++)
            {
                // The month window starts from today's month, so i = 2 in March selects January.
                var monthStart = new DateTime(today.Year, today.Month, 1).AddMonths(-i);
                var monthEnd = monthStart.AddMonths(1);
                var pick = sorted
                    .Where(b => b.CreatedAt.Date >= monthStart && b.CreatedAt.Date < monthEnd)
                    .OrderByDescending(b => b.CreatedAt)
                    .FirstOrDefault();
                if (pick != null) keep.Add(pick);
            }

            // Backups absent from the set are candidates for removal; an empty input yields an
            // empty set.
            return keep;
        }
    }
}
