// Stand-in for the game's run: the game controller and its states, the wallet, the run's managers and
// settings, the game's event triggers and stat tracker, and the end screen.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Assets.Scripts.AwardSystem;
using UnityEngine;

public class GameController : MonoBehaviour
{
    public enum EGameState { None, MainMenu, StartingCore, ExecutingCore, PausedCore, DropPod, ExitingCore, GameOver, Combat_LevelUp }

    public EGameState State { get; set; }
    public Wallet wallet;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateGameState(EGameState state) { State = state; }
}

public class Wallet : Il2CppSystem.Object
{
    public int Gold, Nitra;

    public int GetAmount(ECurrency currency) { return currency == ECurrency.NITRA ? Nitra : Gold; }
}

/// <summary>The game's event triggers; each does nothing of its own.</summary>
public static class CoreGameEvents
{
    [MethodImpl(MethodImplOptions.NoInlining)] public static void TriggerPlayerDodge() { }
    [MethodImpl(MethodImplOptions.NoInlining)] public static void TriggerSecondaryObjectiveCompleted() { }
    [MethodImpl(MethodImplOptions.NoInlining)] public static void TriggerPlayerEnteredDropPod() { }
    [MethodImpl(MethodImplOptions.NoInlining)] public static void TriggerCoreRunEnd(ECoreRunEndCondition condition) { }
    [MethodImpl(MethodImplOptions.NoInlining)] public static void TriggerCoreRunOutro(ECoreRunEndCondition condition) { }
    [MethodImpl(MethodImplOptions.NoInlining)] public static void TriggerStageBossSpawned(StageBossSpawnArgs args) { }
}

public class PlayerDamageDoneArgs : Il2CppSystem.Object
{
    public long Damage { get; set; }
    public EDamageSource DamageSource { get; set; }
    public EDamageType DamageType { get; set; }
    public Enemy Enemy { get; set; }
}

public class StageBossSpawnArgs : Il2CppSystem.Object
{
    public List<Enemy> Bosses { get; set; } = new List<Enemy>();
}

/// <summary>The game's run statistics. The last one made is Instance, which enemies report the
/// player's damage to.</summary>
public class CoreStatTracker : MonoBehaviour
{
    public static CoreStatTracker Instance { get; private set; }

    public CoreStatTracker() { Instance = this; }

    [MethodImpl(MethodImplOptions.NoInlining)] public void OnPlayerDamageDone(PlayerDamageDoneArgs args) { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void OnThreatLevel(int level) { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void OnCoreRunStarted() { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void OnArtifactEquipped(PlayerArtifactEquippedArgs args) { }
}

public class BiomeData : ScriptableObject
{
    public string DisplayName { get; set; }
    public string RefName { get; set; }
    public EBiomeType BiomeType { get; set; }
}

public class BiomeDataDesert : BiomeData { }

public class RunSettingsManager : Il2CppSystem.Object
{
    public EMissionType MainMissionType { get; set; }
    public bool IsEndless { get; set; }
    public BiomeData BiomeData { get; set; }
    public int HazardLevelIndex { get; set; }
}

public class RunStateManager : MonoBehaviour
{
    public RunSettingsManager runSettingsManager;
    public int CurrentStageIndex { get; set; }

    public int GetRawStageIndex() { return CurrentStageIndex; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Inject(RunSettingsManager settings) { runSettingsManager = settings; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnCoreRunStarted() { }
}

/// <summary>Grows the swarm; CurrentTick is the threat level.</summary>
public class MinionGrower : MonoBehaviour
{
    public int CurrentTick { get; set; }
    public RunSettingsManager runSettingsManager;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Inject(GameController gameController, RunStateManager runState, RunSettingsManager settings) { runSettingsManager = settings; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake() { }
}

/// <summary>Pays interest on the gold when the player enters the drop pod.</summary>
public class QHandlerCurrencyInterest : MonoBehaviour
{
    public Wallet wallet;
    public int Percent = 10;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDropPodEnter() { wallet.Gold += wallet.Gold * Percent / 100; }
}

public class LevelObjectiveTracker : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnObjectiveCompleted() { }
}

namespace DRS.UI
{
    public class UIEndScreen : MonoBehaviour
    {
        public bool isWin;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Setup(ECoreRunEndCondition condition, bool win) { isWin = win; }
    }
}
