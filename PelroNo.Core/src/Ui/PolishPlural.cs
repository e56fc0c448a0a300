namespace PelroNo.Core.Ui;

/// <summary>
/// Odmiana polska liczebników: 1 drukarka / 2-4 drukarki / 5-21 drukarek / 22-24
/// drukarki / 25-29 drukarek. Stosowane m.in. przez StatusSummary.
/// </summary>
public static class PolishPlural
{
    /// <summary>Zwraca wariant pasujący do wartości bezwzględnej <paramref name="n"/>. Tylko polski (nie uogólnia się).</summary>
    public static T Choose<T>(long n, T one, T few, T many)
    {
        // Negative counts use the same form as their absolute value.
        n = Math.Abs(n);
        if (n == 1) return one;
        long lastDigit = n % 10, lastTwo = n % 100;
        // 2-4 pick "few" except 12-14: 22 gives few, 13 gives many, 112 gives many.
        if (lastDigit is >= 2 and <= 4 && lastTwo is not (>= 12 and <= 14)) return few;
        return many;
    }
}
