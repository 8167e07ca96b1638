/*
 * Builds an exercise scene entirely in code and then drives it frame by frame. Build clears the
 * objects of any earlier scene and creates the excavator, grader, pickup and environment objects
 * with their components. It then sends Start to every object that exists, initializes the
 * orchestrator, makes the pickup the main vehicle and initializes the weather service.
 * BuildEnvironment fills _services, keyed by each object's runtime class name; that registry backs
 * Service, Bindings and the injection into the environment service, so it must be filled before
 * any Service call. Step then plays Update and FixedUpdate over all live objects.
 */
using System.Collections.Generic;
using System.Linq;
using AGXUnity;
using Perception;
using TellaDor.Configuration;
using TellaDor.Services;
using TellaDor.Services.EnvironmentService;
using TellaDor.Vehicles;
using UnityEngine;
using UnityEngine.SceneManagement;
using VehicleDynamics;
using VehicleDynamics.AGX;
using VehicleDynamics.ComponentBasedModel;
using VehicleFactory;

// The host's part: builds the exercise's scene in code, as Unity loads it, and runs the player loop.
public class Scene
{
    /// <summary>
    /// Used for both deltaTime and fixedDeltaTime, so every Step frame stands for 0.02 s of game
    /// time: Step(50) covers one second.
    /// </summary>
    private const float FrameTime = 0.02f;

    /// <summary>
    /// Keyed by GetType().Name, the simple class name without namespace. Two registered types with
    /// the same simple name leave only the later one, and a lookup by an interface name such as
    /// IVehicleService finds nothing.
    /// </summary>
    private readonly Dictionary<string, object> _services = new();
    /// <summary>
    /// The same instance is registered in _services, initialized in Build and ended in End, so all
    /// three work on one orchestrator.
    /// </summary>
    private readonly Orchestrator _orchestrator = new();

    /// <summary>
    /// Private so that a Scene only comes from Build, which leaves it fully wired.
    /// </summary>
    private Scene()
    {
    }

    public static Scene Build()
    {
        // Loading first forgets every object of the last scene, so objects from an earlier Build
        // are no longer found or stepped.
        SceneManager.LoadScene("Exercise");
        Time.deltaTime = FrameTime;
        Time.fixedDeltaTime = FrameTime;
        var scene = new Scene();
        // The vehicles are created before BuildEnvironment, and every object exists before Start
        // is sent, so components can find each other when they start.
        BuildExcavator();
        BuildGrader();
        var pickup = BuildPickup();
        scene.BuildEnvironment();
        // LiveObjects returns an array snapshot, so an object created during a Start call receives
        // no Start in this loop.
        foreach (var gameObject in LiveObjects())
        {
            gameObject.SendMessage("Start");
        }

        // Runs after every Start. The service calls below need BuildEnvironment to have registered
        // VehicleService and WeatherService, else Service<T> throws KeyNotFoundException.
        scene._orchestrator.InitializeScene(new ExerciseConfiguration());
        scene.Service<VehicleService>().SetMainVehicle(pickup);
        scene.Service<WeatherService>().Initialize();
        return scene;
    }

    /// <summary>
    /// Returns the first live object whose name matches exactly, in creation order, or null when
    /// none does.
    /// </summary>
    public static GameObject Find(string name)
    {
        return LiveObjects().FirstOrDefault(o => o.name == name);
    }

    /// <summary>
    /// Throws NullReferenceException when no object has that name. Otherwise it gives the first
    /// component of type T, or default when the object has none.
    /// </summary>
    public static T Get<T>(string objectName)
    {
        return Find(objectName).GetComponent<T>();
    }

    /// <summary>
    /// Every registered service object, in the dictionary's enumeration order.
    /// </summary>
    public IEnumerable<object> Bindings => _services.Values;

    /// <summary>
    /// Looks up by simple class name, e.g. "VehicleService"; an unknown name gives null instead of
    /// throwing.
    /// </summary>
    public object Service(string className)
    {
        return _services.GetValueOrDefault(className);
    }

    /// <summary>
    /// Uses typeof(T).Name, so T must be the registered concrete class; an unregistered type throws
    /// KeyNotFoundException.
    /// </summary>
    public T Service<T>()
    {
        return (T)_services[typeof(T).Name];
    }

    /// <summary>
    /// Each frame sends Update to every object before FixedUpdate to any of them, one FixedUpdate
    /// per Update. A count of zero or less does nothing.
    /// </summary>
    public void Step(int frames)
    {
        for (var i = 0; i < frames; i++)
        {
            // Taken fresh each frame and shared by both passes, so an object created during Update
            // gets its first FixedUpdate only in the next frame.
            var objects = LiveObjects();
            foreach (var gameObject in objects)
            {
                gameObject.SendMessage("Update");
            }

            foreach (var gameObject in objects)
            {
                gameObject.SendMessage("FixedUpdate");
            }
        }
    }

