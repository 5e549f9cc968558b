public static class UtilityData
{
    /// <summary>
    /// The names of BaseActiveAbility's states.
    /// </summary>
    public enum AbilityState
    {
        Ready,
        Active,
        Cooldown
    }
}
