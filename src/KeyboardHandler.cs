/*
 * Reads keyboard state through Unity's Input class, using the keys stored in
 * BindingsData.Singleton. InputDirection sums the four movement keys into a vector whose
 * components are each -1, 0 or 1. The three bind arrays scan every action and collect those whose
 * key went down this frame, is down now, or came up this frame. Each property queries input anew
 * on every access and requires BindingsData.Singleton to be set.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public sealed class KeyboardHandler : DeviceHandler
{
    public override Vector2 InputDirection
    {
        get
        {
            // Opposite keys cancel each other: holding left and right gives x = 0. Diagonals are
            // not normalized, so (1, 1) has a length of about 1.41.
            float x = 0;
            if (Input.GetKey(BindingsData.Singleton.ActionBindings[(int)BindingsData.Actions.MoveLeft].Binding))
            {
                x--;
            }
            if (Input.GetKey(BindingsData.Singleton.ActionBindings[(int)BindingsData.Actions.MoveRight].Binding))
            {
                x++;
            }

            float y = 0;
            if (Input.GetKey(BindingsData.Singleton.ActionBindings[(int)BindingsData.Actions.MoveUp].Binding))
            {
                y++;
            }
            if (Input.GetKey(BindingsData.Singleton.ActionBindings[(int)BindingsData.Actions.MoveDown].Binding))
            {
                y--;
            }

            return new Vector2(x, y);
        }
    }

    public override BindingsData.Actions[] PressedKeyBinds
    {
        get
        {
            List<BindingsData.Actions> pressedBinds = new List<BindingsData.Actions>(0);

            // Casting i to the enum assumes the Actions values run 0..n-1, and ActionBindings
            // needs one entry per value at the same index.
            for (int i = 0; i < Enum.GetNames(typeof(BindingsData.Actions)).Length; i++)
            {
                if (Input.GetKeyDown(BindingsData.Singleton.ActionBindings[i].Binding))
                {
                    // Results follow enum order, and every action bound to the pressed key is
                    // reported.
                    pressedBinds.Add((BindingsData.Actions)i);
                }
            }

            return pressedBinds.ToArray();
        }
    }
    
    public override BindingsData.Actions[] HeldKeyBinds
    {
        get
        {
            List<BindingsData.Actions> heldBinds = new List<BindingsData.Actions>(0);

            for (int i = 0; i < Enum.GetNames(typeof(BindingsData.Actions)).Length; i++)
            {
                // GetKey is also true on the frame the key goes down, so a newly pressed action
                // appears in both the pressed and the held arrays.
                if (Input.GetKey(BindingsData.Singleton.ActionBindings[i].Binding))
                {
                    heldBinds.Add((BindingsData.Actions)i);
                }
            }

            return heldBinds.ToArray();
        }
    }

    public override BindingsData.Actions[] ReleasedKeyBinds
    {
        get
        {
            List<BindingsData.Actions> releasedBinds = new List<BindingsData.Actions>(0);

            for (int i = 0; i < Enum.GetNames(typeof(BindingsData.Actions)).Length; i++)
            {
                if (Input.GetKeyUp(BindingsData.Singleton.ActionBindings[i].Binding))
                {
                    releasedBinds.Add((BindingsData.Actions)i);
                }
            }

            return releasedBinds.ToArray();
        }
    }
}
