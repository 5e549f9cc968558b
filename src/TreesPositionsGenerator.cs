/*
 * On Awake it lays a grid of cells over the area between the start and end points. It places one
 * position per cell at the cell centre plus a random offset, then creates a copy of the debug
 * object at each position as a child of this transform.
 */
using System.Collections.Generic;
using UnityEngine;
public sealed class TreesPositionsGenerator : MonoBehaviour
{
	[SerializeField]
	private Vector2 _treesAreaStartPoint;

	[SerializeField]
	private Vector2 _treesAreaEndPoint;

	[SerializeField]
	private Vector2 _step;

	[SerializeField]
	private Vector2 _randomStepOffset;

	[SerializeField]
	private float _minOffsetMagnitude;

	[SerializeField]
	private GameObject _debugInstance;

	private void Awake()
	{
		GenerateTreesPositions();
	}

	private void GenerateTreesPositions()
	{
		List<Vector3> generatedPositions = new List<Vector3>();
		float totalAreaXDistance = _treesAreaEndPoint.x - _treesAreaStartPoint.x;
		float totalAreaZDistance = _treesAreaEndPoint.y - _treesAreaStartPoint.y;
		// For example, an area 20 wide with step 5 gives 4 columns. Because of rounding, a width
		// of 22 also gives 4.
		int maxColumns = Mathf.RoundToInt(totalAreaXDistance / _step.x);
		int maxRows = Mathf.RoundToInt(totalAreaZDistance / _step.y);
		for (int row = 0; row < maxRows; row++)
		{
			for (int col = 0; col < maxColumns; col++)
			{
				float xOffset = Random.Range(-_randomStepOffset.x, _randomStepOffset.x);
				float yOffset = Random.Range(-_randomStepOffset.y, _randomStepOffset.y);
				Vector2 offsetVector = new Vector2(xOffset, yOffset);
				// Short random offsets are pushed out to at least _minOffsetMagnitude. A zero
				// offset normalizes to zero and stays at the cell centre.
				if (offsetVector.magnitude < _minOffsetMagnitude)
				{
					offsetVector = offsetVector.normalized * _minOffsetMagnitude;
				}
				// For example, column 1 with step 5 is centred at 7.5 before the offset is added.
				Vector2 localPosition = new Vector2(_step.x * col + _step.x / 2f + offsetVector.x, _step.y * row + _step.y / 2f + offsetVector.y);
				Vector2 finalPosition = _treesAreaStartPoint + localPosition;
				// The second grid coordinate becomes world z, at height 0.
				generatedPositions.Add(new Vector3(finalPosition.x, 0f, finalPosition.y));
			}
		}
		foreach (Vector3 position in generatedPositions)
		{
			Instantiate(_debugInstance, transform, worldPositionStays: true).transform.position = position;
		}
	}
}
