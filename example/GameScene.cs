// Does Unity's part for the game's scene: creates the GameObjects and components the scene holds, sets
// their serialized fields before Awake as scene loading does, and wakes GameSystems first (its script
// execution order in the Unity project), then the rest. Public, so tests can build the same scene.
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UtilityClasses;
using static Example.Art;

namespace Example
{
    public sealed partial class GameScene
    {
        /// <summary>
        /// The pool size also sets each enemy type's MaxAlive and the top of the max-enemies map.
        /// </summary>
        public const int NPCPoolSize = 10;

        public GameSystems GameSystems { get; private set; }
        public PlayerCharacterHandler Player { get; private set; }
        public SpriteRenderer PlayerSprite { get; private set; }
        public CombatStanceData MainStance { get; private set; }
        public Font Font { get; private set; }
        public Camera Camera { get; private set; }
        public RectTransform Viewport { get; private set; }
        public TextMeshProUGUI TimerLabel { get; private set; }
        public Image MinimapIcon { get; private set; }
        public Text[] BindLabels { get; private set; }
        public Light Sun { get; private set; }
        public Transform CloudShadows { get; private set; }
        public NPCData[] EnemyTypes { get; private set; }
        /// <summary>
        /// BuildNPCPool fills this list in slot order. Its index is the slot that DescribeCombat
        /// prints.
        /// </summary>
        public List<MeleeNPC> NPCs { get; } = new List<MeleeNPC>();

        /// <summary>The damage numbers shown: the canvas's active labels but the timer.</summary>
        public TextMeshProUGUI[] DamageNumbers => Viewport.parent.GetComponentsInChildren<TextMeshProUGUI>().Where(label => label != TimerLabel).ToArray();

        /// <summary>Inactive holder of the prefabs: they are in no scene, as Unity's assets are not.</summary>
        private Transform _prefabs;

        /// <summary>
        /// The scene object is returned after loading, so tests can read the properties Build
        /// filled.
        /// </summary>
        public static GameScene Load()
        {
            var scene = new GameScene();
            EngineHost.LoadScene(scene.Build, typeof(GameSystems));
            return scene;
        }

        /// <summary>
        /// The order of steps matters. The prefab holder comes first because BuildUI and the combat
        /// and environment builders parent prefabs under it. The canvas comes before the camera
        /// because the camera's tracking reads Viewport. The player comes before BuildCombat
        /// because BuildCombat fills MainStance.
        /// </summary>
        private void Build()
        {
            _prefabs = new GameObject("Prefabs").transform;
            // Kept inactive, so nothing parented here wakes or is found by FindObjectsOfType.
            _prefabs.gameObject.SetActive(false);

            var canvas = BuildCanvas();
            Camera = BuildCamera();
            Player = BuildPlayer();

            // Every handler GameSystems holds is set on it here, before anything wakes.
            GameSystems = new GameObject("GameSystems").AddComponent<GameSystems>();
            Set(GameSystems, "DamageTypesHandler", BuildDamageTypes());
            Set(GameSystems, "UIHandler", BuildUI(canvas));
            Set(GameSystems, "NPCPoolHandler", BuildNPCPool());
            Set(GameSystems, "EnemySpawningHandler", BuildEnemySpawning());
            Set(GameSystems, "_locationData", BuildLocation());
            var fonts = new FontsHandler();
            // FontsHandler's only font is this one, so it is the one the handler hands out.
            Font = new Font { name = "PixelFont", material = Material("PixelFont") };
            Set(fonts, "_fonts", new[] { Font });
            Set(GameSystems, "FontsHandler", fonts);

            Sun = Component<Light>("Sun");
            Sun.transform.rotation = Quaternion.Euler(50f, -30f, 0f);
            var dayTime = Sun.gameObject.AddComponent<DynamicDayTimeHandler>();
            // The gradient runs from warm white through orange to dusk blue across a 1-minute
            // cycle.
            Set(dayTime, "_sunLightColorGradient", Gradient((0f, new Color(1f, 0.95f, 0.8f)), (0.5f, new Color(1f, 0.6f, 0.4f)), (1f, new Color(0.2f, 0.25f, 0.5f))));
            Set(dayTime, "_sunLightColorCurve", Line(0f, 1f));
            Set(dayTime, "_dayTimeCycleDurationMinutes", 1f);

            var clouds = Component<CloudsShadowsCasterHandler>("CloudsShadows");
            // The cloud shadow caster sits at height 20 and follows the camera.
            clouds.transform.position = new Vector3(0f, 20f, 0f);
            Set(clouds, "_boundToCamera", Camera);
            CloudShadows = clouds.transform;

            // Combat runs before environment, and both come after the player and the prefab holder
            // exist.
            BuildCombat();
            BuildEnvironment();
        }

