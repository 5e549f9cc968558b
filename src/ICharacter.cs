/// <summary>
/// Exposes a character's data and its active combat stance.
/// </summary>
public interface ICharacter
{
    CharacterData CharacterData { get; }

    CombatStanceData ActiveCombatStance { get; }
}
