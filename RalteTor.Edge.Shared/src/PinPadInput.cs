namespace RalteTor.Edge.Shared;

/// <summary>PIN tuş takımının tanıdığı tek bir tuş — tuş dışı herhangi bir olay Ignored olarak gider.</summary>
public readonly record struct PinPadKey(PinPadAction Action, char Digit = '\0')
{
    /// <summary>
    /// Stands for every event the pad does not recognise; Apply turns it into an Ignored step
    /// without changing the PIN.
    /// </summary>
    public static PinPadKey Ignored { get; } = new(PinPadAction.None);
}

/// <summary>PIN tuş takımında tek adımın sonucu — Pin her zaman güncel hanelerdir; Error yalnızca Rejected sonucunda doludur.</summary>
public readonly record struct PinPadStep(string Pin, PinPadOutcome Outcome, string? Error = null);

/// <summary>
/// Klavyeden çok kısa aralıklarla art arda gelen tuş basımlarını (burst) ayıklayan karar sınıfı.
/// Zaman damgası çağıran tarafından milisaniye olarak verilir; zamanın geri gitmesi yeni bir
/// başlangıç sayılır.
/// </summary>
public sealed class PinPadBurstGuard
{
    /// <summary>
    /// Ardışık basımlar arasında bu süreden kısa aralık insan dokunuşu sayılmaz.
    /// </summary>
    public const int MinHumanGapMs = 30;

    /// <summary>
    /// Null until the first press, so the first press gets an int.MaxValue gap and is always
    /// accepted.
    /// </summary>
    private int? _lastTimestamp;

    // Şu an bir burst içinde olunup olunmadığı.
    private bool _inBurst;

    /// <summary>Basımın zaman damgasını kaydeder ve basımın kabul mü, yok sayma mı, dizinin atılması mı gerektiğini döndürür.</summary>
    public PinPadBurstVerdict Observe(int timestampMs)
    {
        int? previous = _lastTimestamp;
        _lastTimestamp = timestampMs;
        // Example: presses at 1000 and 1010 ms give a gap of 10, under 30, so the second is not
        // human.
        int gap = previous.HasValue ? timestampMs - previous.Value : int.MaxValue;

        if (gap < 0 || gap >= MinHumanGapMs)
        {
            // Zaman geri gittiyse veya aralık yeterince uzunsa basım insandır; burst biter.
            _inBurst = false;
            return PinPadBurstVerdict.Accept;
        }

        // Only the first fast press of a run drops the sequence; later fast presses are ignored
        // until a gap of 30 ms or more ends the burst.
        if (_inBurst)
        {
            // Süren burst içindeki basımlar yok sayılır.
            return PinPadBurstVerdict.Ignore;
        }

        _inBurst = true;

        // Burst ilk algılandığında o ana kadarki dizi atılır.
        return PinPadBurstVerdict.DropSequence;
    }
}
