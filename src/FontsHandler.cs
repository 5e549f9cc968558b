/*
 * Switches the texture of every listed font's material to point filtering, so text renders with
 * hard pixel edges.
 */
using System;
using UnityEngine;
using TMPro;

[Serializable]
public sealed class FontsHandler
{
    [SerializeField] private Font[] _fonts;

    public void SetUpFonts()
    {
        foreach (var font in _fonts)
        {
            font.material.mainTexture.filterMode = FilterMode.Point;
        }
    }
}
