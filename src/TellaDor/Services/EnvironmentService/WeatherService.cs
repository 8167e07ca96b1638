/*
 * Keeps the environment configuration and announces each change through events. The configuration
 * is changed before its events are raised, and every handler receives the same configuration
 * object.
 */
using System;

namespace TellaDor.Services.EnvironmentService
{
    // The weather service: the instructor's modifiers, intensity and wind, told to whoever listens.
    public class WeatherService : IEnvironmentService
    {
        private readonly EnvironmentConfiguration _configuration = new();

        public event ServiceReady OnServiceReady;
        public event Action<IModifierEnvironment> OnModifierEnabled;
        public event Action<IModifierEnvironment> OnModifierDisabled;
        public event Action<IEnvironmentConfiguration> OnEnvConfiguration;
        public event Action<EnvironmentParams.TIntensity, EnvironmentParams.TDirection> OnWindConfiguration;

        public IEnvironmentConfiguration EnvironmentConfig => _configuration;
        public EnvironmentParams.TDirection WindDirection { get; private set; }

        public void Initialize()
        {
            OnServiceReady?.Invoke(this);
        }

        public void EnableModifier(IModifierEnvironment modifier)
        {
            // No duplicate check: enabling the same kind twice leaves two entries in the list.
            _configuration.ModifiersApplied.Add(modifier);
            OnModifierEnabled?.Invoke(modifier);
            OnEnvConfiguration?.Invoke(_configuration);
        }

        public void DisableModifier(IModifierEnvironment modifier)
        {
            // Removes by runtime type, so a fresh instance disables every applied modifier of its
            // class, e.g. new SnowModifier() removes all earlier SnowModifier entries.
            _configuration.ModifiersApplied.RemoveAll(applied => applied.GetType() == modifier.GetType());
            OnModifierDisabled?.Invoke(modifier);
            OnEnvConfiguration?.Invoke(_configuration);
        }

        public void SetIntensity(EnvironmentParams.TIntensity intensity)
        {
            _configuration.CurrentIntensity = intensity;
            OnEnvConfiguration?.Invoke(_configuration);
        }

        public void ConfigureWind(EnvironmentParams.TIntensity intensity, EnvironmentParams.TDirection direction)
        {
            // Only raises the event; intensity and direction are not stored, and WindDirection
            // keeps whatever SetWindDirection last set.
            OnWindConfiguration?.Invoke(intensity, direction);
        }

        public void SetWindDirection(EnvironmentParams.TDirection direction)
        {
            // Stores the direction without raising any event.
            WindDirection = direction;
        }
    }
}
