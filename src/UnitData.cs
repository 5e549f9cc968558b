/*
 * Base unit data asset holding a name, movement speed, default group, combat stats and a shadow
 * offset, with CreateInstance returning a copy for one unit.
 */
using UnityEngine;
using UtilityClasses;

[CreateAssetMenu(fileName = "_ Data", menuName = "Units/Unit Data")]
public class UnitData : ScriptableObject
{
    [field: Header("Base Unit Data")]
    [field: SerializeField] public string Name { get; private set; }

    [field: SerializeField] public float MoveSpeed { get; protected set; }

    [field: SerializeField] public UnitGroups DefaultGroup { get; private set; }


    [field: Header("Combat Data")]
    [field: SerializeField] public int BaseHealth { get; protected set; }
    [field: SerializeField] public int BaseDamage { get; protected set; }
    [field: SerializeField, Range(0, 1)] public float BaseCleave { get; protected set; }

    [field: Header("Graphics Data")]
    [field: SerializeField] public float ShadowHeightOffset { get; protected set; }


    #region Framework
    /// <summary>
    /// Returns a plain copy; CharacterData and NPCData override this to also clone stances or
    /// randomize stats.
    /// </summary>
    public virtual UnitData CreateInstance() 
    { 
        return Instantiate(this); 
    }
    #endregion
}
