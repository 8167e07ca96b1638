/*
 * Builds and drives an AGX power line for a grader: engine, clutch, gearbox and a locked
 * differential, then a gear-and-hinge branch to each of four rear wheel hinges. Initialize looks
 * up the gearbox, throttle, brake and grader controller components on the same object. It then
 * turns off the hinges' target speed controllers and wires the chain through the gearbox's clutch
 * and gear, so that component must exist. Update then feeds throttle, brake, parking brake and
 * clutch each frame. SetBrake uses each wheel hinge's Motor1D, held at zero speed with a force
 * range, as the brake.
 */
using AGXUnity;
using agx;
using agxDriveTrain;
using agxPowerLine;
using UnityEngine;
using Constraint = AGXUnity.Constraint;
using Vec3 = agx.Vec3;
using Vector3 = UnityEngine.Vector3;
using VehicleDynamics;
using VehicleDynamics.AGX;

public class GraderDriveTrain : DriveTrainController, IClutch
{
    [SerializeField]private AGXUnity.RigidBody _bodyRigidbody;
    
    [SerializeField] private Constraint _frontLeftHingeGO;
    [SerializeField] private Constraint _frontRightHingeGO;
    
    [SerializeField] private Constraint _backLeftHinge1GO;
    [SerializeField] private Constraint _backRightHinge1GO;

    [SerializeField] private Constraint _backLeftHinge2GO;
    [SerializeField] private Constraint _backRightHinge2GO;

    private Hinge _frontLeftHinge;
    private Hinge _frontRightHinge;
    
    private Hinge _backLeftHinge1;
    private Hinge _backRightHinge1;

    private Hinge _backLeftHinge2;
    private Hinge _backRightHinge2;
    
    private Gear _leftGear;
    private Gear _rightGear;

    private Gear _backLeftGear1;
    private Gear _backRightGear1;

    private Gear _backLeftGear2;
    private Gear _backRightGear2;

    [SerializeField] private bool handBrake;
    
    [Range(-1, 1)] private float _leftGearValue;
    [Range(-1, 1)] private float _rightGearValue;

    [SerializeField] private float speedValue;

    [SerializeField] private bool frontBrake;
    
    private Hinge _frontLeftBrakeHinge;
    private Hinge _frontRightBrakeHinge;
    
    private Hinge _backLeftBrakeHinge1;
    private Hinge _backRightBrakeHinge1;
    
    private Hinge _backLeftBrakeHinge2;
    private Hinge _backRightBrakeHinge2;
    
    [SerializeField][Range(0, 1)]private float brakeValue;

    [SerializeField] private float brakeTemperature;

    [SerializeField] private float time;

    [SerializeField] private float retardedBrakeValue;
    [SerializeField] private float fullBrakeValue;

    private bool _enableEngine;
    private XEGearBox gearBox;

    private XEThrottle _XETrottle;
    private XEBrakes _XEBrakes;

    private GraderController _graderController;

    [SerializeField]
    [Range(0, 1)] private float _throttle;
    [SerializeField] private float _middleRpms;

    /// <summary>
    /// Set in Update when the lever is in R and the blade is in full contact; while it is true,
    /// SetBrake applies the fixed hold force to the rear wheels.
    /// </summary>
    private bool isReverseMovementBlocked;

    /// <summary>
    /// Reads and writes _throttle; Update takes the engine throttle from XEThrottle, not from this
    /// field.
    /// </summary>
    public float NormalizedThrotle { get => _throttle; set => _throttle = value; }
    /// <summary>
    /// Passed to SetClutch(float) every Update, where only an exact 0 engages the clutch.
    /// </summary>
    public float NormalizedClutch { get; set; }

    /// <summary>
    /// Branches one differential output into shaft, unit-ratio gear, shaft and then the actuator.
    /// It adds a new hinge on the body reserved by the second shaft's rotational dimension, with
    /// its frame rotated so local Z lines up with that dimension's world direction, and returns the
    /// gear and that hinge.
    /// </summary>
    private (Gear, Hinge) createSideDrivetrain(Differential differential, RotationalActuator actuator)
    {
        var shaft = new agxDriveTrain.Shaft();

        var gear = new agxDriveTrain.Gear();
        gear.setGearRatio(1);

        differential.connect(shaft);
        shaft.connect(gear);

        var shaft2 = new agxDriveTrain.Shaft();

        gear.connect(shaft2);
        shaft2.connect(actuator);

        agx.Frame frame = new agx.Frame();
        agx.RigidBody parent = shaft2.getRotationalDimension().getOrReserveBody();
        frame.setLocalRotate(new Quat(agx.Vec3.Z_AXIS(), shaft2.getRotationalDimension().getWorldDirection()));

        var hinge = new Hinge(parent, frame);

        GetSimulation().add(hinge);

        return (gear, hinge);
    }

