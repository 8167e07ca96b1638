/*
 * Builds an AGX power line for a tracked excavator and turns two track inputs into per-wheel gear
 * ratios, clutch states, brakes, engine throttle and track animations. Initialize wires the
 * engine, torque converter, gearbox gear and a locked central differential, then one dry clutch
 * per side into a locked side differential that feeds nine wheel gears, each driving the hinge of
 * one wheel constraint through a rotational actuator. SetTracksDirectionAndClutch is the runtime
 * entry point. UpdateDirection classifies the inputs as straight, steering, counter-rotation or
 * single-track and passes signed ratios to SetGearDirectionTracks, which applies them together
 * with brakes, clutches, throttle and animations. StartEngine detaches or rebuilds the engine end
 * of the chain, and CalculateCustomRPM picks a lower or upper RPM band from the gearbox's turtle
 * mode. Initialize has to run first, because the gear and brake arrays are only created there.
 */
using System;
using agx;
using agxDriveTrain;
using agxPowerLine;
using agxSDK;
using UnityEngine;
using VehicleDynamics.ComponentBasedModel;
using AGXUnity;
using Constraint = AGXUnity.Constraint;
using Quaternion = UnityEngine.Quaternion;
using RigidBody = AGXUnity.RigidBody;
using VehicleDynamics.AGX;
using VehicleDynamics;
using GearNative = agxDriveTrain.Gear;
using Object = UnityEngine.Object;
using RangeAttribute = UnityEngine.RangeAttribute;
using Time = UnityEngine.Time;
using Vector3 = UnityEngine.Vector3;


/// <summary>
///     Simulador de Excavadora basado en Orugas (Oruga Izquierda y Oruga Derecha)
/// </summary>
public class ExcavatorDriveTrainWheels : DriveTrainController, ITracksAGX
{
    /// <summary>
    /// Supplies the AGX gear placed between the torque converter and the central differential, the
    /// turtle-mode flag, and the wheel value that sets the target RPM.
    /// </summary>
    private VehicleDynamics.ExcavatorGearBox excavatorGearBox;
    [SerializeField]
    private Constraint _leftSprocket;
    [SerializeField]
    private Constraint _rightSprocket;
    private Hinge _leftHinge;
    private Hinge _rightHinge;
    private TorqueConverter _torqueConverter;
    private DryClutch _rightClutch;
    private GearNative _rightGear;
    private DryClutch _leftClutch;
    private GearNative _leftGear;
    private Differential _differential;
    [UnityEngine.SerializeField]
    private bool _enableEngine = false;
    private Hinge _leftBrakeHinge;
    private Hinge _rightBrakeHinge;
    // Animation params
    [UnityEngine.SerializeField]
    private float gearRatioValue = 100f;
    /// <summary>
    /// Multiplier for animation speed in straight driving, applied on top of _normalizedSpeed.
    /// </summary>
    [UnityEngine.SerializeField]
    private float animationMod = 1.5f;
    /// <summary>
    /// Same role as animationMod, but used while steering.
    /// </summary>
    [UnityEngine.SerializeField]
    private float animationSteeringMod = 1f;
    /// <summary>
    /// Fixed animation multiplier for counter-rotation and single-track turns; it is not scaled by
    /// speed.
    /// </summary>
    [UnityEngine.SerializeField] 
    private float animationCounterRotationMod = 1f;
    [UnityEngine.SerializeField]
    private float animationTurningModLow = 0.05f;
    [UnityEngine.SerializeField]
    private float animationTurningModMax = 0.2f;
    /// <summary>
    /// Degrees per second of visual wheel spin per unit of animation speed.
    /// </summary>
    [UnityEngine.SerializeField]
    private float rotationMultiplier = 50f;
    [SerializeField] 
    private bool brake;
    /// <summary>
    /// Last value passed to SetBrake; SetGearDirectionTracks brakes the hinges directly and does
    /// not update it.
    /// </summary>
    [Range(0f, 1f)] 
    [SerializeField]
    private float brakeValue;
    
    /// <summary>
    /// Mirrors the last engagement state sent to the right clutch, so it shows in the inspector.
    /// </summary>
    [UnityEngine.SerializeField]
    private bool _rightClutchBool;
    [UnityEngine.SerializeField]
    private bool _leftClutchBool;
    /// <summary>
    /// Last ratio written to every right wheel gear; SetGearDirectionTracks compares against it so
    /// the gears are only rewritten when the ratio changes.
    /// </summary>
    [UnityEngine.RangeAttribute(-1f, 1f)]
    [UnityEngine.SerializeField]
    private float _rightGearRange;
    [UnityEngine.RangeAttribute(-1f, 1f)]
    [UnityEngine.SerializeField]
    private float _leftGearRange;
    /// <summary>
    /// Chassis body whose linear velocity gives the displayed speed.
    /// </summary>
    [UnityEngine.SerializeField]
    private RigidBody _bodyRigidbody;

