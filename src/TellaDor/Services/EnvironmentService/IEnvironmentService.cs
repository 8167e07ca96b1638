/*
 * Declares the weather service's contract: events for modifiers, configuration and wind, plus the
 * configuration object that holds the applied modifiers and the current intensity.
 */
using System;
using System.Collections.Generic;

namespace TellaDor.Services.EnvironmentService
{
    public static class EnvironmentParams
    {
        public enum TIntensity
        {
            NONE,
            LOW,
            MODERATE,
            HIGH
        }

        public enum TDirection
        {
            NORTH,
            EAST,
            WEST,
            SOUTH
        }
    }

    public interface IEnvironmentService : IService
    {
        event Action<IModifierEnvironment> OnModifierEnabled;
        event Action<IModifierEnvironment> OnModifierDisabled;
        event Action<IEnvironmentConfiguration> OnEnvConfiguration;
        event Action<EnvironmentParams.TIntensity, EnvironmentParams.TDirection> OnWindConfiguration;

        IEnvironmentConfiguration EnvironmentConfig { get; }

        void SetWindDirection(EnvironmentParams.TDirection direction);
    }

    public interface IEnvironmentConfiguration
    {
        List<IModifierEnvironment> ModifiersApplied { get; }
        EnvironmentParams.TIntensity CurrentIntensity { get; }
    }

    public class EnvironmentConfiguration : IEnvironmentConfiguration
    {
        /// <summary>
        /// The property is get-only, but it hands out the same List instance, which WeatherService
        /// adds to and removes from in place.
        /// </summary>
        public List<IModifierEnvironment> ModifiersApplied { get; } = new();
        public EnvironmentParams.TIntensity CurrentIntensity { get; set; }
    }
}
