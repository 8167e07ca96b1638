// Stand-in for AGX Dynamics (namespaces agx, agxPowerLine, agxDriveTrain, agxSDK). It simulates nothing:
// each object keeps what the code sets and gives it back through getters, so a run can be read.
using System.Collections.Generic;
using System.Linq;

namespace agx
{
    /// <summary>
    /// Keeps the three coordinates with no way to read them back, unlike agx.Vec3, whose x(), y()
    /// and z() return them.
    /// </summary>
    public class Vec3
    {
        private readonly double _x;
        private readonly double _y;
        private readonly double _z;

        public Vec3(double x, double y, double z)
        {
            _x = x;
            _y = y;
            _z = z;
        }

        public static Vec3 Z_AXIS() => new(0, 0, 1);
    }

    public class Quat
    {
        private readonly Vec3 _from;
        private readonly Vec3 _to;

        public Quat(Vec3 from, Vec3 to)
        {
            _from = from;
            _to = to;
        }
    }

    public class Frame
    {
        private Quat _localRotate;

        public void setLocalRotate(Quat rotation) => _localRotate = rotation;
    }

    public class RigidBody
    {
    }

    public class RangeReal
    {
        public double lower;
        public double upper;

        public RangeReal(double lower, double upper)
        {
            this.lower = lower;
            this.upper = upper;
        }

        public override string ToString() => $"[{lower}, {upper}]";
    }

    public class Motor1D
    {
        private bool _enable;
        private double _speed;
        private RangeReal _forceRange = new(double.NegativeInfinity, double.PositiveInfinity);

        public void setEnable(bool enable) => _enable = enable;
        public bool getEnable() => _enable;
        public void setSpeed(double speed) => _speed = speed;
        public void setForceRange(RangeReal range) => _forceRange = range;
        public RangeReal getForceRange() => _forceRange;
    }

    public class Constraint
    {
        public Hinge asHinge() => this as Hinge;
    }

    public class Hinge : Constraint
    {
        private readonly RigidBody _body;
        private readonly Frame _frame;
        private readonly Motor1D _motor = new();

        public Hinge(RigidBody body, Frame frame)
        {
            _body = body;
            _frame = frame;
        }

        public Motor1D getMotor1D() => _motor;
    }
}

namespace agxPowerLine
{
    // A unit of the drive line; connections are kept on both sides.
    public class Unit
    {
        private readonly List<Unit> _connections = new();

        public void connect(Unit other)
        {
            _connections.Add(other);
            other._connections.Add(this);
        }

        public void disconnect(Unit other)
        {
            _connections.Remove(other);
            other._connections.Remove(this);
        }

        public void disconnectAll()
        {
            foreach (var other in _connections.ToList())
            {
                disconnect(other);
            }
        }

        public Unit[] getConnections() => _connections.ToArray();
    }

    public class PowerLine
    {
        private readonly List<Unit> _units = new();

        public void add(Unit unit) => _units.Add(unit);
        public void remove(Unit unit) => _units.Remove(unit);
        public bool contains(Unit unit) => _units.Contains(unit);
    }

    public class RotationalActuator : Unit
    {
        private readonly agx.Hinge _hinge;

        public RotationalActuator(agx.Hinge hinge)
        {
            _hinge = hinge;
        }
    }

    public class RotationalDimension
    {
        private readonly agx.RigidBody _body = new();
        private readonly agx.Vec3 _worldDirection = agx.Vec3.Z_AXIS();

        public agx.RigidBody getOrReserveBody() => _body;
        public agx.Vec3 getWorldDirection() => _worldDirection;
    }
}

namespace agxDriveTrain
{
    using agxPowerLine;

    public class CombustionEngineParameters
    {
    }

    public class CombustionEngine : Unit
    {
        private readonly CombustionEngineParameters _parameters;
        private bool _enable = true;
        private double _throttle;

        public CombustionEngine(CombustionEngineParameters parameters)
        {
            _parameters = parameters;
        }

        public void setEnable(bool enable) => _enable = enable;
        public bool getEnable() => _enable;
        public void setThrottle(double throttle) => _throttle = throttle;
        public double getThrottle() => _throttle;
        // Nothing is simulated: the engine never turns.
        public double getRPM() => 0;
    }

    public class Shaft : Unit
    {
        private readonly RotationalDimension _dimension = new();

        public RotationalDimension getRotationalDimension() => _dimension;
    }

    public class Gear : Unit
    {
        private double _gearRatio = 1;

        public void setGearRatio(double ratio) => _gearRatio = ratio;
        public double getGearRatio() => _gearRatio;
    }

    public class Differential : Unit
    {
        private bool _lock;

        public void setLock(bool locked) => _lock = locked;
    }

    public class TorqueConverter : Unit
    {
    }

    public class DryClutch : Unit
    {
        private double _torqueCapacity;
        private double _timeConstant;
        private bool _autoLock;
        private bool _manualMode;
        private bool _lock;
        private bool _engage;

        public void setTorqueCapacity(double capacity) => _torqueCapacity = capacity;
        public void setTimeConstant(double timeConstant) => _timeConstant = timeConstant;
        public void setAutoLock(bool autoLock) => _autoLock = autoLock;
        public void setManualMode(bool manualMode) => _manualMode = manualMode;
        public void setLock(bool locked) => _lock = locked;
        public void setEngage(bool engage) => _engage = engage;
        public bool getEngage() => _engage;
    }
}

namespace agxSDK
{
    public class Simulation
    {
        private readonly List<object> _contents = new();

        /// <summary>
        /// Only records the object in a list and nothing is ever stepped, unlike an AGX simulation,
        /// which simulates what is added to it.
        /// </summary>
        public void add(object item) => _contents.Add(item);
    }
}