    /// <summary>
    /// Midpoint between _minRPM and _maxRPM, which splits the RPM range into a turtle (lower) band
    /// and a rabbit (upper) band.
    /// </summary>
    [SerializeField] private float _middleRpms;
    /// <summary>
    /// Bounds of the active band, set by CalculateCustomRPM and read by SetTracksThrottle to place
    /// customRPM in 0..1.
    /// </summary>
    private float _currentMinRpms;
    private float _currentMaxRpms;
    /// <summary>
    /// Throttle used when customRPM sits at the bottom of the active band.
    /// </summary>
    [Range(0, 1)]
    public float minThrottle;
    /// <summary>
    /// Throttle reached at the top of the band in turtle mode; maxRabbitThrottle plays the same
    /// role in rabbit mode.
    /// </summary>
    [Range(0, 1)]
    public float maxTurtleThrottle;
    [Range(0, 1)]
    public float maxRabbitThrottle;

    /// <summary>
    /// Sideways input at which the steering ratios reach their full strong and weak values; above
    /// it, t clamps to 1.
    /// </summary>
    [SerializeField] private float maxTurnThreshold = 0.5f; 
    
    /// <summary>
    /// Ratio endpoints for the faster (outer) and slower (inner) track while steering, reached at
    /// maxTurnThreshold; with no steer both start from 1.
    /// </summary>
    [SerializeField] private float steeringStrongGearRange = 0.8f;       
    [SerializeField] private float steeringWeakGearRange = 2.5f;
    /// <summary>
    /// The counter-rotation ratio magnitude is the Min value at zero rotation input and the Max
    /// value at full input.
    /// </summary>
    [SerializeField] private float counterRotationTurnGearRangeMax = 3.9f;
    [SerializeField] private float counterRotationTurnGearRangeMin = 6f;
    
    /// <summary>
    /// Same interpolation for a single active track: the Min value at zero input and the Max value
    /// at full input.
    /// </summary>
    [SerializeField] private float strongSingleTrackGearRangeMax = 0.9f;
    [SerializeField] private float strongSingleTrackGearRangeMin = 1.2f;

    [SerializeField] private float weakSingleTrackGearRangeMax = 3f;
    [SerializeField] private float weakSingleTrackGearRangeMin = 5f;
    
    /// <summary>
    /// Inputs beyond this magnitude snap to ±1, so a stick near the end of its travel gives full
    /// input.
    /// </summary>
    [SerializeField] private float hardwareFullThreshold = 0.8f;
    
    /// <summary>
    /// Must hold at least nine hinge constraints, because Initialize reads indices 0 to 8.
    /// </summary>
    [UnityEngine.SerializeField]
    private Constraint[] leftWheels;
    [UnityEngine.SerializeField]
    private Constraint[] rightWheels;
    /// <summary>
    /// One gear per wheel per side, all set to the same ratio; the matching brake hinges hold each
    /// gear's output shaft body.
    /// </summary>
    private GearNative[] _leftGears;
    private GearNative[] _rightGears;
    private agx.Hinge[] _lefttBrakeHinges;
    private agx.Hinge[] _rightBrakeHinges;
    
    /// <summary>
    /// Locked at creation, so its outputs are held together rather than split freely.
    /// </summary>
    private Differential _leftDifferential;
    private Differential _rightDifferential;

    /// <summary>
    /// These animators receive a float "Speed" parameter from SetLeftTrackAnimValue and
    /// SetRightTrackAnimValue.
    /// </summary>
    public Animator leftTrackAnim;
    public Animator rightTrackAnim;

    /// <summary>
    /// Transforms spun about their local X axis whenever the track animation speed is set.
    /// </summary>
    [SerializeField] private Transform _leftVisualChainFrontWheel;
    [SerializeField] private Transform _leftVisualChainBackWheel;
    [SerializeField] private Transform _rightVisualChainFrontWheel;
    [SerializeField] private Transform _rightVisualChainBackWheel;

    /// <summary>
    /// Receives the sideways input and the steering flags on each direction update.
    /// </summary>
    private ExcavatorWheelsSteering steeringComponent;
    /// <summary>
    /// Holds the input from the last UpdateDirection call after dead-zoning and snapping, not the
    /// raw value.
    /// </summary>
    public float LeftTrackInput => leftInput;

    public float RightTrackInput => rightInput;

    public float NormalizedForwardsInput { get; set; }
    /// <summary>
    /// Half of the left-minus-right difference, written by UpdateDirection.
    /// </summary>
    public float NormalizedSidewaysInput { get; set; }

    /// <summary>
    /// Queried for hydraulic lock before track inputs are applied.
    /// </summary>
    private VehicleDynamics.AGX.ExcavatorController _excavatorController;

    public override void InjectDependencies(IContainer container)
    {
        base.InjectDependencies(container);
        _excavatorController = container.GetVehicleComponent<VehicleDynamics.AGX.ExcavatorController>();
    }

