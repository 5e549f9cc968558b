/*
 * Groups four inspector-configured UI handlers and initializes them in a fixed order with one
 * call. Each handler passes its deferred setup to UtilityMethods.ExecuteUponExpressionIsTrue.
 */
using System;
using UnityEngine;

[Serializable]
public sealed class UIHandler
{
    [field: SerializeField] public DamageNumbersHandler DamageNumbersHandler { get; private set; }
    [field: SerializeField] public TimerHandler         TimerHandler         { get; private set; }
    [field: SerializeField] public MinimapHandler       MinimapHandler       { get; private set; }
    [field: SerializeField] public BindsDisplayHandler  BindsDisplayHandler  { get; private set; }

    public void Initialize()
    {
        DamageNumbersHandler.Initialize();
        TimerHandler.Initialize();
        MinimapHandler.Initialize();
        BindsDisplayHandler.Initialize();
    }
}