    public void End()
    {
        _orchestrator.EndExercise();
    }

    /// <summary>
    /// One entry per object, as each GameObject is given a single Transform when it is created.
    /// </summary>
    private static GameObject[] LiveObjects()
    {
        return Object.FindObjectsOfType<Transform>().Select(t => t.gameObject).ToArray();
    }

    /// <summary>
    /// A null parent leaves the object at the root of the scene.
    /// </summary>
    private static GameObject Add(string name, Transform parent = null)
    {
        var gameObject = new GameObject(name);
        gameObject.transform.SetParent(parent);
        return gameObject;
    }

    /// <summary>
    /// The root object holds the excavator's controller components. Its children are two rigid
    /// bodies, 18 wheel constraints, four joint objects, two track animators and four chain
    /// transforms. These reach the drive train, steering and centre-of-mass components through
    /// Inspector.Set or public fields.
    /// </summary>
    private static void BuildExcavator()
    {
        var root = Add("excavator");
        root.AddComponent<VehicleContainer>();
        var driveTrain = root.AddComponent<ExcavatorDriveTrainWheels>();
        root.AddComponent<ExcavatorGearBox>();
        var steering = root.AddComponent<ExcavatorWheelsSteering>();
        var centerOfMass = root.AddComponent<CenterOfMassControllerComponent>();
        root.AddComponent<ExcavatorController>();

        var body = Add("excavatorBody", root.transform).AddComponent<AGXUnity.RigidBody>();
        // Set as DefaultValue: with UseDefault left true, CenterOfMassOffset.Value reads (0, 1,
        // 0.2) for the body and (0, 0.5, 0) for the chassis.
        body.MassProperties.CenterOfMassOffset.DefaultValue = new Vector3(0f, 1f, 0.2f);
        var chassis = Add("excavatorChassis", root.transform).AddComponent<AGXUnity.RigidBody>();
        chassis.MassProperties.CenterOfMassOffset.DefaultValue = new Vector3(0f, 0.5f, 0f);

        // Nine wheels a side, named excavatorLeftWheel1 to excavatorLeftWheel9, and likewise on
        // the right.
        Inspector.Set(driveTrain, "leftWheels", Wheels("excavatorLeftWheel", 9, root));
        Inspector.Set(driveTrain, "rightWheels", Wheels("excavatorRightWheel", 9, root));
        Inspector.Set(driveTrain, "_bodyRigidbody", body);
        driveTrain.leftTrackAnim = Add("excavatorLeftTrack", root.transform).AddComponent<Animator>();
        driveTrain.rightTrackAnim = Add("excavatorRightTrack", root.transform).AddComponent<Animator>();
        Inspector.Set(driveTrain, "_leftVisualChainFrontWheel", Add("excavatorLeftChainFront", root.transform).transform);
        Inspector.Set(driveTrain, "_leftVisualChainBackWheel", Add("excavatorLeftChainBack", root.transform).transform);
        Inspector.Set(driveTrain, "_rightVisualChainFrontWheel", Add("excavatorRightChainFront", root.transform).transform);
        Inspector.Set(driveTrain, "_rightVisualChainBackWheel", Add("excavatorRightChainBack", root.transform).transform);
        // Throttle limits: 0.2 as the minimum, with 0.6 and 1 as the turtle and rabbit maxima.
        driveTrain.minThrottle = 0.2f;
        driveTrain.maxTurtleThrottle = 0.6f;
        driveTrain.maxRabbitThrottle = 1f;

        // Each side gets one front and one back joint, each wrapped in a one-element array.
        steering.leftSide = new TrackSide { frontJoints = Joints("excavatorLeftFrontJoint", root), backJoints = Joints("excavatorLeftBackJoint", root) };
        steering.rightSide = new TrackSide { frontJoints = Joints("excavatorRightFrontJoint", root), backJoints = Joints("excavatorRightBackJoint", root) };

        Inspector.Set(centerOfMass, "_body", body);
        Inspector.Set(centerOfMass, "_chassis", chassis);
        Inspector.Set(centerOfMass, "turningBodyZvalue", -0.4f);
        Inspector.Set(centerOfMass, "turningChassisZvalue", -0.2f);
    }

    /// <summary>
    /// Numbers run from 1 to count, so count 9 gives nine children, each with one Constraint,
    /// returned in numbering order.
    /// </summary>
    private static Constraint[] Wheels(string name, int count, GameObject root)
    {
        return Enumerable.Range(1, count).Select(i => Add(name + i, root.transform).AddComponent<Constraint>()).ToArray();
    }

