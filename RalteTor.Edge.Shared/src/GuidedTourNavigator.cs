/*
 * Steps through a guided tour and skips any step the availability predicate rejects, so hidden
 * steps never become current. The predicate is called again on every lookup and count, and nothing
 * is cached. Start puts the cursor on the first available step, or marks the tour finished when
 * there is none. Next and Back move between available indices, and Skip ends the tour. Current,
 * the position counters and the can/has flags all read the same CurrentIndex and IsFinished pair.
 */
namespace RalteTor.Edge.Shared;

/// <summary>Gezinin adım durumu — TTS'ten ve arayüzden bağımsız, saf mantık. Görünmeyen adımlar (yetki) geziye hiç girmez.</summary>
public sealed class GuidedTourNavigator
{
    private readonly IReadOnlyList<GuidedTourStep> _steps;
    private readonly Func<GuidedTourStep, bool> _isAvailable;

    /// <summary><see cref="Start"/> çağrılana kadar -1; hiç görünür adım yoksa da -1 kalır.</summary>
    public int CurrentIndex { get; private set; } = -1;

    public GuidedTourNavigator(IReadOnlyList<GuidedTourStep> steps, Func<GuidedTourStep, bool> isAvailable)
    {
        ArgumentNullException.ThrowIfNull(steps);
        ArgumentNullException.ThrowIfNull(isAvailable);
        _steps = steps;
        _isAvailable = isAvailable;
    }

    public bool IsFinished { get; private set; }

    public GuidedTourStep? Current => IsFinished || CurrentIndex < 0 || CurrentIndex >= _steps.Count
        ? null
        : _steps[CurrentIndex];

    /// <summary>Görünen toplam adım — "Adım X / N" paydası.</summary>
    public int VisibleCount
    {
        get
        {
            int count = 0;
            for (int i = 0; i < _steps.Count; i++)
            {
                if (_isAvailable(_steps[i])) count++;
            }
            return count;
        }
    }

    /// <summary>
    /// One-based rank of the current step among the available steps, counted by re-checking every
    /// step up to it. With steps hidden, visible, visible and index 2 current, this gives 2 of 2.
    /// Returns 0 when the tour is finished or not started.
    /// </summary>
    public int VisiblePosition
    {
        get
        {
            if (IsFinished || CurrentIndex < 0 || CurrentIndex >= _steps.Count) return 0;

            int position = 0;
            for (int i = 0; i <= CurrentIndex; i++)
            {
                if (_isAvailable(_steps[i])) position++;
            }
            return position;
        }
    }

    public bool CanGoBack => !IsFinished && FindPreviousAvailableIndex(CurrentIndex) >= 0;

    public bool HasNext => !IsFinished && FindNextAvailableIndex(CurrentIndex) >= 0;

    /// <summary>Görünür bir adımdan başlar; hepsi gizliyse doğrudan bitmiş sayılır.</summary>
    public void Start()
    {
        int first = FindNextAvailableIndex(-1);
        if (first < 0)
        {
            CurrentIndex = -1;
            IsFinished = true;
            return;
        }
        CurrentIndex = first;
        IsFinished = false;
    }

    /// <summary>Bir sonraki görünür adım; kalmadıysa gezi biter.</summary>
    public void Next()
    {
        // Before Start, CurrentIndex is -1, so Next lands on the first available step just as
        // Start would.
        if (IsFinished) return;

        int next = FindNextAvailableIndex(CurrentIndex);
        if (next < 0)
        {
            IsFinished = true;
            return;
        }
        CurrentIndex = next;
    }

    public void Back()
    {
        if (IsFinished || CurrentIndex <= 0) return;

        int previous = FindPreviousAvailableIndex(CurrentIndex);
        if (previous >= 0)
        {
            CurrentIndex = previous;
        }
    }

    /// <summary>Geziyi kapatır.</summary>
    public void Skip()
    {
        // Only the flag changes and CurrentIndex keeps its value; a later Start clears the flag
        // and restarts from the first available step.
        IsFinished = true;
    }

    private int FindNextAvailableIndex(int fromExclusive)
    {
        for (int i = Math.Max(0, fromExclusive + 1); i < _steps.Count; i++)
        {
            if (_isAvailable(_steps[i])) return i;
        }
        return -1;
    }

    private int FindPreviousAvailableIndex(int fromExclusive)
    {
        for (int i = Math.Min(_steps.Count - 1, fromExclusive - 1); i >= 0; i--)
        {
            if (_isAvailable(_steps[i])) return i;
        }
        return -1;
    }
}