    private Hinge createBackBrake(Differential differential, RotationalActuator actuator)
    {
        var shaft = new agxDriveTrain.Shaft();

        differential.connect(shaft);
        shaft.connect(actuator);

        var shaft2 = new agxDriveTrain.Shaft();
        shaft2.connect(actuator);

        agx.Frame frame = new agx.Frame();
        agx.RigidBody parent = shaft2.getRotationalDimension().getOrReserveBody();
        frame.setLocalRotate(new Quat(agx.Vec3.Z_AXIS(), shaft2.getRotationalDimension().getWorldDirection()));

        var hinge = new Hinge(parent, frame);

        GetSimulation().add(hinge);

        return hinge;
    }

    protected override bool Initialize()
    {
        base.Initialize();

        gearBox = GetComponent<VehicleDynamics.XEGearBox>();

        if (gearBox)
        {
            gearBox.Initialize();
        }
        else
        {        
            print("GraderDriveTrain: Gearbox not found.");   
        }

        _XETrottle = GetComponent<XEThrottle>();

        if (_XETrottle)
        {
            _XETrottle.Initialize();
        }
        else
        {
            print("GraderDriveTrain: XEThrottle not found.");
        }

        _XEBrakes = GetComponent<XEBrakes>();

        if (!_XEBrakes)
        {
            print("GraderDriveTrain: XEBrakes not found.");
        }

        _graderController = GetComponent<GraderController>();

        if (!_graderController)
        {
            print("GraderDriveTrain: GraderController not found.");
        }

        // GetInitialized makes sure the native constraint exists before asHinge; actuators and
        // brake motors act on these native hinges.
        _frontLeftHinge = _frontLeftHingeGO.GetInitialized<Constraint>().Native.asHinge();
        _frontRightHinge = _frontRightHingeGO.GetInitialized<Constraint>().Native.asHinge();

        _backLeftHinge1 = _backLeftHinge1GO.GetInitialized<Constraint>().Native.asHinge();
        _backRightHinge1 = _backRightHinge1GO.GetInitialized<Constraint>().Native.asHinge();

        _backLeftHinge2 = _backLeftHinge2GO.GetInitialized<Constraint>().Native.asHinge();
        _backRightHinge2 = _backRightHinge2GO.GetInitialized<Constraint>().Native.asHinge();

        // Switches off the speed motors on all six wheel hinges at start; SetBrake later
        // re-enables the same native Motor1D and uses it as the brake.
        _frontLeftHingeGO.GetComponent<TargetSpeedController>().Enable = false;
        _frontRightHingeGO.GetComponent<TargetSpeedController>().Enable = false;

        _backLeftHinge1GO.GetComponent<TargetSpeedController>().Enable = false;
        _backRightHinge1GO.GetComponent<TargetSpeedController>().Enable = false;

        _backLeftHinge2GO.GetComponent<TargetSpeedController>().Enable = false;
        _backRightHinge2GO.GetComponent<TargetSpeedController>().Enable = false;

        _powerLine = new PowerLine();
        GetSimulation().add(_powerLine);
        // The engine starts with zero throttle and disabled, and stays off until it is enabled
        // through StartEngine.
        _combustionEngine = new CombustionEngine(_engineParameters);
        _combustionEngine.setThrottle(0);
        _powerLine.add(_combustionEngine);
        _combustionEngine.setEnable(false);

        var shaftBeforeClutch = new agxDriveTrain.Shaft();
        var shaftAfterClutch = new agxDriveTrain.Shaft();
        var shaftAfterGearBox = new agxDriveTrain.Shaft();
        var differential = new Differential();
        // Locking the differential makes its outputs turn together, so both sides of each axle
        // share one speed.
        differential.setLock(true);

        //Engine - 1st shaft - Clutch - 2nd shaft - GearBox - 3rd shaft - Differential
        _combustionEngine.connect(shaftBeforeClutch);
        shaftBeforeClutch.connect(gearBox.clutch);
        gearBox.clutch.connect(shaftAfterClutch);
        shaftAfterClutch.connect(gearBox.gear);
        gearBox.gear.connect(shaftAfterGearBox);
        shaftAfterGearBox.connect(differential);

        // Only the two rear hinge pairs get actuators here, so Initialize gives the front hinges
        // no drive.
        var backLeftActuator = new RotationalActuator(_backLeftHinge1);
        var backRightActuator = new RotationalActuator(_backRightHinge1);

        var backLeftActuator2 = new RotationalActuator(_backLeftHinge2);
        var backRightActuator2 = new RotationalActuator(_backRightHinge2);

        // Must run before the SetBrake calls in Update, which dereference the brake hinge fields
        // it fills.
        InitalizeBrakes();

        // Both rear axles hang off the same differential; only the gears come back into the fields
        // through ref.
        ApplyRearTraction(differential, backRightActuator, backLeftActuator, ref _backRightGear1, _backRightBrakeHinge1,
            ref _backLeftGear1, _backLeftBrakeHinge1);
        ApplyRearTraction(differential, backRightActuator2, backLeftActuator2, ref _backRightGear2, _backRightBrakeHinge2,
            ref _backLeftGear2, _backLeftBrakeHinge2);

        CalculateMass();

        return true;
    }
    
