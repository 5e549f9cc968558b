/// <summary>
/// Exposes the state machine handler of an object that owns one.
/// </summary>
public interface IStateMachine
{
    StateMachineHandler StateMachineHandler { get; }
}
