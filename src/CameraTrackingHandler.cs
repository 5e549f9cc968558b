/*
 * Moves the camera toward the first tracked transform on each late update of the GameCycle state,
 * in whole steps of two screen pixels. A dead zone holds the camera still while the target stays
 * within one unit on x and z and no external offset is set. Once the camera moves, it keeps
 * following until it is within the catch-up distance. The gap between the smooth virtual position
 * and the snapped camera, plus ExternalOffset, is shown by shifting the UI viewport instead. Only
 * the first added transform is followed.
 */
using System.Collections.Generic;
using UnityEngine;
[System.Serializable]
public sealed class CameraTrackingHandler
{
	private class TrackedObject
	{
		public Transform Transform { get; private set; }

		public Vector3 Offset { get; private set; }

		public TrackedObject(Transform transform, Vector3 offset)
		{
			Transform = transform;
			Offset = offset;
		}
	}

	[SerializeField]
	private Camera _camera;

	[SerializeField]
	private RectTransform _viewport;

	/// <summary>
	/// Tracked displacement is added to this start position. For example, a player added at (2,0,3)
	/// and now at (3,0,3) puts the target one unit right of the camera's starting position.
	/// </summary>
	private Vector3 _originalCameraPosition;

	/// <summary>
	/// Smoothed camera position before pixel snapping. It is what the viewport compensation
	/// measures against.
	/// </summary>
	private Vector3 _virtualCameraPosition;

	private bool _deadZoneActive = true;

	private readonly List<TrackedObject> _trackedObjects = new List<TrackedObject>();

	private const float _smoothDamp = 3f;

	private const float _deadZoneHorizontal = 1f;

	private const float _deadZoneVertical = 1f;

	private const float _catchUpZone = 0.25f;

	private const float _maxViewportOffset = 3f;

	public Vector3 ExternalOffset { get; set; }

	public void Initialize()
	{
		_originalCameraPosition = _camera.transform.position;
		_virtualCameraPosition = _camera.transform.position;
		ExternalOffset = Vector3.zero;
		UtilityMethods.ExecuteUponExpressionIsTrue(() => GameSystems.Singleton != null, delegate
		{
			GameSystems.Singleton.StateMachineHandler.TryGetState("GameCycle").OnLateUpdate += UpdateCameraPosition;
		});
	}

	private Vector3 GetTrackedPosition()
	{
		TrackedObject trackedObject = _trackedObjects[0];
		Vector3 objectPosition = trackedObject.Transform.position - trackedObject.Offset;
		return _originalCameraPosition + objectPosition;
	}

	private void UpdateCameraPosition()
	{
		if (_trackedObjects.Count == 0)
		{
			return;
		}
		Vector3 trackingPosition = GetTrackedPosition();
		// Interpolates with t = 3 × deltaTime, which is 0.05 at 60 frames per second.
		Vector3 newVirtualWorldPosition = Vector3.Slerp(_virtualCameraPosition, trackingPosition, _smoothDamp * Time.deltaTime);
		// Inside the dead zone, the virtual position is not updated either, so the smoothing
		// resumes from where it last stopped.
		if (_deadZoneActive && CameraInsideDeadZone(_camera.transform.position, trackingPosition) && ExternalOffset == Vector3.zero)
		{
			return;
		}
		_deadZoneActive = false;
		Vector3 directionToMove = newVirtualWorldPosition - _camera.transform.position;
		// Steps are two screen pixels wide, so the camera only ever moves by whole multiples of
		// that distance.
		float pixelSize = CameraHandler.Singleton.PixelSize * 2f;
		// Expresses the move along the camera's own axes and rounds it to whole steps. For
		// example, 0.05 units with a step of 0.0185 is 2.7, which rounds to 3 steps.
		Vector3 pixelSteps = _camera.transform.InverseTransformDirection(directionToMove) / pixelSize;
		pixelSteps.x = Mathf.RoundToInt(pixelSteps.x);
		pixelSteps.y = Mathf.RoundToInt(pixelSteps.y);
		pixelSteps.z = Mathf.RoundToInt(pixelSteps.z);
		_virtualCameraPosition = newVirtualWorldPosition;
		_camera.transform.position += _camera.transform.right * pixelSteps.x * pixelSize + _camera.transform.up * pixelSteps.y * pixelSize + _camera.transform.forward * pixelSteps.z * pixelSize;
		// The dead zone comes back only after the snapped camera gets within 0.25 units of the
		// target.
		if (Mathf.Abs(Vector3.Distance(_camera.transform.position, trackingPosition)) <= _catchUpZone)
		{
			_deadZoneActive = true;
		}
		CompensateCameraWithViewportOffset();
	}

	private bool CameraInsideDeadZone(Vector3 currentPosition, Vector3 trackingPosition)
	{
		if (Mathf.Abs(currentPosition.x - trackingPosition.x) >= _deadZoneHorizontal)
		{
			return false;
		}
		if (Mathf.Abs(currentPosition.z - trackingPosition.z) >= _deadZoneVertical)
		{
			return false;
		}
		return true;
	}

	private void CompensateCameraWithViewportOffset()
	{
		// What is left over after snapping, plus any shake offset, is shown by moving the viewport
		// in the opposite direction rather than moving the camera.
		Vector3 difference = _virtualCameraPosition - _camera.transform.position + ExternalOffset;
		float pixelSize = CameraHandler.Singleton.PixelSize;
		float compensationX = difference.x / pixelSize * 3f;
		// Both height and depth differences move the image vertically, so both feed the vertical
		// compensation.
		float compensationY = (difference.y * 2f + difference.z * 1.1547005f) / pixelSize * 1.5f;
		_viewport.anchoredPosition = new Vector2(0f - compensationX, 0f - compensationY);
	}

	/// <summary>
	/// Adding a transform that is already tracked logs a warning and changes nothing.
	/// </summary>
	public void AddTracking(Transform transform, Vector3 offset)
	{
		TrackedObject newTracked = new TrackedObject(transform, offset);
		TrackedObject sameTracked = _trackedObjects.Find(tracked => tracked.Transform == transform);
		if (sameTracked != null)
		{
			Debug.LogWarning("Transform " + transform.name + " is already being tracked!");
		}
		else
		{
			_trackedObjects.Add(newTracked);
		}
	}

	public void RemoveTracking(Transform transform)
	{
		TrackedObject sameTracked = _trackedObjects.Find(tracked => tracked.Transform == transform);
		if (sameTracked == null)
		{
			Debug.LogWarning("Transform " + transform.name + " is not being tracked!");
		}
		else
		{
			_trackedObjects.Remove(sameTracked);
		}
	}
}
