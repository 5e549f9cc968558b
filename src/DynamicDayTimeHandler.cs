/*
 * Tints the attached light over a repeating cycle. Elapsed fixed time becomes a ratio that rises
 * from 0 to 1 across one cycle and falls back across the next. That ratio picks a gradient color
 * through a curve and also decides DayTime.
 */
using UnityEngine;

[RequireComponent(typeof(Light))]
public sealed class DynamicDayTimeHandler : MonoBehaviour
{
    private static DynamicDayTimeHandler _singleton;
    public static DynamicDayTimeHandler Singleton	
	{
		get { return _singleton; }
		private set
		{
			// A second instance logs a warning but still replaces the stored one.
			if (_singleton != null)
			{
				Debug.LogWarning($"Tried creating another Singleton for: {nameof(DynamicDayTimeHandler)}");
			}
			
			_singleton = value;
		}
	}

    private Light _light;

    [SerializeField] private Gradient _sunLightColorGradient;
    [SerializeField] private AnimationCurve _sunLightColorCurve;
    [SerializeField] private float _dayTimeCycleDurationMinutes;
    [SerializeField] private float _dayTimeRatioEnd = 0.5f;

    private float _elapsedTime;
    private float _currentRatio;

    public bool DayTime => _currentRatio < _dayTimeRatioEnd;

    private void Awake()
    {
        _light = GetComponent<Light>();

        _elapsedTime = 0f;

        Singleton = this;
    }

    private void FixedUpdate()
    {
        _elapsedTime += Time.fixedDeltaTime;

        float elapsedMinutes = _elapsedTime / 60f;

        _currentRatio = elapsedMinutes / _dayTimeCycleDurationMinutes;

        // With a 10-minute cycle at 13 minutes, the ratio is 1.3 and its whole part is odd, so
        // reverse is 1, the fraction is 0.3 and the final ratio is 0.7.
        float reverseFactor = System.Math.Truncate(_currentRatio) % 2 == 0 ? 0f : 1f;

        _currentRatio.LeaveOnlyFloatingValue();

        _currentRatio = Mathf.Abs(reverseFactor - _currentRatio);

        float colorRatio = _sunLightColorCurve.Evaluate(_currentRatio);

        _light.color = _sunLightColorGradient.Evaluate(colorRatio);
    }
}
