/*
 * Enemy data asset whose CreateInstance returns a copy with move speed, health and damage all
 * scaled by one random factor drawn from RandomStatsInterval.
 */
using UnityEngine;
using static DamageTypesHandler;

[CreateAssetMenu(fileName = "_ Data", menuName = "Units/NPC Data")]
public sealed class NPCData : UnitData
{
    [field: Header("NPC Data")]
    [field: SerializeField] public SpriteAnimationData IdleAnimation { get; private set; }
    [field: SerializeField] public SpriteAnimationData RunAnimation { get; private set; }
    [field: SerializeField] public SpriteAnimationData DeathStabAnimation { get; private set; }
    [field: SerializeField] public Vector3 DamageNumberOffset { get; private set; }

    [field: SerializeField] public Vector2 RandomStatsInterval { get; private set; }

    #region Framework
    public override UnitData CreateInstance()
    {
        NPCData newInstance = Instantiate(this);
        newInstance.RandomizeStats();

        return newInstance;
    }
    #endregion

    private void RandomizeStats()
    {
        // One factor for all three stats keeps them in proportion. For example, factor 1.1 turns
        // speed 4, health 50 and damage 7 into 4.4, 55 and 8, and RoundToInt sends exact halves to
        // the even integer.
        float factorToRandomizeWith = Random.Range(RandomStatsInterval.x, RandomStatsInterval.y);

        MoveSpeed *= factorToRandomizeWith;
        BaseHealth = Mathf.RoundToInt(BaseHealth * factorToRandomizeWith);
        BaseDamage = Mathf.RoundToInt(BaseDamage * factorToRandomizeWith);
    }
}
