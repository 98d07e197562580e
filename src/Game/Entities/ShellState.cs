/*
 * Gives a shell's lifecycle state and what its impact struck.
 */
namespace Mortar.Game.Entities;

public enum ShellState
{
    Idle,
    InFlight,
    Exploded,
}

public enum ImpactKind
{
    None,
    Ground,
    Target,
}
