/*
 * Tests the grader drive train together with its XE gearbox, brake and throttle components, all
 * taken from a freshly built scene for each test. Drive-train internals are read by member name
 * through Inspector. The brake checks read the Motor1D of named brake hinges: four at the rear and
 * two at the front. After setting a control, the tests step the scene before they read the drive
 * line.
 */
using System.Linq;
using agx;
using agxDriveTrain;
using agxPowerLine;
using AGXUnity;
using UnityEngine;
using VehicleDynamics;
using Xunit;

public class GraderTests
{
    private readonly Scene _scene = Scene.Build();
    private readonly GraderDriveTrain _driveTrain = Scene.Get<GraderDriveTrain>("grader");
    private readonly XEGearBox _gearBox = Scene.Get<XEGearBox>("grader");
    private readonly XEBrakes _brakes = Scene.Get<XEBrakes>("grader");

    private T Field<T>(string name) => (T)Inspector.Get(_driveTrain, name);

    /// <summary>
    /// Returns the motors in the same order as the hinge names given.
    /// </summary>
    private Motor1D[] Motors(params string[] hinges) => hinges.Select(h => Field<Hinge>(h).getMotor1D()).ToArray();

    private Motor1D[] Rear() => Motors("_backLeftBrakeHinge1", "_backRightBrakeHinge1", "_backLeftBrakeHinge2", "_backRightBrakeHinge2");

    private Motor1D[] Front() => Motors("_frontLeftBrakeHinge", "_frontRightBrakeHinge");

    /// <summary>
    /// Throws unless from has exactly one shaft carrying exactly one other unit, so it also asserts
    /// a straight chain with no branching.
    /// </summary>
    private static Unit Next(Unit from) => from.getConnections().Single().getConnections().Single(u => u != from);

    /// <summary>
    /// Only the upper end of the force range is checked.
    /// </summary>
    private static void AssertHolding(Motor1D[] motors, bool enabled, double force)
    {
        Assert.All(motors, m => Assert.Equal(enabled, m.getEnable()));
        Assert.All(motors, m => Assert.Equal(force, m.getForceRange().upper, 0));
    }

    [Fact]
    public void StartBuildsTheDriveLineWithTheEngineOff()
    {
        var engine = Field<CombustionEngine>("_combustionEngine");
        Assert.False(engine.getEnable());
        Assert.Same(_gearBox.clutch, Next(engine));
        // The differential is the one Differential a shaft away from the gearbox gear. It must
        // link back to that gear and to each of the four rear wheel gears.
        var differential = _gearBox.gear.getConnections().SelectMany(s => s.getConnections()).OfType<Differential>().Single();
        Assert.Contains(_gearBox.gear, differential.getConnections().SelectMany(s => s.getConnections()));
        foreach (var gear in new[] { "_backLeftGear1", "_backRightGear1", "_backLeftGear2", "_backRightGear2" })
        {
            Assert.Contains(differential, Field<Gear>(gear).getConnections().SelectMany(s => s.getConnections()));
        }

        var wheels = new[] { "FrontLeftHinge", "FrontRightHinge", "BackLeftHinge1", "BackRightHinge1", "BackLeftHinge2", "BackRightHinge2" };
        // All six wheel-hinge speed controllers start disabled.
        Assert.All(wheels, w => Assert.False(Scene.Get<TargetSpeedController>("grader" + w).Enable));
    }

    [Fact]
    public void EngineStartsAndItsSpeedFollowsThePedal()
    {
        _driveTrain.StartEngine(true);
        Scene.Get<XEThrottle>("grader").NormalizedThrottle = 0.5f;
        _scene.Step(200);
        Assert.True(_driveTrain.IsEngineStarted());
        // Throttle 0.5 gives customRPM 1400 after 200 steps. Stopping the engine sets desiredRPM
        // to 0 after one step.
        Assert.Equal(1400f, Field<float>("customRPM"), 0);

        _driveTrain.StartEngine(false);
        _scene.Step(1);
        Assert.False(_driveTrain.IsEngineStarted());
        Assert.Equal(0f, Field<float>("desiredRPM"));
    }

    [Fact]
    public void EachFrameTheControlsReachTheDriveLine()
    {
        _driveTrain.StartEngine(true);
        Scene.Get<XEThrottle>("grader").NormalizedThrottle = 0.7f;
        // Velocity (2, 0, 0) is 2 m/s, and 2 × 3.6 gives the expected speedValue 7.2.
        Scene.Get<AGXUnity.RigidBody>("graderBody").LinearVelocity = new Vector3(2, 0, 0);
        _gearBox.leverGear = GearboxGears.F1;
        _scene.Step(1);
        Assert.Equal(0.7, Field<CombustionEngine>("_combustionEngine").getThrottle(), 3);
        Assert.True(_gearBox.clutch.getEngage());
        Assert.Equal(7.2f, Field<float>("speedValue"));
        // F1 gives ratio 4 and R gives -4. Clutch pedal 0.3 disengages the clutch, and reverse
        // makes IsGoingForward false.
        Assert.Equal(4, _gearBox.gear.getGearRatio());
        Assert.True(_driveTrain.IsGoingForward());

        _driveTrain.NormalizedClutch = 0.3f;
        _gearBox.leverGear = GearboxGears.R;
        _scene.Step(1);
        Assert.False(_gearBox.clutch.getEngage());
        Assert.Equal(-4, _gearBox.gear.getGearRatio());
        Assert.False(_driveTrain.IsGoingForward());
    }

    [Fact]
    public void BrakePedalHoldsTheRearWheels()
    {
        // Pedal 0.4 enables the four rear motors at 100000. The front motors stay disabled even
        // though their upper limit also reads 100000.
        _brakes.NormalizedBrake = 0.4f;
        _scene.Step(1);
        AssertHolding(Rear(), true, 100000);
        AssertHolding(Front(), false, 100000);
    }

    [Theory]
    [InlineData("parking")]
    [InlineData("reverse")]
    [InlineData("front")]
    public void BrakeBranches(string branch)
    {
        _driveTrain.StartEngine(true);
        // The cases are the parking brake; reverse with the blade in full contact; and the front
        // brakes switched on with the pedal pressed.
        switch (branch)
        {
            case "parking":
                _brakes.ParkingBrake = true;
                break;
            case "reverse":
                _gearBox.leverGear = GearboxGears.R;
                Inspector.Set(Scene.Get<GraderController>("grader"), "bladeInFullContact", true);
                break;
            case "front":
                _driveTrain.SetFrontBrakes(true);
                _brakes.NormalizedBrake = 0.4f;
                break;
        }

        _scene.Step(2);
        if (branch == "front")
        {
            AssertHolding(Front(), true, 100000);
            return;
        }

        // The parking and reverse cases hold the rear at 500000. Clearing both conditions must
        // release the rear motors to zero.
        AssertHolding(Rear(), true, 500000);
        _brakes.ParkingBrake = false;
        Inspector.Set(Scene.Get<GraderController>("grader"), "bladeInFullContact", false);
        _scene.Step(2);
        AssertHolding(Rear(), false, 0);
    }
}
