/*
 * Defines the snow-thickness levels and the deformable surface that raises an environment event
 * whenever its thickness is set, with EnvironmentComponents giving other code access to that
 * surface.
 */
using System;
using UnityEngine;

namespace TellaDor.Services.EnvironmentService
{
    public enum ThicknessSnowMode
    {
        None,
        Low,
        Medium,
        High
    }

    /// <summary>
    /// Declares no members; it only marks a class as a source of environment events.
    /// </summary>
    public interface IEnvironmentEvent
    {
    }

    public interface IEnvironmentComponents
    {
        DeformableSurfaceEnvironment DeformableSurfaceEnvironment { get; }
    }

    public class EnvironmentComponents : IEnvironmentComponents
    {
        public EnvironmentComponents(DeformableSurfaceEnvironment deformableSurfaceEnvironment)
        {
            DeformableSurfaceEnvironment = deformableSurfaceEnvironment;
        }

        public DeformableSurfaceEnvironment DeformableSurfaceEnvironment { get; }
    }

    // The deformable ground's snow; a change of its thickness is an environment event.
    public class DeformableSurfaceEnvironment : MonoBehaviour, IEnvironmentEvent
    {
        private ThicknessSnowMode _thicknessSnow;

        public event Action<IEnvironmentEvent, bool> OnEnvEvent;

        public ThicknessSnowMode ThicknessSnowDefault
        {
            get => _thicknessSnow;
            set
            {
                _thicknessSnow = value;
                // Raised on every assignment, even when the value is unchanged; the flag is true
                // for Low, Medium and High and false for None.
                OnEnvEvent?.Invoke(this, value != ThicknessSnowMode.None);
            }
        }
    }
}