    protected override bool Initialize()
    {
        base.Initialize();
        InitArray();
        // With _minRPM 800 and _maxRPM 2000, _middleRpms is 800 + 1200 × 0.5 = 1400.
        _middleRpms = _minRPM + ((_maxRPM - _minRPM) * 0.5f);
        
        // The gearbox is initialized here so that ConnectShafts can read its AGXgear.
        excavatorGearBox = GetComponent<VehicleDynamics.ExcavatorGearBox>();
        steeringComponent = GetComponent<ExcavatorWheelsSteering>();

        if (excavatorGearBox)
        {
            excavatorGearBox.Initialize();
        }
        else
        {
            print("ExcavatorDriveTrain: Gearbox not found.");
        }

        _powerLine = new PowerLine();
        GetSimulation().add(_powerLine);

        _combustionEngine = new CombustionEngine(_engineParameters);
        // The engine starts at zero throttle; SetTracksThrottle raises it only while a track is
        // commanded.
        _combustionEngine.setThrottle(0);
        _powerLine.add(_combustionEngine);

        _torqueConverter = new TorqueConverter();

        // All three differentials are locked, so each pair of outputs is held together instead of
        // splitting torque freely.
        _differential = new Differential();
        _differential.setLock(true);

        _leftDifferential = new Differential();
        _leftDifferential.setLock(true);

        _rightDifferential = new Differential();
        _rightDifferential.setLock(true);

        // Manual mode leaves engagement to setEngage, which SetClutch, SetLeftClutch and
        // SetRightClutch call; the capacity of 1e6 and time constant of 2 match the clutches built
        // in CreateSideDriveTrain.
        _leftClutch = new DryClutch();
        _leftClutch.setTorqueCapacity(1e6);
        _leftClutch.setTimeConstant(2);
        _leftClutch.setAutoLock(true);
        _leftClutch.setManualMode(true);
        _leftClutch.setLock(true);

        _rightClutch = new DryClutch();
        _rightClutch.setTorqueCapacity(1e6);
        _rightClutch.setTimeConstant(2);
        _rightClutch.setAutoLock(true);
        _rightClutch.setManualMode(true);
        _rightClutch.setLock(true);
        
        // Each wheel constraint must be an initialized hinge; its native hinge is wrapped as the
        // actuator that the wheel gear shaft drives.
        RotationalActuator left1RotAct = new RotationalActuator(leftWheels[0].GetInitialized<Constraint>().Native.asHinge());
        RotationalActuator left2RotAct = new RotationalActuator(leftWheels[1].GetInitialized<Constraint>().Native.asHinge());
        RotationalActuator left3RotAct = new RotationalActuator(leftWheels[2].GetInitialized<Constraint>().Native.asHinge());
        RotationalActuator left4RotAct = new RotationalActuator(leftWheels[3].GetInitialized<Constraint>().Native.asHinge());
        RotationalActuator left5RotAct = new RotationalActuator(leftWheels[4].GetInitialized<Constraint>().Native.asHinge());
        RotationalActuator left6RotAct = new RotationalActuator(leftWheels[5].GetInitialized<Constraint>().Native.asHinge());
        RotationalActuator left7RotAct = new RotationalActuator(leftWheels[6].GetInitialized<Constraint>().Native.asHinge());
        RotationalActuator left8RotAct = new RotationalActuator(leftWheels[7].GetInitialized<Constraint>().Native.asHinge());
        RotationalActuator left9RotAct = new RotationalActuator(leftWheels[8].GetInitialized<Constraint>().Native.asHinge());
        
        RotationalActuator right1RotAct = new RotationalActuator(rightWheels[0].GetInitialized<Constraint>().Native.asHinge());
        RotationalActuator right2RotAct = new RotationalActuator(rightWheels[1].GetInitialized<Constraint>().Native.asHinge());
        RotationalActuator right3RotAct = new RotationalActuator(rightWheels[2].GetInitialized<Constraint>().Native.asHinge());
        RotationalActuator right4RotAct = new RotationalActuator(rightWheels[3].GetInitialized<Constraint>().Native.asHinge());
        RotationalActuator right5RotAct = new RotationalActuator(rightWheels[4].GetInitialized<Constraint>().Native.asHinge());
        RotationalActuator right6RotAct = new RotationalActuator(rightWheels[5].GetInitialized<Constraint>().Native.asHinge());
        RotationalActuator right7RotAct = new RotationalActuator(rightWheels[6].GetInitialized<Constraint>().Native.asHinge());
        RotationalActuator right8RotAct = new RotationalActuator(rightWheels[7].GetInitialized<Constraint>().Native.asHinge());
        RotationalActuator right9RotAct = new RotationalActuator(rightWheels[8].GetInitialized<Constraint>().Native.asHinge());
        
        // Create the power train.
        ConnectShafts();
        (_leftGears[0], _lefttBrakeHinges[0]) = CreateSideDriveTrainN(_leftDifferential, left1RotAct);
        (_leftGears[1], _lefttBrakeHinges[1]) = CreateSideDriveTrainN(_leftDifferential, left2RotAct);
        (_leftGears[2], _lefttBrakeHinges[2]) = CreateSideDriveTrainN(_leftDifferential, left3RotAct);
        (_leftGears[3], _lefttBrakeHinges[3]) = CreateSideDriveTrainN(_leftDifferential, left4RotAct);
        (_leftGears[4], _lefttBrakeHinges[4]) = CreateSideDriveTrainN(_leftDifferential, left5RotAct);
        (_leftGears[5], _lefttBrakeHinges[5]) = CreateSideDriveTrainN(_leftDifferential, left6RotAct);
        (_leftGears[6], _lefttBrakeHinges[6]) = CreateSideDriveTrainN(_leftDifferential, left7RotAct);
        (_leftGears[7], _lefttBrakeHinges[7]) = CreateSideDriveTrainN(_leftDifferential, left8RotAct);
        (_leftGears[8], _lefttBrakeHinges[8]) = CreateSideDriveTrainN(_leftDifferential, left9RotAct);

        (_rightGears[0], _rightBrakeHinges[0]) = CreateSideDriveTrainN(_rightDifferential, right1RotAct);
        (_rightGears[1], _rightBrakeHinges[1]) = CreateSideDriveTrainN(_rightDifferential, right2RotAct);
        (_rightGears[2], _rightBrakeHinges[2]) = CreateSideDriveTrainN(_rightDifferential, right3RotAct);
        (_rightGears[3], _rightBrakeHinges[3]) = CreateSideDriveTrainN(_rightDifferential, right4RotAct);
        (_rightGears[4], _rightBrakeHinges[4]) = CreateSideDriveTrainN(_rightDifferential, right5RotAct);
        (_rightGears[5], _rightBrakeHinges[5]) = CreateSideDriveTrainN(_rightDifferential, right6RotAct);
        (_rightGears[6], _rightBrakeHinges[6]) = CreateSideDriveTrainN(_rightDifferential, right7RotAct);
        (_rightGears[7], _rightBrakeHinges[7]) = CreateSideDriveTrainN(_rightDifferential, right8RotAct);
        (_rightGears[8], _rightBrakeHinges[8]) = CreateSideDriveTrainN(_rightDifferential, right9RotAct);

        CalculateMass();
        // Every wheel starts fully braked, with a motor force range of ±1.05e6.
        SetBrake(1);
    
        // Marks the engine as already on the power line, so StartEngine(true) does not add it a
        // second time.
        _engineConnected = true;
        initialized = true;
        return true;
    }
    
