// Stand-in for the game's Terminal (the console): commands register themselves by name (ConsoleCommand) when the
// terminal initialises (InitTerminal, run from Awake); a typed line runs the command named by its first word with the
// words as arguments (TryRunCommand, stand-in only); AddString prints a line and keeps it in m_history.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public class ConsoleEventArgs
    {
        public Terminal Context;
        public string[] Args;
        public string FullLine;

        public ConsoleEventArgs(string line, Terminal context)
        {
            Context = context;
            FullLine = line;
            Args = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        }
    }

    public class ConsoleCommand
    {
        public string Command;
        public string Description;
        private readonly ConsoleEvent m_action;

        public ConsoleCommand(string command, string description, ConsoleEvent action)
        {
            Command = command.ToLowerInvariant();
            Description = description;
            m_action = action;
            commands[Command] = this;
        }

        public void RunAction(ConsoleEventArgs args) => m_action?.Invoke(args);
    }

    public static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();
    // Stand-in only: every line the console printed, oldest first.
    public readonly List<string> m_history = new List<string>();

    private void Awake()
    {
        InitTerminal();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InitTerminal()
    {
        new ConsoleCommand("help", "Lists the console commands.", args =>
        {
            foreach (ConsoleCommand command in commands.Values) args.Context.AddString(command.Command + " - " + command.Description);
        });
    }

    public void AddString(string text)
    {
        Console.WriteLine(text);
        m_history.Add(text);
    }

    // Stand-in only: runs a line as typed into the console; false (and a note) when no command has its first word.
    public bool TryRunCommand(string line)
    {
        var args = new ConsoleEventArgs(line ?? "", this);
        AddString("> " + args.FullLine);
        if (args.Args.Length == 0) return false;
        if (!commands.TryGetValue(args.Args[0].ToLowerInvariant(), out ConsoleCommand command))
        {
            AddString("Unknown command: " + args.Args[0]);
            return false;
        }
        command.RunAction(args);
        return true;
    }
}