        partial void BuildCombat();
        partial void BuildEnvironment();

        private RectTransform BuildCanvas()
        {
            var canvas = Component<RectTransform>("Canvas");
            canvas.gameObject.AddComponent<Canvas>();
            // The canvas is 640x360, the same size as the camera's pixels. The viewport copies
            // that size.
            canvas.sizeDelta = new Vector2(640f, 360f);
            Viewport = Component<RectTransform>("Viewport", canvas);
            Viewport.sizeDelta = canvas.sizeDelta;
            return canvas;
        }

        private Camera BuildCamera()
        {
            var camera = Component<Camera>("Main Camera");
            camera.tag = "MainCamera";
            camera.orthographic = true;
            // An orthographic size of 5.625 is half the view height, so 360 px over 11.25 units
            // gives 32 pixels per unit.
            camera.orthographicSize = 5.625f;
            camera.pixelHeight = 360;
            camera.pixelWidth = 640;
            // Pitched 30° down from y 10, the view axis travels 20 units (10 / sin 30°) to reach
            // the ground. That is 17.32 units along z, so the camera looks at the origin.
            camera.transform.position = new Vector3(0f, 10f, -17.32f);
            camera.transform.rotation = Quaternion.Euler(30f, 0f, 0f);
            // The tracking handler is a plain object holding the camera and viewport. It reaches
            // the scene through CameraHandler's TrackingHandler field.
            var tracking = new CameraTrackingHandler();
            Set(tracking, "_camera", camera);
            Set(tracking, "_viewport", Viewport);
            Set(camera.gameObject.AddComponent<CameraHandler>(), "TrackingHandler", tracking);
            return camera;
        }

        /// <summary>
        /// Links a unit to the sprite renderer that its graphics handler draws on.
        /// </summary>
        private static SpriteGraphicsHandler Graphics(Unit unit, SpriteRenderer spriteRenderer)
        {
            var graphics = new SpriteGraphicsHandler();
            Set(graphics, "_unit", unit);
            Set(graphics, "_spriteRenderer", spriteRenderer);
            return graphics;
        }

        private static SpriteRenderer SpriteRenderer(string name, Transform parent)
        {
            var spriteRenderer = Component<SpriteRenderer>(name, parent);
            // Each renderer gets its own new material, so per-NPC material values such as
            // _WhiteOverwrite are kept apart.
            spriteRenderer.sharedMaterial = Material("SpriteUnlit");
            return spriteRenderer;
        }

        /// <summary>
        /// The name goes on both the Unity object and the Name field. Every unit gets a shadow
        /// height offset of 0.25.
        /// </summary>
        private static void SetUnitData(UnitData data, string name, float speed, UnitGroups group, int health, int damage, float cleave)
        {
            data.name = name;
            Set(data, "Name", name);
            Set(data, "MoveSpeed", speed);
            Set(data, "DefaultGroup", group);
            Set(data, "BaseHealth", health);
            Set(data, "BaseDamage", damage);
            Set(data, "BaseCleave", cleave);
            Set(data, "ShadowHeightOffset", 0.25f);
        }

        private PlayerCharacterHandler BuildPlayer()
        {
            var player = Component<PlayerCharacterHandler>("Cain");
            player.gameObject.AddComponent<Rigidbody>();
            // The sprite is a child of the player, not on the player's own GameObject.
            PlayerSprite = SpriteRenderer("CainSprite", player.transform);

            MainStance = ScriptableObject.CreateInstance<CombatStanceData>();
            Set(MainStance, "Name", "Halberd");
            // Idle is 4 looping frames of 0.2 s and run is 6 looping frames of 0.1 s. The stance's
            // abilities are added later by BuildCombat.
            Set(MainStance, "IdleAnimationData", Animation("cain_idle", 4, 0.2f, true));
            Set(MainStance, "RunAnimationData", Animation("cain_run", 6, 0.1f, true));

            var data = ScriptableObject.CreateInstance<CharacterData>();
            SetUnitData(data, "Cain", 5f, UnitGroups.PlayerFriendly, 100, 10, 0.5f);
            Set(data, "MainCombatStance", MainStance);
            Set(player, "CharacterData", data);
            Set(player, "GraphicsHandler", Graphics(player, PlayerSprite));
            return player;
        }