    private bool initialized = false;

    #region ConnectShafts & Disconnect
    
    private Shaft engineTorqueConverterShaft;
    private Shaft torqueConverterGearShaft;

    private Shaft centralGearDifferentialShaft;

    private Shaft differentialRightClutch;
    private Shaft differentialLeftClutch;
    private Shaft leftClutchLeftDifferential;
    private Shaft rightClutchRightDifferential;
    
    /// <summary>
    /// Detaches the engine from its output shaft, strips every connection from the seven fixed
    /// shafts, then drops them. The per-wheel shafts built by CreateSideDriveTrainN stay on the
    /// side differentials, and ConnectShafts later builds fresh shafts for the same components.
    /// </summary>
    void DisconnectShafts ()
    {
        _combustionEngine.disconnect(engineTorqueConverterShaft);
        engineTorqueConverterShaft.disconnectAll();
        torqueConverterGearShaft.disconnectAll();
        centralGearDifferentialShaft.disconnectAll();
        differentialRightClutch.disconnectAll();
        differentialLeftClutch.disconnectAll();
        leftClutchLeftDifferential.disconnectAll();
        rightClutchRightDifferential.disconnectAll();

        engineTorqueConverterShaft = null;
        torqueConverterGearShaft = null;
        centralGearDifferentialShaft = null;
        differentialRightClutch = null;
        differentialLeftClutch = null;
        leftClutchLeftDifferential = null;
        rightClutchRightDifferential = null;
    }

    /// <summary>
    /// Wires the chain in power-flow order: engine, torque converter, gearbox gear, central
    /// differential, then through each side clutch into that side's differential. It must run after
    /// the clutches and differentials exist and before the wheel branches are attached.
    /// </summary>
    void ConnectShafts ()
    {
        engineTorqueConverterShaft = new Shaft();
        torqueConverterGearShaft = new Shaft();
        centralGearDifferentialShaft = new Shaft();
        differentialRightClutch = new Shaft();
        differentialLeftClutch = new Shaft();
        leftClutchLeftDifferential = new Shaft();
        rightClutchRightDifferential = new Shaft();

        _combustionEngine.connect(engineTorqueConverterShaft);
        engineTorqueConverterShaft.connect(_torqueConverter);

        _torqueConverter.connect(torqueConverterGearShaft);
        torqueConverterGearShaft.connect(excavatorGearBox.AGXgear);

        excavatorGearBox.AGXgear.connect(centralGearDifferentialShaft);
        centralGearDifferentialShaft.connect(_differential);

        // The central differential feeds two shafts, one for each side clutch.
        _differential.connect(differentialRightClutch);
        _differential.connect(differentialLeftClutch);

        differentialLeftClutch.connect(_leftClutch);
        _leftClutch.connect(leftClutchLeftDifferential);
        leftClutchLeftDifferential.connect(_leftDifferential);

        differentialRightClutch.connect(_rightClutch);
        _rightClutch.connect(rightClutchRightDifferential);
        rightClutchRightDifferential.connect(_rightDifferential);
    }
    #endregion
    
    /// <summary>
    /// Refreshes _normalizedSpeed only while the base class reports working; otherwise the
    /// animations keep using the last stored value.
    /// </summary>
    public override void OnUpdate()
    {
        if (IsWorking())
        {
            _normalizedSpeed = GetNormalizedSpeed();
        }
    }

