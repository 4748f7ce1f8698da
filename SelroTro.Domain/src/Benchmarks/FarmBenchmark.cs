using System.Text.Json.Serialization;

namespace SelroTro.Domain.Benchmarks;

/// <summary>
/// The lane CS expectation for a patch: how many lane CS are available by a given game time.
/// <b>An expectation, not a ranked score.</b> See <see cref="Empty"/> for the off state.
/// </summary>
/// <remarks>
/// <para>
/// The model is the lane's minion schedule, not a measured curve: waves arrive on a fixed timetable
/// (<see cref="FirstWaveSpawn"/>, then every <see cref="WaveInterval"/> seconds), each wave carries
/// <see cref="RegularPerWave"/> regular minions, plus a cannon minion every so many waves per the
/// <see cref="CannonPhase"/> schedule. <see cref="WavesSpawned"/>, <see cref="LaneCsAvailable"/> and
/// <see cref="CsPerMin"/> derive the expectation from that schedule.
/// </para>
/// <para>
/// Everything comes from <c>farm-benchmark.json</c>: change a number there, not here.
/// </para>
/// </remarks>
public sealed class FarmBenchmark {
    /// <summary>Patch the schedule was measured under.</summary>
    public string TargetPatch { get; }

    /// <summary>Game time of the first lane wave, in seconds.</summary>
    public double FirstWaveSpawn { get; }

    /// <summary>Seconds between consecutive waves.</summary>
    public double WaveInterval { get; }

    /// <summary>Regular minions each wave contributes.</summary>
    public int RegularPerWave { get; }

    /// <summary>
    /// Phases in order of Until; LaneCsAvailable only advances through them, so an out-of-order
    /// phase is skipped.
    /// </summary>
    public IReadOnlyList<CannonPhase> CannonPhases { get; }

    [JsonConstructor]
    public FarmBenchmark(
        string targetPatch,
        double firstWaveSpawn,
        double waveInterval,
        int regularPerWave,
        IReadOnlyList<CannonPhase> cannonPhases) {
        TargetPatch = targetPatch;
        FirstWaveSpawn = firstWaveSpawn;
        WaveInterval = waveInterval;
        RegularPerWave = regularPerWave;
        CannonPhases = cannonPhases;
    }

    /// <summary>
    /// True when there is no schedule to draw from, i.e. no positive wave interval.
    /// </summary>
    public bool IsEmpty => WaveInterval <= 0;

    /// <summary>
    /// Waves spawned at <paramref name="gameTime"/>:
    /// <c>1 + floor((t - firstWaveSpawn) / waveInterval)</c>, and no wave before the first.
    /// </summary>
    public int WavesSpawned(double gameTime) {
        if (IsEmpty || gameTime < FirstWaveSpawn) return 0;
        // Truncation acts as a floor because t is at least the first spawn. Example: first wave
        // 65, interval 30, t = 125 gives 1 + floor(60/30) = 3.
        return (int)((gameTime - FirstWaveSpawn) / WaveInterval) + 1;
    }

    /// <summary>
    /// Lane CS available at <paramref name="gameTime"/>: regular minions for every wave spawned, plus a
    /// cannon per the schedule. A phase ends once a wave spawns at or after its <see cref="CannonPhase.Until"/>,
    /// and the cannon count restarts with the next phase.
    /// </summary>
    public int LaneCsAvailable(double gameTime) {
        int waves = WavesSpawned(gameTime);
        if (waves <= 0) return 0;
        int cannons = 0;
        int phaseIndex = 0;
        int sinceCannon = 0;
        // Each wave's spawn time is recomputed from its index, so counts do not drift from
        // floating-point accumulation.
        for (int n = 1; n <= waves; n++) {
            double spawned = FirstWaveSpawn + (n - 1) * WaveInterval;
            // Several phases can end before one wave; each skipped phase restarts the cannon
            // count.
            while (phaseIndex < CannonPhases.Count && CannonPhases[phaseIndex].Until is { } until && spawned >= until) {
                phaseIndex++;
                sinceCannon = 0;
            }
            // An Every of zero or less ends the counting, which also avoids a modulo by zero.
            if (phaseIndex >= CannonPhases.Count || CannonPhases[phaseIndex].Every <= 0) break; // past the last phase, no cannon
            sinceCannon++;
            // Example: Every = 3 gives cannons on the 3rd, 6th and 9th wave of the phase.
            if (sinceCannon % CannonPhases[phaseIndex].Every == 0) cannons++;
        }
        return waves * RegularPerWave + cannons;
    }

    /// <summary>
    /// CS per minute at <paramref name="gameTime"/>, or null inside the first minute, where a rate
    /// would be mostly noise.
    /// </summary>
    public static double? CsPerMin(int cs, double gameTime) {
        if (gameTime < 60) return null;
        // Example: 70 CS at 600 s gives 70 / 10 = 7 per minute.
        return cs / (gameTime / 60);
    }

    /// <summary>A cannon appears once per <see cref="Every"/> waves while the phase lasts; the phase ends at <see cref="Until"/>. Null <see cref="Until"/> is open-ended.</summary>
    public sealed class CannonPhase {
        public double? Until { get; }
        public int Every { get; }

        [JsonConstructor]
        public CannonPhase(double? until, int every) {
            Until = until;
            Every = every;
        }
    }

    /// <summary>The off state: no series to draw from.</summary>
    public static readonly FarmBenchmark Empty = new(
        targetPatch: "",
        firstWaveSpawn: 0,
        waveInterval: 0,
        regularPerWave: 0,
        cannonPhases: []);
}