        private DamageTypesHandler BuildDamageTypes()
        {
            var damageTypes = new DamageTypesHandler();
            var colors = new[]
            {
                Color.white, new Color(0.4f, 0.9f, 0.2f), new Color(1f, 0.45f, 0.1f), new Color(0.2f, 0.5f, 1f), new Color(0.7f, 0.9f, 1f),
                new Color(0.4f, 0.2f, 0.5f), new Color(1f, 1f, 0.7f), new Color(1f, 0.9f, 0.2f), new Color(0.8f, 0.8f, 0.8f), new Color(0.6f, 0.3f, 1f),
            };
            for (int i = 0; i < colors.Length; i++)
            {
                // Colours are matched to DamageType values by index 0 through 9. Each enum value's
                // name forms its field names, such as "{type}DamageColor".
                var type = (DamageTypesHandler.DamageType)i;
                Set(damageTypes, $"{type}DamageColor", colors[i]);
                Set(damageTypes, $"{type}DamageIcon", Sprite($"icon_{type}"));
            }

            return damageTypes;
        }

        private UIHandler BuildUI(RectTransform canvas)
        {
            var damageNumber = Component<TextMeshProUGUI>("DamageNumber", _prefabs);
            // DescribeCombat reads the icon through this child Image.
            Component<Image>("Icon", damageNumber.transform);
            var damageNumbers = new DamageNumbersHandler();
            Set(damageNumbers, "_canvas", canvas.GetComponent<Canvas>());
            Set(damageNumbers, "_viewport", Viewport);
            Set(damageNumbers, "_poolCapacity", 32);
            Set(damageNumbers, "_parent", canvas);
            Set(damageNumbers, "_damageNumberPrefab", damageNumber.gameObject);
            // The y curve is the same fast-start curve as ComplexVFX's scale. The alpha curve
            // stays at 1 for the first half, then fades to 0.
            Set(damageNumbers, "_yFadeCurve", new AnimationCurve(new Keyframe(0f, 0f, 0f, 2f), new Keyframe(1f, 1f, 0f, 0f)));
            Set(damageNumbers, "_alphaFadeCurve", new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(0.5f, 1f), new Keyframe(1f, 0f)));

            // The timer sits on the canvas alongside damage numbers, which is why DamageNumbers
            // leaves it out.
            TimerLabel = Component<TextMeshProUGUI>("Timer", canvas);
            var timer = new TimerHandler();
            Set(timer, "_timerIndicator", TimerLabel);

            MinimapIcon = Component<Image>("MinimapPlayerIcon", canvas);
            var minimap = new MinimapHandler();
            // The corners span 100x100, the same as the 100x100 world size.
            Set(minimap, "_minimapBottomLeftCorner", new Vector2(200f, 60f));
            Set(minimap, "_minimapTopRightCorner", new Vector2(300f, 160f));
            Set(minimap, "_worldSize", new Vector2(100f, 100f));
            Set(minimap, "_playerMinimapIcon", MinimapIcon);

            // There are eight labels but only three bind setups.
            BindLabels = new Text[8];
            for (int i = 0; i < BindLabels.Length; i++)
            {
                BindLabels[i] = Component<Text>($"BindLabel{i}", canvas);
            }

            var binds = new BindsDisplayHandler();
            Set(binds, "_bindTexts", BindLabels);
            Set(binds, "_bindDisplaySetups", new[] { KeyTitle(KeyCode.Space, "SPACE"), KeyTitle(KeyCode.LeftShift, "SHIFT"), KeyTitle(KeyCode.Escape, "ESC") });