    public override void StartEngine(bool enable)
    {
        // Does nothing until Initialize has created the engine and the power line. Errors from
        // either branch are logged, not rethrown.
        if (_combustionEngine == null || _powerLine == null)
            return;

        if (enable)
        {
            try
            {
                // Re-adds the engine and rebuilds the front shafts only after a previous shutdown
                // removed them.
                if (!_engineConnected)
                {
                    _powerLine.add(_combustionEngine);
                    ConnectShafts();
                    _engineConnected = true;
                }

                _combustionEngine.setEnable(true);
                _combustionEngine.setThrottle(0);
            }
            catch (Exception e)
            {
                Debug.LogError("Error al encender el motor: " + e.Message);
            }
        }
        else if (!enable)
        {
            try
            {
                if (_engineConnected)
                {
                    // Removing and disabling the engine and then disconnecting the shafts leaves
                    // the side differentials and wheel branches in place for a later restart.
                    _powerLine.remove(_combustionEngine);
                    _engineConnected = false;
                }

                _combustionEngine.setEnable(false);
                DisconnectShafts();
            }
            catch (Exception e)
            {
                Debug.LogError("Error al apagar el motor: " + e.Message);
            }
        }
    }
    private void InitArray()
    {
        // Nine slots per side, one for each wheel constraint.
        _leftGears = new GearNative[9];
        _rightGears = new GearNative[9];
        _lefttBrakeHinges = new agx.Hinge[9];
        _rightBrakeHinges = new agx.Hinge[9];
    }

    // Asignar la configuracion de la velocidad de reproducción de animacion EJ:: (Ejecución de orugas reales). MOD
    private void SetLeftTrackAnimValue(float gearRange, float mod)
    {
        // Callers pass the processed track input, not a gear ratio: an input of 1 with mod 1.5
        // sets "Speed" to 1.5, and a negative input gives a negative value.
        float animSpeed = gearRange * mod;
        leftTrackAnim.SetFloat("Speed", animSpeed);
        RotateVisualWheel(_leftVisualChainFrontWheel, animSpeed);
        RotateVisualWheel(_leftVisualChainBackWheel, animSpeed);
    }
    private void SetRightTrackAnimValue(float gearRange, float mod)
    {
        float animSpeed = gearRange * mod;
        rightTrackAnim.SetFloat("Speed", animSpeed);
        RotateVisualWheel(_rightVisualChainFrontWheel, animSpeed);
        RotateVisualWheel(_rightVisualChainBackWheel, animSpeed);
    }
    /// <summary>
    /// Transform.Rotate takes degrees around the local X axis: with speed 1.5, rotationMultiplier
    /// 50 and a 0.02 s frame, the wheel turns 1.5 degrees.
    /// </summary>
    private void RotateVisualWheel(Transform wheel, float speed)
    {
        // Transform rotation
        wheel.Rotate(Vector3.right * speed * rotationMultiplier * Time.deltaTime);
    }

    public override void SetBrake(float value)
    {
        // Applies the same brake level to every wheel on both sides and records it in brakeValue.
        brakeValue = value;
        SetTrackBrake(_lefttBrakeHinges, value);
        SetTrackBrake(_rightBrakeHinges, value);
    }
    /// <summary>
    ///     Funcion activadora o desactivadora de freno en las bisagras que mueven a las orugas.
    /// </summary>
    /// <param name="brakeHinges">Arreglo de bisagras</param>
    /// <param name="value">Nivel de frenado</param>
    private void SetTrackBrake(agx.Hinge[] brakeHinges, float value)
    {
        // A value of 1 gives a motor force range of ±1.05e6; a value of 0.5 gives ±525000.
        float trackBrakeForce = value * 1.05e6f;
        foreach (agx.Hinge brakeHinge in brakeHinges)
        {
            // Each brake is the hinge's motor held at zero speed. A value of 0 disables the motor
            // so the wheel turns freely; any other value makes it resist rotation up to the force
            // range.
            brakeHinge.getMotor1D().setEnable(value > 0f);
            brakeHinge.getMotor1D().setSpeed(0);
            brakeHinge.getMotor1D().setForceRange(new RangeReal(-trackBrakeForce, trackBrakeForce));
        }
    }
    
    protected override void CalculateCustomRPM()
    {
        // Turtle mode uses the lower band (_minRPM to _middleRpms); rabbit mode uses the upper
        // band (_middleRpms to _maxRPM).
        if (excavatorGearBox.IsTurtleModeActive())
        {
            _currentMinRpms = _minRPM;
            _currentMaxRpms = _middleRpms;
        }
        else
        {
            _currentMinRpms = _middleRpms;
            _currentMaxRpms = _maxRPM;
        }
        // Example: a turtle band of 800–1400 and a gearWheelValue of 0.5 give a desiredRPM of
        // 1100; with the engine off, the target is 0.
        desiredRPM = IsEngineStarted() ? MathUtils.Scale(excavatorGearBox.gearWheelValue,0f,1f, _currentMinRpms, _currentMaxRpms) : 0f;
        // customRPM moves toward desiredRPM by a fraction of Time.deltaTime / rpmAnimModifier per
        // call, so a larger rpmAnimModifier gives a slower response.
        customRPM = Mathf.Lerp(customRPM, desiredRPM, Time.deltaTime / rpmAnimModifier);
    }
    public override float GetCurrentSpeed()
    {
        // Converts m/s to km/h and rounds to one decimal: 2.57 m/s → 9.252 → 92.52 → 93 → 9.3.
        return Mathf.Round(GetSpeedMeterPerSecond() * 3.6f * 10f) / 10f;
    }

