/*
 * Abstract input source that reports a movement direction and which actions are pressed, held or
 * released.
 */
using UnityEngine;
public abstract class DeviceHandler
{
	public abstract Vector2 InputDirection { get; }

	public abstract BindingsData.Actions[] PressedKeyBinds { get; }

	public abstract BindingsData.Actions[] HeldKeyBinds { get; }

	public abstract BindingsData.Actions[] ReleasedKeyBinds { get; }
}
