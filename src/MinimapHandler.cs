/*
 * Moves the player's icon on the minimap to match the player's ground position. Initialize
 * computes the minimap rectangle from its two corners. When the player and GameSystems exist, it
 * caches the player transform and repositions the icon on each GameCycle update. The world is
 * treated as a _worldSize area centred on the origin, measured along x and z.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

[Serializable]
public class MinimapHandler
{
    [SerializeField] private Vector2 _minimapBottomLeftCorner;
    [SerializeField] private Vector2 _minimapTopRightCorner;
    [SerializeField] private Vector2 _worldSize;
    [SerializeField] private Image _playerMinimapIcon;

    private Vector2 _minimapRectSize;
    private Transform _playerTransform;

    public void Initialize()
    {
        float width = Mathf.Abs(_minimapTopRightCorner.x - _minimapBottomLeftCorner.x);
        float height = Mathf.Abs(_minimapTopRightCorner.y - _minimapBottomLeftCorner.y);
        _minimapRectSize = new Vector2(width, height);

        UtilityMethods.ExecuteUponExpressionIsTrue
        (
        () => PlayerCharacterHandler.Singleton != null && GameSystems.Singleton != null && GameSystems.Singleton.StateMachineHandler != null ? true : false,
        () =>
        {
            _playerTransform = PlayerCharacterHandler.Singleton.transform;
            GameSystems.Singleton.StateMachineHandler.TryGetState("GameCycle").OnUpdate += UpdatePlayerMinimapPosition;
        }
        );
    }

    private void UpdatePlayerMinimapPosition()
    {
        // Shifts the origin to the world's corner. Example: with a 200×200 world and the player at
        // x 50, z −100, this gives (150, 0), ratios 0.75 and 0, and, with corner (−100, −100) and
        // size 200, an icon at (50, −100).
        Vector2 playerPosition = new Vector2(_playerTransform.position.x + _worldSize.x/2, _playerTransform.position.z + _worldSize.y/2);

        // Clamping pins the icon to the map edge when the player is outside the world bounds.
        float clampedWorldSpaceMinimapPositionX = Mathf.Clamp(playerPosition.x / _worldSize.x, 0f, 1f);
        float clampedWorldSpaceMinimapPositionY = Mathf.Clamp(playerPosition.y / _worldSize.y, 0f, 1f);

        float minimapSpaceMinimapPositionX = _minimapBottomLeftCorner.x + _minimapRectSize.x * clampedWorldSpaceMinimapPositionX;
        float minimapSpaceMinimapPositionY = _minimapBottomLeftCorner.y + _minimapRectSize.y * clampedWorldSpaceMinimapPositionY;

        Vector2 minimapSpaceMinimapPosition = new Vector2(minimapSpaceMinimapPositionX, minimapSpaceMinimapPositionY);

        _playerMinimapIcon.rectTransform.anchoredPosition = minimapSpaceMinimapPosition;
    }
}
