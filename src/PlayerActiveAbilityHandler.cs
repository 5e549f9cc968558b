/*
 * Connects a playable character's abilities to input and reports cast progress. The constructor
 * watches each ability's state machine in both stances, raising OnAbilityCastStarted on entry to
 * Active and OnAbilityCastFinished on entry to Cooldown. It also hands
 * UtilityMethods.ExecuteUponExpressionIsTrue an action that subscribes to InputHandler's held-bind
 * event. Each held bind picks the matching ability of the active stance and decides whether to
 * interrupt the previous ability before activating it.
 */
using UnityEngine;
using System;
using static BindingsData;
using UtilityClasses;

public sealed class PlayerActiveAbilityHandler
{
    readonly ICharacter handledCharacter;

    public event Action OnAbilityCastStarted;
    public event Action OnAbilityCastFinished;

    public BaseActiveAbility LastActiveAbility { get; private set; }


    public PlayerActiveAbilityHandler(ICharacter character)
    {
        handledCharacter = character;

        // The subscriptions bind to the ability objects the stances hold at construction, so
        // abilities swapped into a stance later are not reported.
        foreach (CombatStanceData combatStanceData in new CombatStanceData[]
            {
                handledCharacter.CharacterData.MainCombatStance,
                handledCharacter.CharacterData.ExtraCombatStance
            }
        )
        {
            if (combatStanceData == null) continue;

            CreateStateChangeCallback(combatStanceData.NormalAttack);
            CreateStateChangeCallback(combatStanceData.SecondaryAbility);
            CreateStateChangeCallback(combatStanceData.ActiveAbility1);
            CreateStateChangeCallback(combatStanceData.ActiveAbility2);
            CreateStateChangeCallback(combatStanceData.StanceSwitchActiveAbility);
            CreateStateChangeCallback(combatStanceData.UltimateActiveAbility);
        }

        // Subscribing to Input Events:
        UtilityMethods.ExecuteUponExpressionIsTrue(
            () => InputHandler.Singleton != null,
            () =>
            {
                InputHandler.Singleton.OnBindHeld += CheckForAbilityActivationAttempts;
            }
        );

        // Local Methods:
        void CreateStateChangeCallback(BaseActiveAbility ability)
        {
            if (ability != null)
            {
                ability.StateMachineHandler.OnStateChanged += (state) => TryInvokeCallbacks(ability, state);
            }
        }
    }

    public void CheckForAbilityActivationAttempts(Actions heldKey)
    {
        BaseActiveAbility abilityToCheck = heldKey switch
        {
            Actions.Ability_NormalAttack => handledCharacter.ActiveCombatStance.NormalAttack,
            Actions.Ability_Secondary => handledCharacter.ActiveCombatStance.SecondaryAbility,
            Actions.Ability_ActiveAbility1 => handledCharacter.ActiveCombatStance.ActiveAbility1,
            Actions.Ability_ActiveAbility2 => handledCharacter.ActiveCombatStance.ActiveAbility2,
            Actions.Ability_StanceSwitchActiveAbility => handledCharacter.ActiveCombatStance.StanceSwitchActiveAbility,
            Actions.Ability_UltimateActiveAbility => handledCharacter.ActiveCombatStance.UltimateActiveAbility,
            _ => null,
        };

        if (abilityToCheck == null)
        {
            return;
        }

        // Holding the same ability only retries activation; the readiness and interrupt rules
        // below apply only when switching to a different ability.
        if (LastActiveAbility == abilityToCheck)
        {
            if (abilityToCheck.TryActivate())
            {
                LastActiveAbility = abilityToCheck;
            }
            return;
        }

        else if (!abilityToCheck.IsReady()) return;

        // A different ready ability may cut in only if the running one is interruptible. Otherwise
        // the press is dropped and LastActiveAbility stays unchanged.
        if (abilityToCheck.IsReady() && LastActiveAbility != null && LastActiveAbility.IsActive())
        {
            if (!LastActiveAbility.IsInterruptible()) return;

            LastActiveAbility.Interrupt();
        }

        if (abilityToCheck.TryActivate())
        {
            LastActiveAbility = abilityToCheck;
        }
    }

    private void TryInvokeCallbacks(BaseActiveAbility ability, State state)
    {
        // States are compared by reference with this ability's own Active and Cooldown states, so
        // any other state raises nothing.
        if (state == ability.StateMachineHandler.TryGetState("Active")) OnAbilityCastStarted?.Invoke();

        if (state == ability.StateMachineHandler.TryGetState("Cooldown")) OnAbilityCastFinished?.Invoke();
    }
}
