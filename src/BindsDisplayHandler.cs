/*
 * Shows the key bound to each of eight actions in UI text slots. Initialize waits until
 * BindingsData.Singleton exists, caches it and fills every slot. Each update method reads an
 * action's KeyCode from ActionBindings, indexed by the BindingsData.Actions value. GetKeySetup
 * turns that KeyCode into a label, and the label is written to the _bindTexts slot indexed by the
 * matching BoundAction value.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

[Serializable]
public sealed class BindsDisplayHandler
{
    /// <summary>
    /// Custom labels for particular keys; a key without an entry is shown by its KeyCode name.
    /// </summary>
    [SerializeField] private BindDisplaySetup[] _bindDisplaySetups;
    /// <summary>
    /// Must be ordered like BoundAction and hold at least eight texts: index 0 is NormalAttack and
    /// index 7 is LevelUp.
    /// </summary>
    [SerializeField] private Text[] _bindTexts;

    private BindingsData _bindingsData;

    /// <summary>
    /// These values index _bindTexts only; the indices into ActionBindings come from
    /// BindingsData.Actions, which is a separate numbering.
    /// </summary>
    private enum BoundAction
    {
        NormalAttack,
        Secondary,
        ActiveAbility1,
        ActiveAbility2,
        StanceSwitchActiveAbility,
        UltimateActiveAbility,
        Inventory,
        LevelUp
    }

    [Serializable]
    public class BindDisplaySetup
    {
        [field: SerializeField] public KeyCode Key { get; private set; }
        [field: SerializeField] public string KeyTitle { get; private set; }
    }

    public void Initialize()
    {
        // Deferred because every update method dereferences _bindingsData, which would still be
        // null if BindingsData had not been created yet.
        UtilityMethods.ExecuteUponExpressionIsTrue
        (
            () => BindingsData.Singleton != null ? true : false,
            () =>
            {
                _bindingsData = BindingsData.Singleton;
                UpdateDisplayedBinds();
            }
        );
    }

    private void UpdateDisplayedBinds()
    {
        UpdateNormalAttackDisplayedBind();
        UpdateSecondaryAbilityDisplayedBind();
        UpdateActiveAbility1DisplayedBind();
        UpdateActiveAbility2DisplayedBind();
        UpdateStanceSwitchDisplayedBind();
        UpdateUltimateAbilityDisplayedBind();
        UpdateInventoryDisplayedBind();
        UpdateLevelUpDisplayedBind();
    }

    /// <summary>
    /// Linear scan in which the first matching setup wins when a key is listed twice. For example,
    /// Space with no setup returns "Space".
    /// </summary>
    private string GetKeySetup(KeyCode key)
    {
        foreach (var setup in _bindDisplaySetups)
        {
            if (key == setup.Key)
            {
                return setup.KeyTitle;
            }
        }
        return key.ToString();
    }

    private void UpdateNormalAttackDisplayedBind()
    {
        // The action enum picks the binding and BoundAction picks the slot; both must name the
        // same action.
        var key = _bindingsData.ActionBindings[(int)BindingsData.Actions.Ability_NormalAttack].Binding;
        _bindTexts[(int)BoundAction.NormalAttack].text = GetKeySetup(key);
    }

    private void UpdateSecondaryAbilityDisplayedBind()
    {
        var key = _bindingsData.ActionBindings[(int)BindingsData.Actions.Ability_Secondary].Binding;
        _bindTexts[(int)BoundAction.Secondary].text = GetKeySetup(key);
    }

    private void UpdateActiveAbility1DisplayedBind()
    {
        var key = _bindingsData.ActionBindings[(int)BindingsData.Actions.Ability_ActiveAbility1].Binding;
        _bindTexts[(int)BoundAction.ActiveAbility1].text = GetKeySetup(key);
    }

    private void UpdateActiveAbility2DisplayedBind()
    {
        var key = _bindingsData.ActionBindings[(int)BindingsData.Actions.Ability_ActiveAbility2].Binding;
        _bindTexts[(int)BoundAction.ActiveAbility2].text = GetKeySetup(key);
    }

    private void UpdateStanceSwitchDisplayedBind()
    {
        var key = _bindingsData.ActionBindings[(int)BindingsData.Actions.Ability_StanceSwitchActiveAbility].Binding;
        _bindTexts[(int)BoundAction.StanceSwitchActiveAbility].text = GetKeySetup(key);
    }

    private void UpdateUltimateAbilityDisplayedBind()
    {
        var key = _bindingsData.ActionBindings[(int)BindingsData.Actions.Ability_UltimateActiveAbility].Binding;
        _bindTexts[(int)BoundAction.UltimateActiveAbility].text = GetKeySetup(key);
    }

    private void UpdateInventoryDisplayedBind()
    {
        var key = _bindingsData.ActionBindings[(int)BindingsData.Actions.MenuToggle_Inventory].Binding;
        _bindTexts[(int)BoundAction.Inventory].text = GetKeySetup(key);
    }

    private void UpdateLevelUpDisplayedBind()
    {
        var key = _bindingsData.ActionBindings[(int)BindingsData.Actions.MenuToggle_LevelUp].Binding;
        _bindTexts[(int)BoundAction.LevelUp].text = GetKeySetup(key);
    }
}
