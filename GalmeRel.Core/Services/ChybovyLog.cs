using System.Text;

namespace GalmeRel.Core.Services
{
    /// <summary>
    /// Chybový log — zachytí neočekávané výjimky a uloží je na disk.
    /// </summary>
    public static class ChybovyLog
    {
        public static void Zapsat(string kontext, Exception ex)
        {
            try
            {
                var sb = new StringBuilder();
                // Local time is used here, not UTC, so entries follow the machine's time zone.
                sb.AppendLine($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {kontext}: {ex.Message}");
                sb.AppendLine(ex.StackTrace);
                // InnerException chain — pravá příčina bývá často až uvnitř.
                // Pokud logujete jen Message, uživatel vidí obecnou hlášku — bez info.
                const int maxDepth = 5;
                var inner = ex.InnerException;
                // At most five nested exceptions are written, which keeps cyclic or very deep
                // chains bounded.
                for (int depth = 1; inner != null && depth <= maxDepth; depth++, inner = inner.InnerException)
                {
                    sb.AppendLine($"  --- InnerException #{depth} ({inner.GetType().Name}): {inner.Message}");
                    if (!string.IsNullOrWhiteSpace(inner.StackTrace))
                        sb.AppendLine(inner.StackTrace);
                }
                sb.AppendLine();
                // Appends to one file that is never truncated here.
                File.AppendAllText(UserDataPaths.ErrorLog, sb.ToString());
            }
            catch { /* nesmi shodit aplikaci pri zapisu do logu */ }
        }
    }
}