    public float GetSpeedMeterPerSecond()
    {
        // Uses the magnitude of the full velocity, so sideways and vertical motion also count.
        return _bodyRigidbody.LinearVelocity.magnitude;
    }
    
    public void SetTracksDirectionAndClutch(float leftValue, float rightValue)
    {
        // Inputs are processed only while the engine is started and the hydraulics are unlocked;
        // otherwise both sides get ratio 0, which brakes them and cuts the throttle.
        if (IsEngineStarted() && !_excavatorController.IsHydraulicLocked())
        {
            UpdateDirection(leftValue, rightValue);
            // Runs after UpdateDirection, so clutch engagement ends up following the raw inputs'
            // 0.01 threshold rather than the ratio-based engagement set inside
            // SetGearDirectionTracks.
            SetClutch(leftValue, rightValue);
        }
        else
        {
            SetGearDirectionTracks(0f, 0f);
            SetClutch(0, 0);
        }
    }
    
    private void SetClutch(float leftValue, float rightValue)
    {
        // An input counts as engaged only when its magnitude exceeds 0.01; for example, 0.005
        // leaves the clutch open.
        _leftClutchBool = (leftValue > 0.01f || leftValue < -0.01f);
        _rightClutchBool = (rightValue > 0.01f || rightValue < -0.01f);
        
        _leftClutch.setEngage(_leftClutchBool);
        _rightClutch.setEngage(_rightClutchBool);
    }

    
    /// <summary>
    /// Builds a wheel branch like CreateSideDriveTrainN, but with a locked, manual dry clutch
    /// between the differential and the gear, and returns that clutch as well.
    /// </summary>
    private (GearNative, DryClutch, Hinge) CreateSideDriveTrain(Differential differential, RotationalActuator actuator)
    {
        
        Shaft differentialShaft = new Shaft();
        Shaft gearShaft = new Shaft();
        Shaft clutchShaft = new Shaft();
        GearNative gear = new GearNative();
        gear.setGearRatio(1);
        DryClutch clutch = new DryClutch();
        clutch.setTorqueCapacity(1e6);
        clutch.setTimeConstant(2);
        clutch.setAutoLock(true);
        clutch.setManualMode(true);
        clutch.setLock(true);
        
        differential.connect(differentialShaft);
        differentialShaft.connect(clutch);
        clutch.connect(clutchShaft);
        clutchShaft.connect(gear);
        gear.connect(gearShaft);
        gearShaft.connect(actuator);
        
        // The brake hinge holds the gear shaft's rotational body. Its frame is rotated so the
        // hinge's Z axis lines up with the shaft's world rotation direction, which lets the hinge
        // motor act on the shaft's rotation.
        Frame frame = new Frame();
        agx.RigidBody gearRb = gearShaft.getRotationalDimension().getOrReserveBody();
        frame.setLocalRotate(new Quat(Vec3.Z_AXIS(), gearShaft.getRotationalDimension().getWorldDirection()));

        Hinge brakeHinge = new Hinge(gearRb, frame);
        GetSimulation().add(brakeHinge);
        
        return (gear, clutch, brakeHinge);
    }
    /// <summary>
    /// Builds one wheel branch: differential → shaft → gear → shaft → wheel actuator, plus a brake
    /// hinge on the output shaft's rotational body, added to the simulation. It returns the gear,
    /// whose ratio SetGearValueLeft/Right later sets, and the brake hinge that SetTrackBrake uses.
    /// </summary>
    private (GearNative, Hinge) CreateSideDriveTrainN(Differential differential, RotationalActuator actuator)
    {
        Shaft differentialShaft = new Shaft();
        Shaft gearShaft = new Shaft();
        GearNative gear = new GearNative();
        // Ratio 1 is only the starting value until SetGearValueLeft or SetGearValueRight writes a
        // new one.
        gear.setGearRatio(1);
        differential.connect(differentialShaft);
        differentialShaft.connect(gear);
        gear.connect(gearShaft);
        gearShaft.connect(actuator);

        Frame frame = new Frame();
        agx.RigidBody gearRb = gearShaft.getRotationalDimension().getOrReserveBody();
        frame.setLocalRotate(new Quat(Vec3.Z_AXIS(), gearShaft.getRotationalDimension().getWorldDirection()));

        Hinge brakeHinge = new Hinge(gearRb, frame);
        GetSimulation().add(brakeHinge);

        return (gear, brakeHinge);
    }

    /// <summary>
    /// Engages or releases one side clutch and records the state in the inspector flag.
    /// </summary>
    public void SetLeftClutch(bool enabler)
    {
        _leftClutchBool = enabler;
        _leftClutch.setEngage(enabler);
    }

    public void SetRightClutch(bool enabler)
    {
        _rightClutchBool = enabler;
        _rightClutch.setEngage(enabler);
    }

