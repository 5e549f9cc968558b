/*
 * Rebinds two actions, checks that resetting one restores only its default (Space) and leaves the
 * other alone, then that resetting all restores move-left too. The assembly attribute turns off
 * parallel runs, as the stubbed Time and Input keep static state.
 */
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class BindingsTests
{
    [Fact]
    public void RebindAKeyThenRestoreTheDefaults()
    {
        var bindings = new BindingsData();
        var attack = (int)BindingsData.Actions.Ability_NormalAttack;
        var left = (int)BindingsData.Actions.MoveLeft;

        bindings.ActionBindings[attack].ForceSetBinding(KeyCode.J);
        bindings.ActionBindings[left].ForceSetBinding(KeyCode.A);
        Assert.Equal(KeyCode.J, bindings.ActionBindings[attack].Binding);

        bindings.SetDefault(attack);
        Assert.Equal(KeyCode.Space, bindings.ActionBindings[attack].Binding);
        Assert.Equal(KeyCode.A, bindings.ActionBindings[left].Binding);

        bindings.SetDefaults();
        Assert.Equal(KeyCode.LeftArrow, bindings.ActionBindings[left].Binding);
    }
}
