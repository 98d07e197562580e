namespace Mortar.Game.State;

/// <summary>Target graphic options. Collision / ballistics stay identical for every kind.</summary>
public readonly record struct TargetKindInfo(
    TargetKind Kind,
    string DisplayName,
    string? PickerFile,
    string? AssetFile)
{
    /// <summary>All kinds in picker order (Building first — no asset art).</summary>
    public static readonly TargetKindInfo[] All =
    [
        new(TargetKind.Building, "Building", "targets/building.png", null),
        new(TargetKind.RubberDuck, "Rubber Duck", "targets/rubberduck.png", "targets/rubberduck.png"),
        new(TargetKind.Ufo, "UFO", "targets/ufo.png", "targets/ufo.png"),
        new(TargetKind.MonsterTruck, "Monster Truck", "targets/monstertruck.png", "targets/monstertruck.png"),
        new(TargetKind.Snowman, "Snowman", "targets/snowman.png", "targets/snowman.png"),
        new(TargetKind.Bullseye, "Bullseye", "targets/bullseye.png", "targets/bullseye.png"),
        new(TargetKind.Penguin, "Penguin", "targets/penguin.png", "targets/penguin.png"),
        new(TargetKind.Castle, "Castle", "targets/castle.png", "targets/castle.png"),
    ];

    public static TargetKindInfo Of(TargetKind kind)
    {
        foreach (var info in All)
            if (info.Kind == kind) return info;
        // Unknown kinds map to the first entry, which is Building.
        return All[0];
    }

    public static TargetKind Parse(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return TargetKind.Building;
        // Hyphens and spaces are stripped, so "monster-truck", "Monster Truck" and "MonsterTruck"
        // all match.
        var key = raw.Trim().Replace("-", "").Replace(" ", "");
        foreach (var info in All)
        {
            if (string.Equals(info.Kind.ToString(), key, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(info.DisplayName.Replace(" ", ""), key, StringComparison.OrdinalIgnoreCase))
                return info.Kind;
        }
        // Null, blank or unrecognised input maps to Building.
        return TargetKind.Building;
    }

    /// <summary>Resolves which target graphic to show next round. When
    /// <paramref name="random"/> is true, returns a fresh random pick.
    /// Otherwise returns <paramref name="preferred"/> unchanged.
    /// <paramref name="rng"/> is the random source for the random path
    /// (defaults to <see cref="Random.Shared"/>).</summary>
    public static TargetKind ResolveForRound(
        bool random, TargetKind preferred, Random? rng = null)
    {
        if (!random) return preferred;
        var all = All;
        // An empty table returns Building instead of calling Next(0).
        if (all.Length == 0) return TargetKind.Building;
        var source = rng ?? Random.Shared;
        // A uniform pick that may repeat the previous round's kind.
        return all[source.Next(all.Length)].Kind;
    }
}
