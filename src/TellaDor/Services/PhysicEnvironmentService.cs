/*
 * Sets up and maintains the scene's ground, wind, snow and tire-pressure physics for an exercise.
 * Inject stores the dependencies and registers with the orchestrator, which later calls
 * InitializeInScene. The exercise-aware initializer creates the ground material manager, builds
 * the wind manager, swaps collider physic materials for the manager's own instances, creates the
 * tire-pressure manager and raises OnServiceReady. When the vehicle service becomes ready, the
 * service hooks tire-chain changes, adds an adherence component and builds the environment
 * manager, which reacts to weather modifiers, ceiling changes and snow events by updating ground
 * materials. FinalizeInScene disposes both nested managers, so it expects initialization and the
 * vehicle-ready callback to have run first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TellaDor.Configuration;
using Perception;
using TellaDor.Services.EnvironmentService;
using TellaDor.Services.SceneryService;
using UnityEngine;
using VehicleDynamics;
using VehicleFactory;
using Zenject;

namespace TellaDor.Services
{
    public class PhysicEnvironmentService : MonoService, IPhysicEnvironmentService
    {
        #region Factory
        /// <summary>
        /// Zenject factory that yields a new ExtendedGroundMaterialManager on each exercise
        /// initialization; the result is stored in extendedGroundMaterialManager.
        /// </summary>
        public class GroundFactory : Zenject.Factory<ExtendedGroundMaterialManager> { }
        #endregion

        #region ENUMS
        /// <summary>
        /// Wind directions relative to the vehicle. CreateDictionaries pairs them with compass
        /// sub-keys: FRONT with NORTH, RIGHT with EAST, LEFT with WEST and BACK with SOUTH.
        /// </summary>
        public enum WindDirection
        {
            FRONT,
            BACK,
            LEFT,
            RIGHT
        }
        #endregion

        private ExtendedGroundMaterialManager extendedGroundMaterialManager;
        private PhysicEnvironmentService.GroundFactory groundFactory;
        private IEnvironmentService environmentService;
        private IEnvironmentComponents envComponents;
        private IConfiguration _configuration;
        private IVehicleConfigurationParserService vehicleParser;
        private IVehicleService vehicleService;

        [Inject] private IContextService contextService;
        /// <summary>
        /// Snapshot of every collider in the scene, taken only when physic materials are remapped;
        /// cleared in FinalizeInScene.
        /// </summary>
        private Collider[] allColliders;
        private TellaDor.Vehicles.UserVehiclePickup userVehicle;
        private ITransfer transfer;

        /// <summary>
        /// Assigned in the inspector. Each InitializeInScene overload calls a different Init
        /// overload on it.
        /// </summary>
        [SerializeField] private PhysicSnowManager snowManager;
        private PhysicWindManager physicWindManager;
        private PhysicAdherenceManager adherenceManager;

        private PhysicEnvironmentManager environmentManager;
        private PhysicTirePressureManager physicMaterialManager;

        public override event ServiceReady OnServiceReady;
        public override event ServiceInitializationFailed OnServiceFailed;

        /// <summary>
        /// Physic materials the ground manager reports once it exists; null before initialization
        /// and after FinalizeInScene.
        /// </summary>
        public PhysicMaterial[] PhysicMaterialsAvailable { get; private set; }

        /// <summary>
        /// Forwards to the wind manager, so it is only usable after the exercise-aware
        /// InitializeInScene has run SetWindSettings.
        /// </summary>
        public DragForceManager DragForceManager
        {
            get => physicWindManager.DragForceManager;
        }


        /// <summary>
        /// Zenject method injection. Subscribing here lets the orchestrator drive the
        /// InitializeInScene calls.
        /// </summary>
        [Inject]
        public void Inject(PhysicEnvironmentService.GroundFactory groundFactory, IEnvironmentService environmentService, IConfiguration configuration, IVehicleConfigurationParserService vehicleParser, IEnvironmentComponents envComponents, IOrchestrator orchestrator, IVehicleService vehicleService)
        {
            this.groundFactory = groundFactory;
            this.environmentService = environmentService;
            this._configuration = configuration;
            this.vehicleParser = vehicleParser;
            this.envComponents = envComponents;
            this.vehicleService = vehicleService;
            this.SubscribeToFlow(orchestrator);
        }

        public void SubscribeToFlow(IOrchestrator orchestrator)
        {
            orchestrator.SubscribeInitializeInScene(this);
        }

        #region INITIALIZE
        /// <summary>
        /// Scene initialization without an exercise configuration only prepares the snow manager,
        /// passing it the environment components.
        /// </summary>
        public void InitializeInScene()
        {
            snowManager.Init(envComponents);
        }

        public void InitializeInScene(IExerciseConfiguration exerciseConfiguration)
        {
            // A second initialization on the same instance is reported as a dependency failure and
            // stops before any manager is rebuilt.
            if (CheckInstance())
            {
                OnServiceFailed?.Invoke(this, ErrorCode.ServiceDependencyAlreadyInitialized, 1,
                    $"Service {ServiceName} has been instanced twice");
                return;
            }

            snowManager.Init();

            // The ground manager must be created and initialized before everything below,
            // including OnVehicleReady, which reads it.
            extendedGroundMaterialManager =
                this.groundFactory.Create();
            InitializeExtendedGroundMat();

            // Subscribed here instead of in Inject so that the vehicle callback can never run
            // before the ground manager exists.
            vehicleService.OnServiceReady += OnVehicleReady;

            if (extendedGroundMaterialManager.IsNotNull())
            {
                // Parents the ground manager's object under this service's transform.
                TransformUtils.AddTransformTo(transform, "Environment");
                extendedGroundMaterialManager.transform.SetParent(transform);

                PhysicMaterialsAvailable = extendedGroundMaterialManager.GetExistentPhysicMaterials();

                SetWindSettings();
                // When the context variable "ExerciseType" is true, colliders keep their current
                // materials and no remapping takes place.
                var isExerciseType1 = contextService.GetVariableValue<bool>("ExerciseType");
                if (!isExerciseType1)
                {
                    GetAllColliders();
                    ChangePhysicsMaterialsWhenSceneLoadedFromBundle(allColliders);
                }

                // Created after the remap, so the tire-pressure manager works on the ground
                // manager's final materials.
                CreatePhysicMaterialManager();

                this.IsServiceReady = true;

                if (OnServiceReady.IsNotNull())
                {
                    OnServiceReady.Invoke(this);
                }
            }
            else
            {
                NotifyErrorGroundManagerNotFound();
            }
        }

        /// <summary>
        /// Public entry that re-scans the scene's colliders and remaps them again, for example
        /// after more objects have loaded.
        /// </summary>
        public void ChangePhysicsMaterialsWhenSceneLoadedFromBundle()
        {
            GetAllColliders();
            ChangePhysicsMaterialsWhenSceneLoadedFromBundle(allColliders);
        }

        private void CreatePhysicMaterialManager()
        {
            this.physicMaterialManager = new PhysicTirePressureManager(extendedGroundMaterialManager);
        }

        /// <summary>
        /// Runs when the vehicle service is ready. It needs MainVehicle to exist, because the
        /// environment manager built at the end reads its perception controller.
        /// </summary>
        private void OnVehicleReady(IService service)
        {
            userVehicle = vehicleService.MainVehicle.GetComponentInVehicle<TellaDor.Vehicles.UserVehiclePickup>();
            if (userVehicle != null)
            {
                transfer = userVehicle.Dynamics.GetInteriorComponent<ITransfer>();
                transfer.OnChains += OnChains;
                // Applies the vehicle's current chain state right away; later changes arrive
                // through the OnChains event.
                OnChains();
            }

            // The adherence component is added at runtime and left disabled. It is initialized
            // with the vehicle service and later driven by the environment manager.
            adherenceManager = gameObject.AddComponent<PhysicAdherenceManager>();
            adherenceManager.enabled = false;
            adherenceManager.Init(vehicleService);

            // Comes last because the environment manager takes adherenceManager and subscribes to
            // environment events as soon as it is constructed.
            SetEnvironmentSettings();
        }
        #endregion

        #region WIND
        /// <summary>
        /// The DragForceManager component is taken from the ground manager's game object. The wind
        /// parameter asset is loaded from Resources using the path stored under the
        /// "Configuration_Wind_Parameters" configuration key.
        /// </summary>
        private void SetWindSettings()
        {
            var dragForce = extendedGroundMaterialManager.GetComponent<DragForceManager>();
            var windParameters =
                Resources.Load<WindParametersScriptableObject>(
                    _configuration.GetValue("Configuration_Wind_Parameters"));

            physicWindManager =
                new PhysicWindManager(dragForce, vehicleParser, environmentService, windParameters, vehicleService);
        }

        #region ENVIRONMENT
        private void SetEnvironmentSettings()
        {
            environmentManager = new PhysicEnvironmentManager(environmentService,
                                                              envComponents,
                                                              vehicleService,
                                                              extendedGroundMaterialManager,
                                                              adherenceManager);
        }
        #endregion
        public void SetWindDirection(WindDirection direction)
        {
            physicWindManager.SetWindDirection(direction);
        }

        public string GetMenuKeyWindDirection(WindDirection direction)
        {
            return physicWindManager.GetMenuKeyWindDirection(direction);
        }

        /// <summary>
        /// Adding or removing a handler goes straight to the wind manager, so it can only happen
        /// after SetWindSettings has created it.
        /// </summary>
        public event Action<WindDirection> OnChangeWindDirection
        {
            add { physicWindManager.OnChangeWindDirection += value; }
            remove { physicWindManager.OnChangeWindDirection -= value; }
        }
        public WindDirection CurrentWindDirection { get => physicWindManager.CurrentWindDirection; }

        /// <summary>
        /// Only clears the ready flag; subscriptions and managers are released in FinalizeInScene.
        /// </summary>
        public void OnExerciseEndInScene()
        {
            IsServiceReady = false;
        }
        #endregion

        #region FINALIZE
        /// <summary>
        /// Turns parsed vehicle configuration and environment wind events into a wind velocity on
        /// the DragForceManager. The velocity is always recomputed as direction times intensity and
        /// written to mainVelocity.
        /// </summary>
        public class PhysicWindManager
        {
            #region Fields
            private readonly IEnvironmentService environment; private readonly IVehicleService vehicleService;

            /// <summary>
            /// Each dictionary maps an enum value and a string sub-key to the same value, so
            /// lookups work with either form of the key.
            /// </summary>
            private MultiKeyDictionary<EnvironmentParams.TIntensity, string, float> intensityDict;
            private MultiKeyDictionary<WindDirection, string, Vector3> directionDict;
            private Dictionary<string, Space> spaceDict;

            private Vector3 velocity;
            private float intensity;
            private Vector3 direction;
            public event Action<WindDirection> OnChangeWindDirection;
            public WindDirection CurrentWindDirection { get; private set; }
            /// <summary>
            /// Lets the first OnWindConfiguration event set the direction; every later event
            /// changes only the intensity.
            /// </summary>
            private bool firstTime = true;
            #endregion

            #region Constructors
            /// <summary>
            /// Order matters: the dictionaries must exist before the space, direction and intensity
            /// lookups. An unknown WindSpace, WindDirection or WindIntesity string from the parser
            /// makes the indexer throw, and a WindSpace other than "WORLD" or "SELF" is unknown.
            /// </summary>
            public PhysicWindManager(DragForceManager dragForceManager, IVehicleConfigurationParserService parser, IEnvironmentService environment, WindParametersScriptableObject windParameters, IVehicleService vehicleService)
            {
                this.DragForceManager = dragForceManager;
                this.environment = environment;
                this.environment.OnWindConfiguration += OnWindConfiguration;
                this.vehicleService = vehicleService;
                CreateDictionaries(windParameters);
                SetSpace(spaceDict[parser.WindSpace]);

                this.direction = directionDict[parser.WindDirection];
                this.intensity = intensityDict[parser.WindIntesity];
                this.CurrentWindDirection = directionDict.GetPrimaryKey(parser.WindDirection);
                SetVelocity();
                HasGusts(windParameters.hasGusts);
            }
            #endregion

            /// <summary>
            /// The first event applies both intensity and direction through SetWindDirection, which
            /// also recomputes the velocity. After that, the direction argument is ignored and only
            /// the new intensity is applied to the current direction.
            /// </summary>
            private void OnWindConfiguration(EnvironmentParams.TIntensity value, EnvironmentParams.TDirection value1)
            {
                this.intensity = intensityDict[value];
                if (firstTime)
                {
                    SetWindDirection(directionDict.GetPrimaryKey(value1.ToString()));
                    firstTime = false;
                }
                else
                {
                    SetVelocity();
                }
            }

            /// <summary>
            /// Looks up the unrotated vector for the chosen direction and, if a main vehicle model
            /// exists, rotates it by the model's current rotation, so FRONT follows the vehicle's
            /// heading at the moment of the call.
            /// </summary>
            public void SetWindDirection(WindDirection directionEnum)
            {
                CurrentWindDirection = directionEnum;
                var nonRotatedDirection = directionDict[CurrentWindDirection];
                GameObject modelVehicle = this.vehicleService.MainVehicle?.Model3D;
                this.direction =
                    modelVehicle != null ? modelVehicle.transform.rotation * nonRotatedDirection : nonRotatedDirection;

                string subKey = directionDict.GetSubKey(CurrentWindDirection);
                // Turns the compass sub-key (for example "NORTH") into the environment's
                // TDirection by name. Enum.Parse throws ArgumentException if TDirection has no
                // member of that name.
                EnvironmentParams.TDirection directionTDirection = (EnvironmentParams.TDirection)Enum.Parse(typeof(EnvironmentParams.TDirection), subKey);
                environment.SetWindDirection(directionTDirection);

                SetVelocity();
                OnChangeWindDirection?.Invoke(CurrentWindDirection);
            }

            public string GetMenuKeyWindDirection(WindDirection direction)
            {
                return directionDict.GetSubKey(direction);
            }
            private void SetSpace(Space space)
            {
                this.DragForceManager.space = space;
            }
            public DragForceManager DragForceManager { get; private set; }
            private void SetVelocity()
            {
                // Example: direction (0, 0, 1) with intensity 5 gives velocity (0, 0, 5). With
                // intensity 0 the velocity is zero whatever the direction.
                this.velocity = this.direction * this.intensity;
                Debug.Log($"[PhysWindMan] SetVelocity() -> CurrentWindDirection {CurrentWindDirection} -->> direction {direction} * intensity {intensity} = velocity {velocity}");
                SetVelocity(this.velocity);
            }

            private void SetVelocity(Vector3 velocity)
            {
                this.DragForceManager.mainVelocity = velocity;
            }

            private void HasGusts(bool hasGust)
            {
                this.DragForceManager.hasGusts = hasGust;
            }

            /// <summary>
            /// Intensity and direction values come from the wind parameter asset; only the key
            /// pairs are fixed in code.
            /// </summary>
            private void CreateDictionaries(WindParametersScriptableObject windParameters)
            {
                intensityDict = new MultiKeyDictionary<EnvironmentParams.TIntensity, string, float>();
                intensityDict.Add(EnvironmentParams.TIntensity.NONE, "NONE", windParameters.intensityNone);
                intensityDict.Add(EnvironmentParams.TIntensity.LOW, "LOW", windParameters.intensityLow);
                intensityDict.Add(EnvironmentParams.TIntensity.MODERATE, "MODERATE", windParameters.intensityModerate);
                intensityDict.Add(EnvironmentParams.TIntensity.HIGH, "HIGH", windParameters.intensityHigh);

                directionDict = new MultiKeyDictionary<WindDirection, string, Vector3>();
                directionDict.Add(WindDirection.FRONT, "NORTH", windParameters.north);
                directionDict.Add(WindDirection.RIGHT, "EAST", windParameters.east);
                directionDict.Add(WindDirection.LEFT, "WEST", windParameters.west);
                directionDict.Add(WindDirection.BACK, "SOUTH", windParameters.south);

                spaceDict = new Dictionary<string, Space>
                {
                    {"WORLD", Space.World},
                    {"SELF", Space.Self}
                };
            }

            /// <summary>
            /// Unsubscribes from the environment and drops the dictionaries. Using the manager
            /// after this throws, because every lookup dereferences a null dictionary.
            /// </summary>
            public void Dispose()
            {
                this.environment.OnWindConfiguration -= OnWindConfiguration;
                intensityDict.Clear();
                directionDict.Clear();
                spaceDict.Clear();
                intensityDict = null;
                directionDict = null;
                spaceDict = null;
            }
        }
        #endregion

        #region PRIVATE METHODS
        /// <summary>
        /// Keeps the ground materials in step with the environment state. Weather modifiers and
        /// configuration changes pick a weather and intensity, asphalt colliders are swapped to a
        /// degraded material, icy modifiers lower adherence, and snow events update snow thickness.
        /// While the vehicle reports a ceiling, the environment is locked to dry ground.
        /// </summary>
        public class PhysicEnvironmentManager
        {
            private readonly IEnvironmentService environmentService;
            private IEnvironmentComponents envComponents;
            private ExtendedGroundMaterialManager extendedGroundMaterialManager;
            private IVehicleService vehicleService;
            private Collider[] asphaltColliders;
            private IVehiclePerceptionController _vehiclePerception;
            PhysicAdherenceManager adherenceManager;
            /// <summary>
            /// True while the vehicle is under a ceiling. Modifier and configuration events are
            /// ignored until it becomes false again.
            /// </summary>
            private bool lockEnviroment;
            public PhysicEnvironmentManager(IEnvironmentService environment, IEnvironmentComponents envComponents, IVehicleService vehicleService, ExtendedGroundMaterialManager extendedGroundMaterialManager, PhysicAdherenceManager adherenceManager)
            {
                this.environmentService = environment;
                this.envComponents = envComponents;
                this.extendedGroundMaterialManager = extendedGroundMaterialManager;
                this.vehicleService = vehicleService;
                this.adherenceManager = adherenceManager;
                environmentService.OnServiceReady += OnEnvironmentReady;
                environmentService.OnModifierEnabled += OnEnvironmentModifierApplied;
                environmentService.OnModifierDisabled += OnEnvironmentModifierRemoved;
                environmentService.OnEnvConfiguration += OnEnvConfiguration;

                // The constructor needs MainVehicle and its perception controller to exist
                // already, which holds when it is built from OnVehicleReady.
                _vehiclePerception = vehicleService.MainVehicle.PerceptionController;
                _vehiclePerception.OnCeilingChanged += OnCeilingChanged;

                GetAsphaltColliders();
            }

            /// <summary>
            /// Under a ceiling the ground is forced to dry at intensity 0.5. Leaving it recomputes
            /// the weather from the currently applied modifiers, which catches up on configuration
            /// changes skipped while locked.
            /// </summary>
            private void OnCeilingChanged(bool value)
            {
                this.lockEnviroment = value;
                if (value)
                {
                    ChangeEnvironment(WeatherGroundMaterialData.Weather.Dry, 0.5f);
                }
                else
                {
                    UpdateGroundByEnvironment();
                }
            }

            /// <summary>
            /// The snow event hook is attached only if a deformable surface environment exists when
            /// the environment service becomes ready; the snow level is then synced once right
            /// away.
            /// </summary>
            private void OnEnvironmentReady(IService service)
            {
                if (envComponents.DeformableSurfaceEnvironment != null)
                {
                    Debug.Log("PhysicEnvironmentService>>OnEnvironmentReady(...) >> Está disponible el DeformableSurfaceEnvironment");
                    envComponents.DeformableSurfaceEnvironment.OnEnvEvent += OnSnowLevelModified;
                    UpdateSnowLevelByEnvironment();
                }
                else
                {
                    Debug.Log("PhysicEnvironmentService>>OnEnvironmentReady(...) >> No está disponible el DeformableSurfaceEnvironment");
                }
            }

            /// <summary>
            /// One modifier can trigger both branches if it matches both types.
            /// </summary>
            private void OnEnvironmentModifierApplied(IModifierEnvironment preset)
            {
                if (this.lockEnviroment)
                    return;
                if (preset is DegradedAsphaltModifier)
                    ChangeAsphaltState(true);
                if (preset is IcyAdherentModifier)
                    adherenceManager.BadAdherence();
            }

            private void OnEnvironmentModifierRemoved(IModifierEnvironment environmentmodifier)
            {
                if (this.lockEnviroment)
                    return;
                if (environmentmodifier is DegradedAsphaltModifier)
                    ChangeAsphaltState(false);
                if (environmentmodifier is IcyAdherentModifier)
                    adherenceManager.OriginalAdhenrence();
            }

            private void OnSnowLevelModified(IEnvironmentEvent environmentEvent, bool isEnabled)
            {
                Debug.Log($"PhysicEnvironmentService>>OnSnowLevelModified(...) >> environmentEvent is DeformableSurfaceEnvironment?: {environmentEvent is DeformableSurfaceEnvironment}");
                if (environmentEvent is DeformableSurfaceEnvironment) UpdateSnowLevelByEnvironment();
            }

            /// <summary>
            /// Priority order: icy, oil or snow first, then aquaplaning above 75 km/h, then
            /// aquaplaning, hail or rain as wet ground, otherwise dry. Aquaplaning at or below 75
            /// km/h therefore falls through to the wet branch.
            /// </summary>
            private void UpdateGroundByEnvironment()
            {
                if (environmentService.EnvironmentConfig.ModifiersApplied
                .Any(modifier => modifier is IcyModifier or OilModifier or SnowModifier))
                {

                    // Icy or oil gives full icy intensity 1; snow alone scales icy intensity with
                    // the configured intensity.
                    if (environmentService.EnvironmentConfig.ModifiersApplied.Any(modifier => modifier is IcyModifier or OilModifier))
                    {
                        ChangeEnvironment(WeatherGroundMaterialData.Weather.Icy, 1, true);
                    }
                    else
                    {
                        // The intensity enum's integer value is divided by 3, so a value of 2
                        // gives about 0.667 and a value of 3 gives 1.
                        ChangeEnvironment(WeatherGroundMaterialData.Weather.Icy, (int)environmentService.EnvironmentConfig.CurrentIntensity / 3.0f, true);
                    }

                }
                else if (environmentService.EnvironmentConfig.ModifiersApplied.Any(modifier => modifier is AquaplaningModifier)
                         && vehicleService.MainVehicle.Dynamics.VehicleRigidbody.SpeedInKilometersPerHour() > 75)
                {
                    // The speed is read only when this event fires, so later speed changes alone
                    // do not switch between aquaplaning and wet.
                    ChangeEnvironment(WeatherGroundMaterialData.Weather.Aquaplaning, 1);
                }
                else if (environmentService.EnvironmentConfig.ModifiersApplied.Any(modifier => modifier is AquaplaningModifier or HailModifier or RainyModifier))
                {
                    ChangeEnvironment(WeatherGroundMaterialData.Weather.Wet, (int)environmentService.EnvironmentConfig.CurrentIntensity / 3.0f);
                }
                else
                {
                    ChangeEnvironment(WeatherGroundMaterialData.Weather.Dry, (int)environmentService.EnvironmentConfig.CurrentIntensity / 3.0f);
                }
            }

            private void OnEnvConfiguration(IEnvironmentConfiguration environmentconfiguration)
            {
                if (this.lockEnviroment)
                    return;
                UpdateGroundByEnvironment();
            }
            private void UpdateSnowLevelByEnvironment()
            {
                ChangeSnowLevel(envComponents.DeformableSurfaceEnvironment.ThicknessSnowDefault);
            }
            private void ChangeEnvironment(WeatherGroundMaterialData.Weather weather, float intesity, bool changedIntensity = false)
            {
                extendedGroundMaterialManager.UpdateWeather(weather, intesity, changedIntensity);
            }

            private void ChangeSnowLevel(ThicknessSnowMode snowLevel)
            {
                extendedGroundMaterialManager.UpdateSnowLevel(snowLevel);
            }

            /// <summary>
            /// Only colliders found at construction are switched, which is why the asphalt snapshot
            /// allows switching back to normal asphalt.
            /// </summary>
            private void ChangeAsphaltState(bool isDegraded)
            {
                var materialName = isDegraded ? "DegradedAsphalt" : "Asphalt";
                
                var physicMaterial = extendedGroundMaterialManager.GetExtendedGroundMaterial(materialName).physicMaterial;

                foreach (var col in asphaltColliders)
                {
                    col.sharedMaterial = physicMaterial;
                }
            }

            /// <summary>
            /// Collects colliders whose shared material is the manager's "Asphalt" physic material
            /// at this moment; colliders created later are not included.
            /// </summary>
            private void GetAsphaltColliders()
            {
                var aspalth = extendedGroundMaterialManager.GetExtendedGroundMaterial("Asphalt").physicMaterial;
                asphaltColliders = GameObject.FindObjectsOfType<Collider>().Where(c => c.sharedMaterial == aspalth)
                                             .ToArray();
            }

            /// <summary>
            /// The snow handler is removed only if the deformable surface environment is still
            /// present at disposal.
            /// </summary>
            public void Dispose()
            {
                environmentService.OnServiceReady -= OnEnvironmentReady;
                environmentService.OnModifierEnabled -= OnEnvironmentModifierApplied;
                environmentService.OnModifierDisabled -= OnEnvironmentModifierRemoved;
                environmentService.OnEnvConfiguration -= OnEnvConfiguration;
                _vehiclePerception.OnCeilingChanged -= OnCeilingChanged;
                this.asphaltColliders = null;
                if (envComponents.DeformableSurfaceEnvironment != null)
                {
                    envComponents.DeformableSurfaceEnvironment.OnEnvEvent -= OnSnowLevelModified;
                }
            }

        }
        #endregion

        private void GetAllColliders()
        {
            allColliders = FindObjectsOfType<Collider>();
        }
        private void InitializeExtendedGroundMat()
        {
            CheckRumbleEffect();
            extendedGroundMaterialManager.InitializationManager();
        }
        /// <summary>
        /// The rumble effect is turned on only when the configured value converts to exactly 1; a
        /// non-numeric value makes Convert.ToInt32 throw.
        /// </summary>
        private void CheckRumbleEffect()
        {
            if (Convert.ToInt32(_configuration.GetValue("Configuration_RumbleEffect")).Equals(1))
            {
                extendedGroundMaterialManager.ActivateRumbleEffect(true);
            }
        }

        private bool IsSceneLoadedFromBundle()
        {
            return true;
        }
        #region Notifications
        /// <summary>
        /// Marks the service not ready and raises OnServiceFailed with code
        /// RequiredDependencyNotFound and severity 6.
        /// </summary>
        private void NotifyErrorGroundManagerNotFound()
        {
            var errorMessage = "Ground Manager not found. All grounds will have the default behaviour";
            Debug.LogError(errorMessage);
            IsServiceReady = false;
            if (OnServiceFailed.IsNotNull())
            {
                OnServiceFailed.Invoke(this, ErrorCode.RequiredDependencyNotFound, 6, errorMessage);
            }
        }
        #endregion

        /// <summary>
        /// Requires that both nested managers exist; environmentManager is created only in
        /// OnVehicleReady, so calling this before the vehicle was ready would throw.
        /// </summary>
        public void FinalizeInScene()
        {
            if (transfer != null)
                transfer.OnChains -= OnChains;
            vehicleService.OnServiceReady -= OnVehicleReady;
            this.physicWindManager.Dispose();
            this.environmentManager.Dispose();
            allColliders = null;
            PhysicMaterialsAvailable = null;
        }

        /// <summary>
        /// En caso de que en algún momento se cargen distintos materiales en una misma escena cargada desde un bundle, se puede ajustar
        /// para marcar que adapten a la escena cargada idéntico al proceso que se realiza cuando se carga una escena desde el modo estándar.
        /// </summary>
        private void ChangePhysicsMaterialsWhenSceneLoadedFromBundle(Collider[] colliders)
        {
            if (IsSceneLoadedFromBundle())
            {
                // Candidate replacements are the physic materials of every ground material the
                // manager holds.
                PhysicMaterial[] physicMaterials = extendedGroundMaterialManager.GroundMaterials
                    .Select(gm => gm.physicMaterial).ToArray();

                foreach (var col in colliders)
                {
                    // Colliders with no shared material are left untouched.
                    if (col.sharedMaterial != null)
                    {
                        col.sharedMaterial =
                            ChangePhysicMaterialWithSameNameButDifferentHash(col.sharedMaterial, physicMaterials);
                    }
                }

                TellaDor.Services.SceneryService.BasicScenerySetting scenerySetting =
                    _configuration.GetSetting<TellaDor.Services.SceneryService.BasicScenerySetting>();

                // Entries of the scenery setting's allowedGrounds array are replaced in place, so
                // other readers of that setting see the remapped materials.
                var groundWeatherAllowedPhysicMaterials = scenerySetting.allowedGrounds;
                for (int i = 0; i < groundWeatherAllowedPhysicMaterials.Length; i++)
                {
                    groundWeatherAllowedPhysicMaterials[i] =
                        ChangePhysicMaterialWithSameNameButDifferentHash(
                            groundWeatherAllowedPhysicMaterials[i], physicMaterials);
                }
            }
        }

        /// <summary>
        /// Returns the first non-null material with the same name but a different instance. For
        /// example, a collider's "Mud" material is swapped for the manager's "Mud" instance, while
        /// an instance that is already in the list is returned unchanged.
        /// </summary>
        private PhysicMaterial ChangePhysicMaterialWithSameNameButDifferentHash(PhysicMaterial original,
            PhysicMaterial[] physicMaterials)
        {
            for (int i = 0; i < physicMaterials.Length; i++)
            {
                PhysicMaterial pm = physicMaterials[i];
                if (pm == null)
                {
                    continue;
                }

                if (original.name == pm.name && original != pm)
                {
                    return pm;
                }
            }

            return original;
        }

        public float GetSnowHeight(Vector3 position)
        {
            return this.snowManager.GetSnowHeight(position);
        }

        /// <summary>
        /// Passes the vehicle's current chain state to the ground manager; it is called when the
        /// vehicle becomes ready and on every chain change.
        /// </summary>
        private void OnChains()
        {
            this.extendedGroundMaterialManager.UpdateWeatherWithChains(userVehicle.activeChains);
        }

        /// <summary>
        /// The type must be a key of the tire-pressure manager's settings table ("Default", "Road",
        /// "Trail", "Sand" or "Critic"), or the lookup throws.
        /// </summary>
        public void UpdatePhysicMaterialWithPressureTire(string type)
        {
            this.physicMaterialManager.UpdatePhysicMaterialWithPressureTire(type);
        }
    }
}
