/*
 * Produces a random camera offset that fades out over time. ApplyShake sets the duration and
 * strength. UpdateShake is hooked to the GameCycle state's update once that state exists, and
 * writes a random direction scaled by the fading Magnitude into the tracking handler's
 * ExternalOffset.
 */
using UnityEngine;
public sealed class CameraShakeHandler
{
	private CameraTrackingHandler _trackingHandler;

	private float _elapsedTime;

	private float _duration;

	private float _magnitude;

	public float Magnitude
	{
		get
		{
			// This is the fraction of the shake still left. For example, 0.1 s into a 0.4 s shake
			// of magnitude 2 gives 2 × 0.75 = 1.5.
			float t = 1f - _elapsedTime / _duration;
			return _magnitude * t;
		}
	}

	public CameraShakeHandler()
	{
		_elapsedTime = 0f;
		_duration = 0f;
		_magnitude = 0f;
		UtilityMethods.ExecuteUponExpressionIsTrue(() => CameraHandler.Singleton != null && CameraHandler.Singleton.TrackingHandler != null, delegate
		{
			_trackingHandler = CameraHandler.Singleton.TrackingHandler;
		});
		UtilityMethods.ExecuteUponExpressionIsTrue(() => GameSystems.Singleton != null && GameSystems.Singleton.StateMachineHandler != null, delegate
		{
			GameSystems.Singleton.StateMachineHandler.TryGetState("GameCycle").OnUpdate += UpdateShake;
		});
	}

	public void ApplyShake(float duration, float magnitude)
	{
		// A new shake replaces the running one only when it is at least as strong as what is left
		// of the running one.
		if (!(Magnitude > magnitude))
		{
			_elapsedTime = 0f;
			_duration = duration;
			_magnitude = magnitude;
		}
	}

	private void UpdateShake()
	{
		if (_elapsedTime < _duration)
		{
			_elapsedTime += Time.deltaTime;
			Vector3 randomDirection = new Vector3
			{
				x = Random.Range(-1f, 1f),
				y = Random.Range(-1f, 1f),
				z = Random.Range(-1f, 1f)
			};
			// On the frame where elapsed time reaches the duration, the offset is set to zero, so
			// no shake remains on the camera.
			randomDirection = _elapsedTime < _duration ? randomDirection.normalized * Magnitude : Vector3.zero;
			_trackingHandler.ExternalOffset = randomDirection;
		}
	}
}
