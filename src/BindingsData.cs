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

	public Dictionary<int, ActionBind> ActionBindings { get; } = new Dictionary<int, ActionBind>
	{
		{
			0,
			new ActionBind(KeyCode.LeftArrow)
		},
		{
			1,
			new ActionBind(KeyCode.RightArrow)
		},
		{
			2,
			new ActionBind(KeyCode.UpArrow)
		},
		{
			3,
			new ActionBind(KeyCode.DownArrow)
		},
		{
			4,
			new ActionBind(KeyCode.Space)
		},
		{
			5,
			new ActionBind(KeyCode.LeftShift)
		},
		{
			6,
			new ActionBind(KeyCode.W)
		},
		{
			7,
			new ActionBind(KeyCode.E)
		},
		{
			8,
			new ActionBind(KeyCode.Q)
		},
		{
			9,
			new ActionBind(KeyCode.R)
		},
		{
			10,
			new ActionBind(KeyCode.I)
		},
		{
			11,
			new ActionBind(KeyCode.Escape)
		},
		{
			12,
			new ActionBind(KeyCode.K)
		}
	};

	public BindingsData()
	{
		Singleton = this;
	}

	public void SetDefaults()
	{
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