    /// <summary>
    /// Sets both sides to one ratio and records it, without touching brakes, clutches or throttle.
    /// </summary>
    public void SetGearDirection(float gearRange)
    {
        _rightGearRange = gearRange;
        _leftGearRange = gearRange;
        SetGearValueLeft(gearRange);
        SetGearValueRight(gearRange);
    }

    /// <summary>
    /// These flags are computed by UpdateDirection and read by UpdateTrackAnimations; isTurning is
    /// public so other components can read it.
    /// </summary>
    private bool isSteering;
    private bool bothActive;
    private bool isOneSideActive;
    public bool isTurning;
    private bool isCounterRotating;
    private float leftInput;
    private float rightInput;
    /// <summary>
    /// Cached by OnUpdate for animation scaling.
    /// </summary>
    private float _normalizedSpeed;
    /// <summary>
    /// True while the engine is part of the power line; it stops StartEngine from adding or
    /// removing the engine twice.
    /// </summary>
    private bool _engineConnected;
    /// <summary>
    /// Turns two track inputs into one ratio per side. The inputs are dead-zoned, snapped to ±1
    /// near their ends, then split into a forward part (the mean) and a sideways part (half the
    /// difference). One of four cases then sets the ratios: steering, counter-rotation, single
    /// track or straight.
    /// </summary>
    private void UpdateDirection(float leftTrackInput, float rightTrackInput)
    {
        leftInput = leftTrackInput;
        rightInput = rightTrackInput;
        
        float deadZone = 0.01f;
        if (Mathf.Abs(leftInput) < deadZone) leftInput = 0;
        if (Mathf.Abs(rightInput) < deadZone) rightInput = 0;
        
        // With the default threshold of 0.8, an input of 0.85 becomes 1 and −0.9 becomes −1, while
        // 0.7 is kept.
        if (leftInput > hardwareFullThreshold)
            leftInput = 1.0f;
        else if (leftInput < -hardwareFullThreshold)
            leftInput = -1.0f;

        if (rightInput > hardwareFullThreshold)
            rightInput = 1.0f;
        else if (rightInput < -hardwareFullThreshold)
            rightInput = -1.0f;
        
        float normalizedForward = (leftInput + rightInput) * 0.5f;
        NormalizedSidewaysInput = (leftInput - rightInput) * 0.5f;

        float steerMagnitude = Mathf.Abs(NormalizedSidewaysInput);
        float steerSign = Mathf.Sign(NormalizedSidewaysInput); 
        float forwardSignRaw = Mathf.Sign(normalizedForward);
        // Mathf.Sign returns ±1, so forwardSign is ±1, with a zero forward part counted as
        // positive.
        float forwardSign = Mathf.Approximately(forwardSignRaw, 0f) ? 1f : forwardSignRaw;

        bool isLeftActive = leftInput != 0;
        bool isRightActive = rightInput != 0;
        
        bothActive = isLeftActive && isRightActive;
        isOneSideActive = (isLeftActive && !isRightActive) || (!isLeftActive && isRightActive);

        float leftGear = 0;
        float rightGear = 0;

        bool isPureRotationRight = leftInput > 0 && rightInput < 0; 
        bool isPureRotationLeft = leftInput < 0 && rightInput > 0;  

        isCounterRotating = isPureRotationRight || isPureRotationLeft;
    
        // Steering needs both tracks moving the same way at different values; equal inputs fall
        // through to straight driving.
        isSteering = bothActive && !isCounterRotating && steerMagnitude > 0.01f;
        isTurning = isCounterRotating || isSteering || isOneSideActive;
        // Called on every update, including when not steering, so the steering component always
        // sees the current flags.
        steeringComponent.SelectSteerDirection(NormalizedSidewaysInput, isSteering, bothActive);

        if (isSteering)
        {
            bool isOuterTrackLeft = steerSign > 0f;
        
            // When reversing, the fast and slow ratios swap sides.
            bool shouldBeFastForward = (forwardSign >= 0f) ? isOuterTrackLeft : !isOuterTrackLeft;
            // Example: left 1 and right 0.5 give sideways 0.25 and t = 0.25 / 0.5 = 0.5, so fast =
            // 0.9 and slow = 1.75; the left (outer) track gets 0.9 and the right gets 1.75.
            float t = Mathf.Clamp01(steerMagnitude / maxTurnThreshold); 
            float fastGear = Mathf.Lerp(1f, steeringStrongGearRange, t);
            float slowGear = Mathf.Lerp(1f, steeringWeakGearRange, t);

            leftGear = ((shouldBeFastForward ? fastGear : slowGear) * forwardSign);
            rightGear = ((shouldBeFastForward ? slowGear : fastGear) * forwardSign);
        }
        else if(isCounterRotating)
        {
            // Example: left 1 and right −1 give a rotationMagnitude of 1 and a magnitude of 3.9,
            // so left is 3.9 and right is −3.9; at ±0.5 the magnitude is 4.95.
            float rotationMagnitude = Mathf.Abs(leftInput - rightInput) * 0.5f;
            float magnitude = Mathf.Lerp(counterRotationTurnGearRangeMin, counterRotationTurnGearRangeMax, rotationMagnitude); 

            float negativeMagnitude = -magnitude; 

            if (isPureRotationRight)
            {
                leftGear = magnitude;
                rightGear = negativeMagnitude;
            }
            else if (isPureRotationLeft)
            {
                leftGear = negativeMagnitude;
                rightGear = magnitude;
            }
        }
        else if (isOneSideActive)
        {
            // Example: left 0.5 and right 0 give Lerp(1.2, 0.9, 0.5) = 1.05 for the left track;
            // the idle right track keeps ratio 0 and is braked.
            float activeInput = isLeftActive ? leftInput : rightInput; 
            float directionSign = Mathf.Sign(activeInput); 

            float inputMagnitude = Mathf.Abs(activeInput); 

            float singleTrackGear = Mathf.Lerp(strongSingleTrackGearRangeMin, strongSingleTrackGearRangeMax, inputMagnitude) * directionSign;

            if (isLeftActive)
            {
                leftGear = singleTrackGear;         
            }
            else
            {
                rightGear = singleTrackGear; 
            }
        }
        else
        {
            // Straight or idle driving: both tracks get the mean input directly, so 0.6 and 0.6
            // give 0.6, and both zero give 0, which brakes both sides.
            leftGear = normalizedForward;
            rightGear = normalizedForward;
        }
        
        SetGearDirectionTracks(leftGear, rightGear);
    }
    
