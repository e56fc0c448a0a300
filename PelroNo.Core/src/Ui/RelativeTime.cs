using System.Globalization;

namespace PelroNo.Core.Ui;

/// <summary>
/// Czasy względne po polsku i angielsku ("przed chwilą", "5 min temu", ...),
/// żeby od razu było widać, jak dawno agent miał kontakt z serwerem.
/// </summary>
public static class RelativeTime
{
    public static string Format(DateTimeOffset then, DateTimeOffset now, CultureInfo culture)
    {
        // A "then" in the future gives a negative span and shows "just now".
        TimeSpan ago = now - then;
        if (ago < TimeSpan.FromMinutes(1)) return UiText.Get("time.just_now", culture);
        // Truncated, not rounded: 59 min 59 s shows 59 minutes.
        if (ago < TimeSpan.FromHours(1)) return UiText.Format("time.minutes", culture, (int)ago.TotalMinutes);
        if (ago < TimeSpan.FromDays(1)) return UiText.Format("time.hours", culture, (int)ago.TotalHours);
        int days = (int)ago.TotalDays;
        // 1 day uses the singular key; 1.9 days still counts as 1.
        return UiText.Format(days == 1 ? "time.day_one" : "time.days", culture, days);
    }
}
