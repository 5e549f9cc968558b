/*
 * Keeps one keyboard binding per game action as a KeyCode, keyed by the action's int value, each
 * with a default that can be restored alone or all at once. Building an instance makes it the
 * static Singleton. A later instance logs a warning and replaces the earlier one.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
public sealed class BindingsData
{
	public enum Actions
	{
		MoveLeft,
		MoveRight,
		MoveUp,
		MoveDown,
		Ability_NormalAttack,
		Ability_Secondary,
		Ability_ActiveAbility1,
		Ability_ActiveAbility2,
		Ability_StanceSwitchActiveAbility,
		Ability_UltimateActiveAbility,
		MenuToggle_Inventory,
		MenuToggle_Pause,
		MenuToggle_LevelUp
	}

	/// <summary>
	/// Binding starts equal to DefaultValue. Only ForceSetBinding changes Binding, and DefaultValue
	/// is fixed at construction.
	/// </summary>
	public class ActionBind
	{
		public KeyCode Binding { get; private set; }

		public KeyCode DefaultValue { get; }

		public ActionBind(KeyCode defaultValue)
		{
			Binding = defaultValue;
			DefaultValue = defaultValue;
		}

		public void ForceSetBinding(KeyCode newBinding)
		{
			Binding = newBinding;
		}
	}

	private static BindingsData _singleton;

	public static BindingsData Singleton
	{
		get
		{
			return _singleton;
		}
		private set
		{
			if (_singleton != null)
			{
				Debug.LogWarning("Tried creating another Singleton for: BindingsData");
			}
			_singleton = value;
		}
	}

	/// <summary>
	/// There is one entry per Actions member, keyed by its int value. SetDefault and SetDefaults
	/// rely on every index from zero to the member count minus one being present.
	/// </summary>
	public Dictionary<int, ActionBind> ActionBindings { get; } = new Dictionary<int, ActionBind>
	{
		{
			(int)Actions.MoveLeft,
			new ActionBind(KeyCode.LeftArrow)
		},
		{
			(int)Actions.MoveRight,
			new ActionBind(KeyCode.RightArrow)
		},
		{
			(int)Actions.MoveUp,
			new ActionBind(KeyCode.UpArrow)
		},
		{
			(int)Actions.MoveDown,
			new ActionBind(KeyCode.DownArrow)
		},
		{
			(int)Actions.Ability_NormalAttack,
			new ActionBind(KeyCode.Space)
		},
		{
			(int)Actions.Ability_Secondary,
			new ActionBind(KeyCode.LeftShift)
		},
		{
			(int)Actions.Ability_ActiveAbility1,
			new ActionBind(KeyCode.W)
		},
		{
			(int)Actions.Ability_ActiveAbility2,
			new ActionBind(KeyCode.E)
		},
		{
			(int)Actions.Ability_StanceSwitchActiveAbility,
			new ActionBind(KeyCode.Q)
		},
		{
			(int)Actions.Ability_UltimateActiveAbility,
			new ActionBind(KeyCode.R)
		},
		{
			(int)Actions.MenuToggle_Inventory,
			new ActionBind(KeyCode.I)
		},
		{
			(int)Actions.MenuToggle_Pause,
			new ActionBind(KeyCode.Escape)
		},
		{
			(int)Actions.MenuToggle_LevelUp,
			new ActionBind(KeyCode.K)
		}
	};

	public BindingsData()
	{
		Singleton = this;
	}

	public void SetDefaults()
	{
		// Loops over indices 0 to 12 for the 13 names. These match the enum values only because no
		// member has an explicit number. An index with no dictionary entry makes SetDefault throw
		// KeyNotFoundException.
		for (int i = 0; i < Enum.GetNames(typeof(Actions)).Length; i++)
		{
			SetDefault(i);
		}
	}

	public void SetDefault(int actionIndex)
	{
		ActionBindings[actionIndex].ForceSetBinding(ActionBindings[actionIndex].DefaultValue);
	}
}