    /// <summary>
    /// The brake hinges are the wheel hinges themselves, so braking holds the wheel joints
    /// directly.
    /// </summary>
    private void InitalizeBrakes()
    {   
        _frontLeftBrakeHinge = _frontLeftHinge;
        _frontRightBrakeHinge = _frontRightHinge;

        _backLeftBrakeHinge1 = _backLeftHinge1;
        _backRightBrakeHinge1 = _backRightHinge1;

        _backLeftBrakeHinge2 = _backLeftHinge2;
        _backRightBrakeHinge2 = _backRightHinge2;
    }
    

    /// <summary>
    /// The hinge parameters are passed by value, so the hinges that createSideDrivetrain makes are
    /// not stored in any field, and the brake fields keep the wheel hinges.
    /// </summary>
    void ApplyRearTraction(Differential differential, RotationalActuator rightActuator, RotationalActuator leftActuator,
        ref Gear rightGear, Hinge rightHinge, ref Gear leftGear, Hinge leftHinge)
    {
        //Diferential - 4th shaft - Right gear - 5th shaft - Right Hinge
        (rightGear, rightHinge) = createSideDrivetrain(differential, rightActuator);

        (leftGear, leftHinge) = createSideDrivetrain(differential, leftActuator);
    }

    void ApplyFrontTraction(Differential differential, RotationalActuator rightActuator, RotationalActuator leftActuator)
    {
        (_rightGear, _frontRightBrakeHinge) = createSideDrivetrain(differential, rightActuator);

        (_leftGear, _frontLeftBrakeHinge) = createSideDrivetrain(differential, leftActuator);
    }

    public override void SetClutch(float clutch)
    {
        // Engages only at exactly 0; any positive input, even 0.01, disengages the clutch fully.
        gearBox.clutch.setEngage(clutch == 0);
    }

    protected override void Update()
    {
        base.Update();

        // Throttle and the reverse block update only while working, but the brakes, parking brake
        // and clutch are applied on every frame.
        if (IsWorking())
        {
            SetThrottle(_XETrottle.NormalizedThrottle);
            isReverseMovementBlocked = gearBox.leverGear == GearboxGears.R && _graderController.IsBladeInFullContact();
        }

        speedValue = GetCurrentSpeed();


        SetBrake(_XEBrakes.NormalizedBrake);
        SetHandBrake(_XEBrakes.ParkingBrake);
        SetClutch(NormalizedClutch);
    }

    void KeyboardInputs()
    {
        if (Input.GetKeyDown(KeyCode.A))
        {
            _enableEngine = !_enableEngine;
            StartEngine(_enableEngine);
        }

        if (Input.GetKeyDown(KeyCode.B))
        {
            frontBrake = !frontBrake;
        }
    }

    public override float GetCurrentSpeed()
    {
        // Converts m/s to km/h and rounds to one decimal. For example, 2.78 m/s gives 10.008,
        // times 10 is 100.08, which rounds to 100, giving 10.0.
        return Mathf.Round(_bodyRigidbody.LinearVelocity.magnitude * 3.6f * 10) / 10f;
    }

    public override bool IsGoingForward()
    {
        // Speed is a magnitude, so this checks automatic mode D and more than 0.1 km/h, not the
        // direction of travel.
        return gearBox.GetAutomaticMode() == GearboxAutomaticGear.D && GetCurrentSpeed() > 0.1f;
    }

    public override void SetThrottle(float throttle)
    {
        _combustionEngine.setThrottle(throttle);
    }

