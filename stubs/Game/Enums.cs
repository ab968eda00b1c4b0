// Stand-in for the game's enums (one spelling each, as docs/vocabulary.md keeps them).

public enum ECoreRunEndCondition { NONE, PLAYER_DEAD, MissedDropPod, Abandoned }

public enum EKillScoreFamily
{
    FoundMiniElites, FoundElites, FoundDreadnaughts, FoundDreadnaughtTwins, FoundGrunts, FoundSpitters, FoundStingers,
    FoundPouncers, FoundLootbugs, FoundGoldenLootbugs, FoundHoarders, FoundVine, FoundInfector, FoundYoungling,
    FoundExploder, FoundPraetorian, FoundBigPraetorian, FoundMiniExploder, FoundSwarmer, FoundCryoExploder, FoundBroodling,
}

public enum EDamageSource { Projectile = 0, StatusEffect = 1, Explosion = 2, GroundZone = 3, Burn, HazardZone, ChargeDamage, Shock, Nano, Pet }

public enum EDamageType { Kinetic, Cryogenic, Fire, Acid, Plasma, Electrical }

public enum EStatusEffect { None, Slow, Stun, Burn, Shock, Corrode, Freeze }

public enum EHealType { REGEN, RAW_HEAL }

/// <summary>The run's main mission, shown by its name.</summary>
public enum EMissionType { Elimination, Escort, EggHunt, Pursuit }

/// <summary>A biome, shown title-cased when its data has no name.</summary>
public enum EBiomeType { DESERT, GLACIAL_STRATA }

namespace Assets.Scripts.AwardSystem
{
    public enum ECurrency { BASIC_GOLD, NITRA }
}

namespace Assets.Scripts.EnemyBehaviours
{
    /// <summary>How an enemy fights; EXPLODER marks the ones that blow themselves up.</summary>
    public enum EBehaviourType { MELEE, RANGED, EXPLODER }
}
