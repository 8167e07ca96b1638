/*
 * Keeps a list of scene subscribers and drives them through the exercise: InitializeScene passes
 * the configuration to each in subscription order, and EndExercise ends and then finalizes them.
 * ContextService stores named values of any type.
 */
using System.Collections.Generic;

namespace TellaDor.Services
{
    public interface IExerciseConfiguration
    {
    }

    public class ExerciseConfiguration : IExerciseConfiguration
    {
    }

    public interface IInitializeInScene
    {
        void InitializeInScene(IExerciseConfiguration exerciseConfiguration);
        void OnExerciseEndInScene();
        void FinalizeInScene();
    }

    public interface IOrchestrator
    {
        void SubscribeInitializeInScene(IInitializeInScene subscriber);
    }

    // Runs the exercise's flow in the scene for every subscriber.
    public class Orchestrator : IOrchestrator
    {
        private readonly List<IInitializeInScene> _subscribers = new();

        public void SubscribeInitializeInScene(IInitializeInScene subscriber)
        {
            // A subscriber added twice is called twice; subscribing from inside one of the loops
            // below throws InvalidOperationException, because the list changes during enumeration.
            _subscribers.Add(subscriber);
        }

        public void InitializeScene(IExerciseConfiguration exerciseConfiguration)
        {
            foreach (var subscriber in _subscribers)
            {
                subscriber.InitializeInScene(exerciseConfiguration);
            }
        }

        public void EndExercise()
        {
            foreach (var subscriber in _subscribers)
            {
                subscriber.OnExerciseEndInScene();
            }

            // A second pass, so every subscriber has handled the exercise end before any is
            // finalized.
            foreach (var subscriber in _subscribers)
            {
                subscriber.FinalizeInScene();
            }
        }
    }

    public interface IContextService
    {
        T GetVariableValue<T>(string name);
    }

    // The exercise's context variables, such as ExerciseType.
    public class ContextService : IContextService
    {
        private readonly Dictionary<string, object> _variables = new();

        public void SetVariableValue(string name, object value)
        {
            _variables[name] = value;
        }

        public T GetVariableValue<T>(string name)
        {
            // A missing name throws KeyNotFoundException; value types must be read back as the
            // exact stored type, so an int stored as 3 cannot be read as long.
            return (T)_variables[name];
        }
    }
}