    protected override void CalculateCustomRPM()
    {
        // Scales throttle from 0..1 into _minRPM.._maxRPM while the engine runs, and gives 0
        // otherwise.
        desiredRPM = IsEngineStarted() ? MathUtils.Scale(_XETrottle.NormalizedThrottle, 0f, 1, _minRPM, _maxRPM) : 0f;

        // Eases customRPM toward the target by deltaTime/rpmAnimModifier each frame, so a larger
        // rpmAnimModifier gives a slower needle.
        customRPM = UnityEngine.Mathf.Lerp(customRPM, desiredRPM, Time.deltaTime / rpmAnimModifier);
    }

    /// <summary>
    /// Each brake is a Motor1D set to zero speed; the symmetric force range caps how hard it can
    /// hold the hinge still.
    /// </summary>
    public override void SetBrake(float value)
    {
        float newValue;
        // The parking brake or a blocked reverse holds all four rear hinges at 500000 whatever the
        // value is. The front hinges and brakeValue are left as they were, and the method returns
        // early.
        if (handBrake || isReverseMovementBlocked)
        {
            newValue = 500000;


            _backLeftBrakeHinge1.getMotor1D().setEnable(true);
            _backLeftBrakeHinge1.getMotor1D().setSpeed(0);
            _backLeftBrakeHinge1.getMotor1D().setForceRange(new agx.RangeReal(-newValue, newValue));


            _backRightBrakeHinge1.getMotor1D().setEnable(true);
            _backRightBrakeHinge1.getMotor1D().setSpeed(0);
            _backRightBrakeHinge1.getMotor1D().setForceRange(new agx.RangeReal(-newValue, newValue));


            _backLeftBrakeHinge2.getMotor1D().setEnable(true);
            _backLeftBrakeHinge2.getMotor1D().setSpeed(0);
            _backLeftBrakeHinge2.getMotor1D().setForceRange(new agx.RangeReal(-newValue, newValue));


            _backRightBrakeHinge2.getMotor1D().setEnable(true);
            _backRightBrakeHinge2.getMotor1D().setSpeed(0);
            _backRightBrakeHinge2.getMotor1D().setForceRange(new agx.RangeReal(-newValue, newValue));

            return;
        }

        // Negative engine RPM forces a full brake value of 1.
        if (GetRPMCombustionEngineAGX() < 0)
        {
            value = 1;
        }

        // The value scales up to 250000; for example, 0.4 gives 100000. At 0 the rear motors are
        // disabled.
        newValue = value * 250000 * 1;
        brakeValue = value;

        _backLeftBrakeHinge1.getMotor1D().setEnable(value > 0);
        _backLeftBrakeHinge1.getMotor1D().setSpeed(0);
        _backLeftBrakeHinge1.getMotor1D().setForceRange(new agx.RangeReal(-newValue, newValue));


        _backRightBrakeHinge1.getMotor1D().setEnable(value > 0);
        _backRightBrakeHinge1.getMotor1D().setSpeed(0);
        _backRightBrakeHinge1.getMotor1D().setForceRange(new agx.RangeReal(-newValue, newValue));


        _backLeftBrakeHinge2.getMotor1D().setEnable(value > 0);
        _backLeftBrakeHinge2.getMotor1D().setSpeed(0);
        _backLeftBrakeHinge2.getMotor1D().setForceRange(new agx.RangeReal(-newValue, newValue));


        _backRightBrakeHinge2.getMotor1D().setEnable(value > 0);
        _backRightBrakeHinge2.getMotor1D().setSpeed(0);
        _backRightBrakeHinge2.getMotor1D().setForceRange(new agx.RangeReal(-newValue, newValue));


        // Enabled when frontBrake matches value > 0. frontBrake true with value > 0 brakes at
        // newValue. frontBrake false with value 0 enables the motor with a zero force range, so it
        // applies no force. frontBrake false with value > 0 leaves the motor off.
        _frontLeftBrakeHinge.getMotor1D().setEnable(frontBrake == value > 0);
        _frontLeftBrakeHinge.getMotor1D().setSpeed(0);
        _frontLeftBrakeHinge.getMotor1D().setForceRange(new agx.RangeReal(-newValue, newValue));


        _frontRightBrakeHinge.getMotor1D().setEnable(frontBrake == value > 0);
        _frontRightBrakeHinge.getMotor1D().setSpeed(0);
        _frontRightBrakeHinge.getMotor1D().setForceRange(new agx.RangeReal(-newValue, newValue));
    }

    public void SetFrontBrakes(bool enabler)
    {
        frontBrake = enabler;
    }

    public void SetHandBrake(bool enabler)
    {
        handBrake = enabler;
    }

    public override void SetClutch(bool enabler)
    {
    }
}
