/*
 * Each class is one kind of surface or weather modifier with no members of its own; WeatherService
 * tells them apart only by runtime type.
 */
namespace TellaDor.Services.EnvironmentService
{
    public interface IModifierEnvironment
    {
    }

    public class DegradedAsphaltModifier : IModifierEnvironment
    {
    }

    public class IcyAdherentModifier : IModifierEnvironment
    {
    }

    public class IcyModifier : IModifierEnvironment
    {
    }

    public class OilModifier : IModifierEnvironment
    {
    }

    public class SnowModifier : IModifierEnvironment
    {
    }

    public class AquaplaningModifier : IModifierEnvironment
    {
    }

    public class HailModifier : IModifierEnvironment
    {
    }

    public class RainyModifier : IModifierEnvironment
    {
    }
}
