// Stand-in for the ServerDevcommands plugin: command registration, key binds with their `bind`
// command, aliases, multi-commands and ranges. Written from the addon's calls.
using System;
using System.Collections.Generic;
using System.Linq;

namespace ServerDevcommands
{
    public static class Helper
    {
        public static void Command(string name, string description, Action<Terminal.ConsoleEventArgs> action) =>
            new Terminal.ConsoleCommand(name, description, action);
    }

    public static class Aliasing
    {
        /// <summary>
        /// The command as typed; the stand-in keeps no aliases to expand.
        /// </summary>
        public static string Plain(string command) => command;
    }

    public static class MultiCommands
    {
        public static string[] Split(string command) =>
            command.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    }

    public class CommandBind
    {
        public readonly string Key, Command;

        public CommandBind(string key, string command)
        {
            Key = key;
            Command = command;
        }
    }

    public static class BindManager
    {
        private static readonly Dictionary<string, CommandBind> Binds = new();

        public static IEnumerable<CommandBind> GetBestWheelCommands() => Binds.Values.Where(bind => bind.Key == "wheel");

        /// <summary>
        /// Adds `bind KEY COMMAND`, which binds the command to the key (wheel is the mouse
        /// wheel), and `bind KEY`, which removes that key's bind.
        /// </summary>
        public static void AddCommand() => Helper.Command("bind", "bind KEY [COMMAND] - binds a command to a key.", args =>
        {
            if (args.Args.Length < 2)
                throw new InvalidOperationException("Use bind KEY [COMMAND].");
            Binds.Remove(args.Args[1]);
            if (args.Args.Length > 2)
                Binds[args.Args[1]] = new CommandBind(args.Args[1], string.Join(" ", args.Args.Skip(2)));
        });
    }

    public class Range<T>
    {
        public readonly T Min, Max;

        public Range(T value) : this(value, value) { }

        public Range(T min, T max)
        {
            Min = min;
            Max = max;
        }
    }
}
