/*
 * Turns each console line into a reflection call on a scene object or service. Main feeds lines to
 * Run until input ends or quit is typed, Run splits the words and reports any exception as one
 * error line, Execute dispatches the command, and Target and Components resolve dotted paths to
 * the object to act on.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

// The operator's and instructor's console: one command a line, read from standard input.
public class Program
{
    private readonly Scene _scene;
    private readonly TextWriter _output;

    public Program(Scene scene, TextWriter output)
    {
        _scene = scene;
        _output = output;
    }

    public static void Main()
    {
        var program = new Program(Scene.Build(), Console.Out);
        Console.WriteLine("scene ready: excavator, grader, pickup, environment");
        string line;
        while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
        {
            program.Run(line);
        }

        program._scene.End();
        Console.WriteLine("exercise ended");
    }

    public void Run(string line)
    {
        var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0)
        {
            return;
        }

        try
        {
            Execute(words[0], words.Skip(1).ToArray());
        }
        catch (Exception e)
        {
            // Methods and property setters run through reflection wrap their exceptions in
            // TargetInvocationException; unwrapping shows the member's own error.
            var cause = e is TargetInvocationException { InnerException: not null } ? e.InnerException : e;
            _output.WriteLine($"error: {cause.GetType().Name}: {cause.Message}");
        }
    }

    private void Execute(string command, string[] args)
    {
        // Each case is chosen by word and argument count; a known word with the wrong count falls
        // to default and prints the usage.
        switch (command)
        {
            case "set" when args.Length == 2:
                Inspector.SetText(Target(args[0], out var member), member, args[1]);
                // Echoes the text as typed, not the value read back after conversion.
                _output.WriteLine($"{args[0]} = {args[1]}");
                break;
            case "call" when args.Length >= 1:
                var result = Inspector.Call(Target(args[0], out var method), method, args.Skip(1).ToArray());
                // Invoke gives null for a void method, so such calls print done.
                _output.WriteLine(result == null ? "done" : $"{result}");
                break;
            case "step" when args.Length <= 1:
                _scene.Step(args.Length == 0 ? 1 : int.Parse(args[0]));
                break;
            case "show" when args.Length == 1:
                var parts = args[0].Split('.');
                // An argument that names a service shows that service; otherwise it must be
                // object.Component, and every component of that class on the object is shown, each
                // under a numbered header when there are several.
                var targets = _scene.Service(args[0]) is { } service ? new[] { service } : Components(parts, parts.Length == 2);
                for (var i = 0; i < targets.Length; i++)
                {
                    if (targets.Length > 1)
                    {
                        _output.WriteLine($"-- {args[0]} #{i + 1}");
                    }

                    foreach (var row in Inspector.Show(targets[i]))
                    {
                        _output.WriteLine(row);
                    }
                }

                break;
            default:
                _output.WriteLine($"error: '{command}' with {args.Length} argument(s) is no command; they are: set TARGET.member VALUE | call TARGET.Method [ARGS...] | step [N] | show TARGET | quit");
                break;
        }
    }

    // TARGET is object.Component or a service by its class name; what follows it is the member.
    private object Target(string path, out string member)
    {
        var parts = path.Split('.');
        var service = _scene.Service(parts[0]);
        if (service != null && parts.Length == 2)
        {
            member = parts[1];
            return service;
        }

        // "grader.XEGearBox.leverGear" splits into object, component and member; any count other
        // than three parts makes Components throw, and only the first matching component is set or
        // called.
        member = parts.Length == 3 ? parts[2] : null;
        return Components(parts, parts.Length == 3)[0];
    }

    private static Component[] Components(string[] parts, bool valid)
    {
        if (!valid)
        {
            throw new ArgumentException($"'{string.Join('.', parts)}' is not object.Component or a service");
        }

        var gameObject = Scene.Find(parts[0]) ?? throw new ArgumentException($"no object {parts[0]}");
        // Matches the exact runtime class name, so a base class name such as BaseVehicleComponent
        // does not find its subclasses.
        var components = gameObject.GetComponents<Component>().Where(c => c.GetType().Name == parts[1]).ToArray();
        return components.Length > 0 ? components : throw new ArgumentException($"{parts[0]} has no component {parts[1]}");
    }
}
