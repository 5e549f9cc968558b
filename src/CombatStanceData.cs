/*
 * Holds one combat stance of a playable character: its name, description, idle and run animations,
 * and six ability slots. Initialize replaces each filled slot with its own clone and initializes
 * it. It then gives UtilityMethods.ExecuteUponExpressionIsTrue a check for
 * PlayerCharacterHandler.Singleton and an action that makes that handler the owner of each filled
 * slot.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "_ Stance Data", menuName = "Units/Characters/Combat Stance Data")]
public sealed class CombatStanceData : ScriptableObject
{
    [field: SerializeField] public string Name { get; private set; }
    [field: SerializeField, TextArea] public string Description { get; private set; }

    [field: SerializeField] public SpriteAnimationData IdleAnimationData { get; private set; }
    [field: SerializeField] public SpriteAnimationData RunAnimationData { get; private set; }

    [field: SerializeField] public BaseActiveAbility NormalAttack { get; private set; }
    [field: SerializeField] public BaseActiveAbility SecondaryAbility { get; private set; }

    [field: SerializeField] public BaseActiveAbility ActiveAbility1 { get; private set; }
    [field: SerializeField] public BaseActiveAbility ActiveAbility2 { get; private set; }

    [field: SerializeField] public BaseActiveAbility StanceSwitchActiveAbility { get; private set; }
    [field: SerializeField] public BaseActiveAbility UltimateActiveAbility { get; private set; }


    /// <summary>
    /// CharacterData calls this right after cloning the stance, so the slot reassignments below
    /// land on the clone and not on the stance asset.
    /// </summary>
    public void Initialize()
    {
        CreateActiveAbilityInstances();
    }

    /// <summary>
    /// Empty slots stay null and are skipped both here and in the owner step, so a stance may leave
    /// any of the six abilities unset.
    /// </summary>
    private void CreateActiveAbilityInstances()
    {
        if (NormalAttack != null)
        {
            NormalAttack = Instantiate(NormalAttack);
            NormalAttack.Initialize();
        }

        if (SecondaryAbility != null)
        {
            SecondaryAbility = Instantiate(SecondaryAbility);
            SecondaryAbility.Initialize();
        }

        if (ActiveAbility1 != null)
        {
            ActiveAbility1 = Instantiate(ActiveAbility1);
            ActiveAbility1.Initialize();
        }

        if (ActiveAbility2 != null)
        {
            ActiveAbility2 = Instantiate(ActiveAbility2);
            ActiveAbility2.Initialize();
        }

        if (StanceSwitchActiveAbility != null)
        {
            StanceSwitchActiveAbility = Instantiate(StanceSwitchActiveAbility);
            StanceSwitchActiveAbility.Initialize();
        }

        if (UltimateActiveAbility != null)
        {
            UltimateActiveAbility = Instantiate(UltimateActiveAbility);
            UltimateActiveAbility.Initialize();
        }


        // The action reads the properties when it runs, which is after the reassignments above, so
        // the owner is set on the cloned abilities rather than on the ability assets.
        UtilityMethods.ExecuteUponExpressionIsTrue(
            () => PlayerCharacterHandler.Singleton != null,
            () =>
            {
                PlayerCharacterHandler owner = PlayerCharacterHandler.Singleton;

                if (NormalAttack != null) NormalAttack.SetOwner(owner);
                if (SecondaryAbility != null) SecondaryAbility.SetOwner(owner);
                if (ActiveAbility1 != null) ActiveAbility1.SetOwner(owner);
                if (ActiveAbility2 != null) ActiveAbility2.SetOwner(owner);
                if (StanceSwitchActiveAbility != null) StanceSwitchActiveAbility.SetOwner(owner);
                if (UltimateActiveAbility != null) UltimateActiveAbility.SetOwner(owner);
            }
        );
    }
}
