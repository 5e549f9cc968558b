/*
 * Shows floating damage text over NPC units, using a fixed pool of UI objects created in
 * Initialize. PopDamageNumber takes the first free entry and projects a randomly jittered point
 * above the unit into canvas coordinates. It then sets the text, colour and icon from
 * DamageTypesHandler. Once GameSystems is ready, UpdateDamageNumbers runs on every GameCycle
 * update. For each active entry it advances the time, raises and fades the entry by two curves,
 * and re-projects the entry's world point so it follows the camera. After the fade duration it
 * returns the entry to the pool.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using TMPro;
using UnityEngine.UI;

[Serializable]
public sealed class DamageNumbersHandler
{
    [SerializeField] private Canvas _canvas;
    [SerializeField] private RectTransform _viewport;
    /// <summary>
    /// The number of simultaneous damage numbers is fixed at creation; the pool never grows.
    /// </summary>
    [SerializeField] private int _poolCapacity = 256;
    [SerializeField] private Transform _parent;
    [SerializeField] private GameObject _damageNumberPrefab;
    /// <summary>
    /// Both curves are sampled with the fade ratio, which runs from 0 to 1. The y curve's value is
    /// multiplied by HeightOffset to give the rise in world units.
    /// </summary>
    [SerializeField] private AnimationCurve _yFadeCurve;
    [SerializeField] private AnimationCurve _alphaFadeCurve;

    /// <summary>
    /// Entries are never dequeued; the queue serves as a fixed list that is scanned in order.
    /// </summary>
    private Queue<DamageNumber> _pooledDamageNumbers;

    private class DamageNumber
    {
        public DamageNumber(RectTransform rect, TextMeshProUGUI text)
        {
            Rect = rect;
            Text = text;
            Icon = Rect.GetChild(0).GetComponent<Image>();
            InitialPosition = Vector3.zero;
            ElapsedTime = 0f;
            InUse = false;

            // Rolled once per pooled object, so each object rises by the same amount every time it
            // is reused, somewhere between 0.34 and 1.0.
            float randomness = UnityEngine.Random.Range(-1f, 1f);
            HeightOffset = _defaultHeightOffset + (_maxRandomHeightOffset * randomness);
        }

        public RectTransform Rect { get; }
        public TextMeshProUGUI Text { get; }
        public Image Icon { get; }
        public Vector3 InitialPosition { get; set; }
        public float ElapsedTime { get; set; }
        public bool InUse { get; private set; }

        private const float _fadeOutDuration = 1.33f;
        private const float _defaultHeightOffset = .67f;
        private const float _maxRandomHeightOffset = .33f;
        public float HeightOffset { get; }

        /// <summary>
        /// For example, 0.665 s elapsed gives 0.5; the value exceeds 1 once the fade has finished.
        /// </summary>
        public float GetFadeOutRatio => ElapsedTime / _fadeOutDuration;

        /// <summary>
        /// Marks the entry as taken and restarts its clock; Pool hides the entry and frees it
        /// again.
        /// </summary>
        public void EnPool()
        {
            ElapsedTime = 0f;
            Rect.gameObject.SetActive(true);
            InUse = true;
        }
        public void Pool()
        {
            Rect.gameObject.SetActive(false);
            InUse = false;
        }
    }

    public void Initialize()
    {
        CreateDamageNumbersPool();

        UtilityMethods.ExecuteUponExpressionIsTrue
        (
        () => GameSystems.Singleton != null && GameSystems.Singleton.StateMachineHandler != null ? true : false,
        () =>
        {
            GameSystems.Singleton.StateMachineHandler.TryGetState("GameCycle").OnUpdate += UpdateDamageNumbers;
        }
        );
    }

    private void CreateDamageNumbersPool()
    {
        _pooledDamageNumbers = new Queue<DamageNumber>();

        for (int i = 0; i < _poolCapacity; i++)
        {
            // Passing true keeps the instance's world position when it is parented under _parent.
            var instance = UnityEngine.Object.Instantiate(_damageNumberPrefab, _parent, true);
            var instanceRect = instance.GetComponent<RectTransform>();
            var instanceText = instance.GetComponent<TextMeshProUGUI>();
            var poolObject = new DamageNumber(instanceRect, instanceText);
            _pooledDamageNumbers.Enqueue(poolObject);
            // Hides each new instance and marks it free before first use.
            poolObject.Pool();
        }
    }

    /// <summary>
    /// Costs up to _poolCapacity checks per pop; returns null when every entry is in use.
    /// </summary>
    private DamageNumber GetDamageNumberFromPool()
    {
        foreach (var damageNumber in _pooledDamageNumbers)
        {
            if (damageNumber.InUse == false)
            {
                return damageNumber;
            }
        }
        return null;
    }

    public void PopDamageNumber(Unit unit, string damage, DamageTypesHandler.DamageType damageType)
    {
        // Only NPC units can show numbers, because the spawn offset comes from NPCData; any other
        // unit throws.
        var npcData = unit.UnitData as NPCData;
        if (npcData == null)
        {
            throw new Exception($"Can not display a damage number on unit {unit}! {unit} is not an NPC class!");
        }

        var damageNumber = GetDamageNumberFromPool();
        if (damageNumber == null)
        {
            throw new Exception($"Couldn't EnPool damage number!");
        }
        damageNumber.EnPool();

        // Horizontal jitter lies within ±DamageNumberOffset.x, while the vertical offset is fixed,
        // so numbers from repeated hits spread sideways.
        Vector3 instancePointOffset =
            new Vector3
            (UnityEngine.Random.Range(-1f, 1f) * npcData.DamageNumberOffset.x,
            npcData.DamageNumberOffset.y,
            0f);
        Vector3 instancePoint = unit.transform.position + instancePointOffset;

        Vector2 screenSpacePosition = GetDamageNumberScreenSpacePosition(instancePoint);

        damageNumber.Rect.anchoredPosition = screenSpacePosition + _viewport.anchoredPosition;
        var damageNumberText = damageNumber.Text;
        damageNumberText.text = damage;
        damageNumberText.color = GameSystems.Singleton.DamageTypesHandler.GetDamageTypeColor(damageType);
        damageNumber.Icon.sprite = GameSystems.Singleton.DamageTypesHandler.GetDamageTypeIcon(damageType);

        // Stores the world point rather than the screen point, so the number stays over the spot
        // where it appeared as the camera moves.
        damageNumber.InitialPosition = instancePoint;
    }

    private Vector2 GetDamageNumberScreenSpacePosition(Vector3 instancePoint)
    {
        var camera = Camera.main;

        if (camera == null)
        {
            throw new Exception("Camera.main was null when trying to pop damage number!");
        }

        var canvasRect = _canvas.GetComponent<RectTransform>();
        // Viewport coordinates run from 0 to 1 and are remapped around the canvas centre. With a
        // canvas 1920 wide at scale 1, x 0.75 gives 0.75 × 1920 − 960 = 480, and x 0.5 gives 0.
        var viewportPosition = (Vector2)camera.WorldToViewportPoint(instancePoint);
        var screenSpacePosition = new Vector2
        (
            viewportPosition.x * canvasRect.sizeDelta.x * _viewport.localScale.x - canvasRect.sizeDelta.x * .5f * _viewport.localScale.x,
            viewportPosition.y * canvasRect.sizeDelta.y * _viewport.localScale.y - canvasRect.sizeDelta.y * .5f * _viewport.localScale.y
        );
        return screenSpacePosition;
    }

    private void UpdateDamageNumbers()
    {
        foreach (var pooledObject in _pooledDamageNumbers)
        {
            if (pooledObject.InUse)
            {
                pooledObject.ElapsedTime += Time.deltaTime;

                float ratio = pooledObject.GetFadeOutRatio;
                // At a ratio of exactly 1 the entry is still drawn for one more frame.
                if (ratio > 1f)
                {
                    pooledObject.Pool();
                    continue;
                }

                var yOffset =
                    new Vector3(0, _yFadeCurve.Evaluate(ratio) * pooledObject.HeightOffset, 0f);

                // Keeps the damage type's RGB and replaces only the alpha; the icon is reset to
                // white with the same alpha.
                var color = pooledObject.Text.color;
                var alpha = _alphaFadeCurve.Evaluate(ratio);
                var updatedColor = new Color(color.r, color.g, color.b, alpha);
                pooledObject.Text.color = updatedColor;
                pooledObject.Icon.color = new Color(1f, 1f, 1f, alpha);

                var screenSpacePosition = GetDamageNumberScreenSpacePosition(pooledObject.InitialPosition + yOffset);

                pooledObject.Rect.anchoredPosition = screenSpacePosition + _viewport.anchoredPosition;
            }
        }
    }
}
