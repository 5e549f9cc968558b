/*
 * On Awake it finds its camera, works out how many world units one screen pixel covers,
 * initializes the serialized tracking handler, creates the shake handler and publishes itself as
 * Singleton. On Start it sets the depth texture modes and snaps its transform to the pixel grid.
 */
using UnityEngine;
public sealed class CameraHandler : MonoBehaviour
{
	private static CameraHandler _singleton;

	private Camera _camera;

	public static CameraHandler Singleton
	{
		get
		{
			return _singleton;
		}
		private set
		{
			if (_singleton != null)
			{
				Debug.LogWarning("Tried creating another Singleton for: CameraHandler");
			}
			_singleton = value;
		}
	}

	[field: SerializeField]
	public CameraTrackingHandler TrackingHandler { get; private set; }

	public CameraShakeHandler ShakeHandler { get; private set; }

	public float PixelSize { get; private set; }

	private void CalculatePixelSize()
	{
		// An orthographic view is twice orthographicSize tall in world units. For example, size 5
		// over 1080 pixels gives about 0.00926 units per pixel.
		PixelSize = 2f * _camera.orthographicSize / _camera.pixelHeight;
	}

	private void Awake()
	{
		_camera = GetComponent<Camera>();
		CalculatePixelSize();
		SetUpTracking();
		SetUpShake();
		Singleton = this;
	}

	private void Start()
	{
		CameraSetup.Setup(_camera);
		transform.SnapToPixelGrid();
	}

	private void SetUpTracking()
	{
		TrackingHandler.Initialize();
		// The player is added as a tracked object only once PlayerCharacterHandler.Singleton
		// exists. Its current position becomes the tracking offset.
		UtilityMethods.ExecuteUponExpressionIsTrue(() => PlayerCharacterHandler.Singleton != null, delegate
		{
			TrackingHandler.AddTracking(PlayerCharacterHandler.Singleton.transform, PlayerCharacterHandler.Singleton.transform.position);
		});
	}

	private void SetUpShake()
	{
		ShakeHandler = new CameraShakeHandler();
	}
}
