using System.Text.Json;
using System.Text.Json.Serialization;

namespace Evvanex.Core.AutoLadder;

// A remembered probe outcome for one network: which rung won there, the UTC day the
// verdict is from, and how many scheduled re-tests have failed since.
public readonly record struct AutoLadderVerdict(string Rung, long VerdictDay, int FailedRetests)
{
    public static AutoLadderVerdict Empty => new("", 0, 0);

    public bool IsEmpty => string.IsNullOrEmpty(Rung);
    public bool IsPessimistic => Rung == "stealth";

    // Each consecutive failed re-test lengthens the wait before the next one.
    public static readonly int[] BackoffDays = [1, 3, 7, 14, 30];
    public const int MaxFailedRetests = 4;

    // UTC, not local: traveling must not move it.
    public static long TodayUtcDay(DateTimeOffset now) => now.ToUnixTimeMilliseconds() / 86_400_000L;

    // A verdict dated in the future (clock moved back) is always due for a re-test.
    public bool RetestDue(long todayUtcDay)
    {
        // Only a "stealth" verdict is ever re-tested; other rungs are never due.
        if (!IsPessimistic)
        {
            return false;
        }
        if (todayUtcDay < VerdictDay)
        {
            return true;
        }
        // The clamp keeps the index inside the five backoff entries: 0 failures waits 1 day, 4
        // waits 30.
        int idx = Math.Clamp(FailedRetests, 0, MaxFailedRetests);
        return todayUtcDay - VerdictDay >= BackoffDays[idx];
    }

    public string Encode()
    {
        // An empty verdict encodes to "", which Decode turns back into Empty.
        return IsEmpty ? "" : $"{Rung}|{VerdictDay}|{FailedRetests}";
    }

    public static AutoLadderVerdict Decode(string? line)
    {
        if (string.IsNullOrWhiteSpace(line))
        {
            return Empty;
        }
        string[] parts = line.Split('|');
        if (parts.Length != 3)
        {
            return Empty;
        }
        string rung = parts[0].Trim();
        // An unrecognized rung is treated as no verdict rather than kept.
        if (!VpnProtocol.IsWireValue(rung))
        {
            return Empty;
        }
        if (!long.TryParse(parts[1], out long day))
        {
            return Empty;
        }
        if (!int.TryParse(parts[2], out int fails))
        {
            return Empty;
        }
        // A stored failure count outside 0..4 is clamped, not rejected.
        return new AutoLadderVerdict(rung, day, Math.Clamp(fails, 0, MaxFailedRetests));
    }

    public static AutoLadderVerdict RecordWin(AutoLadderVerdict previous, string rung, long todayUtcDay)
    {
        // A repeat win by the same rung keeps its failure count; a different winner resets it to
        // 0.
        return new AutoLadderVerdict(rung, todayUtcDay, previous.Rung == rung ? previous.FailedRetests : 0);
    }

    public AutoLadderVerdict RecordRetestFailure(long todayUtcDay)
    {
        if (IsEmpty)
        {
            return this;
        }
        // VerdictDay moves to today, so the next, longer wait counts from this failure.
        return this with
        {
            VerdictDay = todayUtcDay,
            FailedRetests = Math.Min(FailedRetests + 1, MaxFailedRetests),
        };
    }
}