    private void ApplyTracks(float left, float right)
    {
        SetGearDirectionTracks(left, right);
    }
    
    private void UpdateTrackAnimations()
    {
        // Steering and straight driving scale the animation by _normalizedSpeed, while
        // counter-rotation and single-track turns use a fixed multiplier. Each side's speed comes
        // from the processed inputs, not from the ratios.
        float animSpeedMod;

        if (isSteering)
        {
            animSpeedMod = _normalizedSpeed * animationSteeringMod;
        }
        else if (isCounterRotating || isOneSideActive)
        {
            animSpeedMod = animationCounterRotationMod;
        }
        else
        {
            animSpeedMod = (_normalizedSpeed * animationMod);
        }
        
        SetLeftTrackAnimValue(leftInput, animSpeedMod);
        SetRightTrackAnimValue(rightInput, animSpeedMod);
    }

    public void SetGearDirectionTracks(float leftGearRange, float rightGearRange)
    {
        // A zero ratio fully brakes that side (value 1); any non-zero ratio releases the brake.
        SetTrackBrake(_lefttBrakeHinges, leftGearRange == 0 ? 1 : 0);
        SetTrackBrake(_rightBrakeHinges, rightGearRange == 0 ? 1 : 0);
        
        // The clutch is opened before the gears change ratio, then re-engaged below if the new
        // ratio is non-zero; an unchanged ratio skips the rewrite.
        if (_leftGearRange != leftGearRange)
        {
            SetLeftClutch(false);
            _leftGearRange = leftGearRange;
            SetGearValueLeft(_leftGearRange);
        }

        if (_rightGearRange != rightGearRange)
        {
            SetRightClutch(false);
            _rightGearRange = rightGearRange;
            SetGearValueRight(_rightGearRange);
        }

        SetLeftClutch(leftGearRange != 0);
        SetRightClutch(rightGearRange != 0);
        // The throttle rises whenever at least one side moves and drops to 0 when both stop.
        SetTracksThrottle(leftGearRange != 0 || rightGearRange != 0);
        UpdateTrackAnimations();
    }

    private float throttleValue;
    /// <summary>
    /// Setea el throttle de las máquinas segun el input del usuario y rpm actual de motor.
    /// </summary>
    /// <param name="trackInput"></param>
    private void SetTracksThrottle(bool trackInput)
    {
        // Example: a turtle band of 800–1400 and a customRPM of 1100 give 0.5; with minThrottle
        // 0.2 and maxTurtleThrottle 0.6 the throttle is 0.4. InverseLerp clamps, so an RPM outside
        // the band gives minThrottle or the maximum throttle.
        throttleValue = 0;
        if (trackInput)
        {
            // Valor para interpolación de throttle según rpm
            float interpolationValue = Mathf.InverseLerp(_currentMinRpms, _currentMaxRpms, customRPM);
            // Throttle limit si esta en modo rabbit o turtle
            float maxThrottle = excavatorGearBox.IsTurtleModeActive() ? maxTurtleThrottle : maxRabbitThrottle;
            // Throttle calculado según el rpm actual del motor, el limite de throttle y el throttle mínimo
            throttleValue = Mathf.Lerp(minThrottle, maxThrottle, interpolationValue);   
        }

        _combustionEngine.setThrottle(throttleValue);
    }
    /// <summary>
    /// Setear el valor de los gears de orugas
    /// </summary>
    /// <param name="value"></param>
    private void SetGearValueLeft(float value)
    {
        // All nine gears on a side share one ratio, and its sign carries the direction chosen in
        // UpdateDirection.
        foreach (var leftGear in _leftGears)
        {
            leftGear.setGearRatio(value);
        }
    }
    private void SetGearValueRight(float value)
    {
        foreach (var rightGear in _rightGears)
        {
            rightGear.setGearRatio(value);
        }
    }
}