            var ui = new UIHandler();
            Set(ui, "DamageNumbersHandler", damageNumbers);
            Set(ui, "TimerHandler", timer);
            Set(ui, "MinimapHandler", minimap);
            Set(ui, "BindsDisplayHandler", binds);
            return ui;
        }

        private static BindsDisplayHandler.BindDisplaySetup KeyTitle(KeyCode key, string title)
        {
            var setup = new BindsDisplayHandler.BindDisplaySetup();
            Set(setup, "Key", key);
            Set(setup, "KeyTitle", title);
            return setup;
        }

        private NPCPoolHandler BuildNPCPool()
        {
            var pool = Component<Transform>("NPCPool");
            var npcObjects = new GameObject[NPCPoolSize];
            for (int i = 0; i < npcObjects.Length; i++)
            {
                // Each root holds a "Unit" (MeleeNPC, Rigidbody, collider) and a sibling "Sprite".
                // The pool receives the roots.
                var root = Component<Transform>($"NPC {i}", pool);
                var npc = Component<MeleeNPC>("Unit", root);
                npc.gameObject.AddComponent<Rigidbody>();
                npc.gameObject.AddComponent<BoxCollider>().size = new Vector3(0.8f, 1f, 0.8f);
                Set(npc, "GraphicsHandler", Graphics(npc, SpriteRenderer("Sprite", root)));
                NPCs.Add(npc);
                npcObjects[i] = root.gameObject;
            }

            var npcPool = new NPCPoolHandler();
            Set(npcPool, "_initialNPCObjects", npcObjects);
            return npcPool;
        }

        private static NPCData EnemyType(string name, float speed, int health, int damage)
        {
            var data = ScriptableObject.CreateInstance<NPCData>();
            // Every enemy type is in group Hostile1 with cleave 0. The art names are lowercased,
            // so "Slime" gives slime_idle_0 and slime_idle_1.
            SetUnitData(data, name, speed, UnitGroups.Hostile1, health, damage, 0f);
            string art = name.ToLowerInvariant();
            Set(data, "IdleAnimation", Animation($"{art}_idle", 2, 0.25f, true));
            Set(data, "RunAnimation", Animation($"{art}_run", 4, 0.12f, true));
            Set(data, "DeathStabAnimation", Animation($"{art}_death", 4, 0.1f, false));
            Set(data, "DamageNumberOffset", new Vector3(0.3f, 1.2f, 0f));
            Set(data, "RandomStatsInterval", new Vector2(0.9f, 1.1f));
            return data;
        }

        private LocationData BuildLocation()
        {
            EnemyTypes = new[] { EnemyType("Slime", 2f, 30, 4), EnemyType("Skeleton", 2.5f, 50, 7) };
            // The two ranges split 0 to 1 at 0.6: Slime takes 0 to 0.6 and Skeleton 0.6 to 1.
            var rates = new[] { new Vector2(0f, 0.6f), new Vector2(0.6f, 1f) };
            var spawnData = new LocationData.EnemySpawnData[EnemyTypes.Length];
            for (int i = 0; i < spawnData.Length; i++)
            {
                spawnData[i] = new LocationData.EnemySpawnData();
                Set(spawnData[i], "NPCData", EnemyTypes[i]);
                Set(spawnData[i], "SpawnRateRange", rates[i]);
                // Each type may have as many alive as the whole pool holds.
                Set(spawnData[i], "MaxAlive", NPCPoolSize);
            }

            var location = ScriptableObject.CreateInstance<LocationData>();
            Set(location, "Title", "Meadow");
            Set(location, "_enemiesSpawnData", spawnData);
            return location;
        }

        private static EnemySpawningHandler BuildEnemySpawning()
        {
            var spawning = new EnemySpawningHandler();
            Set(spawning, "_enemySpawnIntervalCurve", Line(0f, 1f));
            // Both curves are linear. Along them, the interval map runs from 1 down to 0.25, and
            // the max-enemies map runs from 6 up to the pool size of 10.
            Set(spawning, "_enemySpawnIntervalMap", new Vector2(1f, 0.25f));
            Set(spawning, "_maxEnemiesCurve", Line(0f, 1f));
            Set(spawning, "_maxEnemiesMap", new Vector2(6f, NPCPoolSize));
            Set(spawning, "_enemySpawnArea", new Vector2(10f, 8f));
            return spawning;
        }
    }
}