    private static Constraint[] Joints(string name, GameObject root)
    {
        var joint = Add(name, root.transform);
        // Two LockController components sit on the same object; GetComponent<LockController> on it
        // returns the first one added.
        joint.AddComponent<LockController>();
        joint.AddComponent<LockController>();
        return new[] { joint.AddComponent<Constraint>() };
    }

    /// <summary>
    /// The grader root holds its drive-train, gear box, throttle, brakes and controller components,
    /// plus a body rigid body and six wheel hinges. Each hinge object carries a
    /// TargetSpeedController and a Constraint.
    /// </summary>
    private static void BuildGrader()
    {
        var root = Add("grader");
        root.AddComponent<VehicleContainer>();
        var driveTrain = root.AddComponent<GraderDriveTrain>();
        root.AddComponent<XEGearBox>();
        root.AddComponent<XEThrottle>();
        root.AddComponent<XEBrakes>();
        root.AddComponent<GraderController>();

        Inspector.Set(driveTrain, "_bodyRigidbody", Add("graderBody", root.transform).AddComponent<AGXUnity.RigidBody>());
        foreach (var wheel in new[] { "frontLeftHinge", "frontRightHinge", "backLeftHinge1", "backRightHinge1", "backLeftHinge2", "backRightHinge2" })
        {
            // The object name capitalises the first letter after the prefix, and the field name
            // wraps the raw entry: "backLeftHinge1" gives object graderBackLeftHinge1 and field
            // _backLeftHinge1GO.
            var hinge = Add("grader" + char.ToUpper(wheel[0]) + wheel.Substring(1), root.transform);
            hinge.AddComponent<TargetSpeedController>();
            Inspector.Set(driveTrain, "_" + wheel + "GO", hinge.AddComponent<Constraint>());
        }
    }

    /// <summary>
    /// The vehicle's model3D is its own root object; Build makes the returned Vehicle the main
    /// vehicle.
    /// </summary>
    private static Vehicle BuildPickup()
    {
        var root = Add("pickup");
        var vehicle = root.AddComponent<Vehicle>();
        Inspector.Set(vehicle, "model3D", root);
        root.AddComponent<UserVehiclePickup>();
        root.AddComponent<DynamicsModel>();
        root.AddComponent<Transfer>();
        root.AddComponent<VehiclePerceptionController>();
        root.AddComponent<Rigidbody>();
        // One material is shared by all four colliders, so changing its friction changes every
        // tyre at once.
        var tyre = new PhysicMaterial("Tyre") { dynamicFriction = 1f };
        for (var i = 0; i < 4; i++)
        {
            root.AddComponent<Collider>().sharedMaterial = tyre;
        }

        return vehicle;
    }

    /// <summary>
    /// An instance method because it fills _services. The environment components sit on one root
    /// object, while the asphalt and sand colliders are separate root objects with frictions 0.8
    /// and 0.4.
    /// </summary>
    private void BuildEnvironment()
    {
        var root = Add("environment");
        var service = root.AddComponent<PhysicEnvironmentService>();
        Inspector.Set(service, "snowManager", root.AddComponent<PhysicSnowManager>());
        var surface = root.AddComponent<DeformableSurfaceEnvironment>();
        Add("asphaltRoad").AddComponent<Collider>().sharedMaterial = new PhysicMaterial("Asphalt") { dynamicFriction = 0.8f };
        Add("sandTrack").AddComponent<Collider>().sharedMaterial = new PhysicMaterial("Sand") { dynamicFriction = 0.4f };

        // The context variable ExerciseType is set to false before the context is registered.
        var context = new ContextService();
        context.SetVariableValue("ExerciseType", false);
        var groundFactory = new PhysicEnvironmentService.GroundFactory();
        // Each call of this method creates a new groundMaterials object holding a DragForceManager
        // and an ExtendedGroundMaterialManager, and returns the manager. Nothing is created until
        // the method is called.
        groundFactory.FromMethod(() =>
        {
            var ground = new GameObject("groundMaterials");
            ground.AddComponent<DragForceManager>();
            return ground.AddComponent<ExtendedGroundMaterialManager>();
        });
        // Registered under their runtime class names. FileConfiguration and
        // VehicleConfigurationParserService read Configuration.json and VehicleConfiguration.json
        // while being constructed, so a missing file throws NullReferenceException here.
        foreach (var bound in new object[] { new WeatherService(), new FileConfiguration(), new VehicleConfigurationParserService(), context, _orchestrator, new VehicleService(), groundFactory, new EnvironmentComponents(surface), service })
        {
            _services[bound.GetType().Name] = bound;
        }

        // Runs only after every service is registered, so the injection sees the full set of
        // bindings.
        Inspector.Inject(service, Bindings);
    }
}
