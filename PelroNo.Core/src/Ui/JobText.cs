using PelroNo.Core.Logs;
using PelroNo.Core.Status;

namespace PelroNo.Core.Ui;

/// <summary>
/// Serwer podaje kod błędu zadania, nie tekst. Kod jest tłumaczony
/// według języka klienta w momencie wyświetlania.
/// </summary>
public static class JobText
{
    /// <returns>
    /// Tekst komunikatu, wypełniony parametrami, lub <c>null</c>, gdy nie ma błędu
    /// albo kod nie jest znany w katalogu.
    /// </returns>
    public static string? Error(JobView job, System.Globalization.CultureInfo culture)
    {
        ArgumentNullException.ThrowIfNull(job);
        // Unknown codes return null instead of failing, so a newer server code shows no text
        // rather than an error.
        if (job.ErrorCode is not { } key || !LogCatalogue.Entries.ContainsKey(key)) return null;
        return LogCatalogue.Format(key, culture, job.Parameters).Message;
    }
}
