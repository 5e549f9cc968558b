/// <summary>
/// Contract for NPCs: their data, a reuse flag, and an optional no-op initializer.
/// </summary>
public interface INPC
{
    NPCData NPCData { get; set; }

    bool Reusable { get; }

    public void InitializeNPC()
    { }
}
