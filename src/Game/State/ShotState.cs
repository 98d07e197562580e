/*
 * These enums list target kinds, terrain themes and shot outcomes. FireResult.None is the default
 * value, 0.
 */
namespace Mortar.Game.State;

public enum TargetKind
{
    Building,
    RubberDuck,
    Ufo,
    MonsterTruck,
    Snowman,
    Bullseye,
    Penguin,
    Castle,
}

public enum TerrainTheme
{
    Grass,
    Rock,
    Snow,
}

public enum FireResult
{
    None,
    Miss,
    Hit,
}
