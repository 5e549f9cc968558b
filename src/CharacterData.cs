/*
 * Makes a per-unit copy of a playable character's data asset and gives it private copies of its
 * main and extra combat stances, so that runtime changes to a stance or its abilities stay off the
 * shared assets.
 */
using UnityEngine;
using static DamageTypesHandler;

[CreateAssetMenu(fileName = "_ Data", menuName = "Units/Character Data")]
public sealed class CharacterData : UnitData
{
    [field: Header("Playable Character Data")]
    [field: SerializeField] public CombatStanceData MainCombatStance { get; private set; }
    [field: SerializeField] public CombatStanceData ExtraCombatStance { get; private set; }

    #region Utility Functions
    public override UnitData CreateInstance()
    {
        // Instantiate copies the asset shallowly, so the copy still points at the same stance
        // assets until the step below replaces them.
        CharacterData newInstance = Instantiate(this);

        newInstance.CreateCombatStancesInstances();

        return newInstance;
    }

    private void CreateCombatStancesInstances()
    {
        if (MainCombatStance != null)
        {
            MainCombatStance = Instantiate(MainCombatStance);
            MainCombatStance.Initialize();
        }

        if (ExtraCombatStance != null)
        {
            ExtraCombatStance = Instantiate(ExtraCombatStance);
            ExtraCombatStance.Initialize();
        }
    }
    #endregion
}
