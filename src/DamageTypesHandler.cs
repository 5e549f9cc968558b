/*
 * Maps each damage type to a colour and an icon set in the inspector, so other code looks up how a
 * damage type is shown in one place. Both lookups are plain switches over the enum, and the values
 * live in private properties whose backing fields Unity serializes.
 */
using UnityEngine;

[System.Serializable]
public sealed class DamageTypesHandler
{
    /// <summary>
    /// A new value here needs matching colour and icon properties and switch arms; without them it
    /// falls through to the Soul entries.
    /// </summary>
    public enum DamageType
    {
        Physical,
        Poison,
        Fire,
        Water,
        Ice,
        Shadow,
        Light,
        Lightning,
        Piercing,
        Soul,
    }

    #region Damage Type Color Configurations
    /// <summary>
    /// The field: target puts SerializeField on the auto-property's backing field, so the value can
    /// be edited in the inspector while staying private to code.
    /// </summary>
    [field: SerializeField] private Color PhysicalDamageColor { get; set; }
    [field: SerializeField] private Color PoisonDamageColor { get; set; }
    [field: SerializeField] private Color FireDamageColor { get; set; }
    [field: SerializeField] private Color WaterDamageColor { get; set; }
    [field: SerializeField] private Color IceDamageColor { get; set; }
    [field: SerializeField] private Color ShadowDamageColor { get; set; }
    [field: SerializeField] private Color LightDamageColor { get; set; }
    [field: SerializeField] private Color LightningDamageColor { get; set; }
    [field: SerializeField] private Color PiercingDamageColor { get; set; }
    [field: SerializeField] private Color SoulDamageColor { get; set; }
    #endregion

    #region Damage Icons Configurations
    [field: SerializeField] private Sprite PhysicalDamageIcon { get; set; }
    [field: SerializeField] private Sprite PoisonDamageIcon { get; set; }
    [field: SerializeField] private Sprite FireDamageIcon { get; set; }
    [field: SerializeField] private Sprite WaterDamageIcon { get; set; }
    [field: SerializeField] private Sprite IceDamageIcon { get; set; }
    [field: SerializeField] private Sprite ShadowDamageIcon { get; set; }
    [field: SerializeField] private Sprite LightDamageIcon { get; set; }
    [field: SerializeField] private Sprite LightningDamageIcon { get; set; }
    [field: SerializeField] private Sprite PiercingDamageIcon { get; set; }
    [field: SerializeField] private Sprite SoulDamageIcon { get; set; }
    #endregion

    public Color GetDamageTypeColor(DamageType type)
    {
        // The discard arm covers Soul and any value outside the named ones, such as an int cast to
        // the enum, so the switch never throws.
        return type switch
        {
            DamageType.Physical => PhysicalDamageColor,
            DamageType.Poison => PoisonDamageColor,
            DamageType.Fire => FireDamageColor,
            DamageType.Water => WaterDamageColor,
            DamageType.Ice => IceDamageColor,
            DamageType.Shadow => ShadowDamageColor,
            DamageType.Light => LightDamageColor,
            DamageType.Lightning => LightningDamageColor,
            DamageType.Piercing => PiercingDamageColor,
            _ => SoulDamageColor,
        };
    }

    public Sprite GetDamageTypeIcon(DamageType type)
    {
        // Same fallback as the colour lookup: anything not named returns the Soul icon.
        return type switch
        {
            DamageType.Physical => PhysicalDamageIcon,
            DamageType.Poison => PoisonDamageIcon,
            DamageType.Fire => FireDamageIcon,
            DamageType.Water => WaterDamageIcon,
            DamageType.Ice => IceDamageIcon,
            DamageType.Shadow => ShadowDamageIcon,
            DamageType.Light => LightDamageIcon,
            DamageType.Lightning => LightningDamageIcon,
            DamageType.Piercing => PiercingDamageIcon,
            _ => SoulDamageIcon,
        };
    }
}
