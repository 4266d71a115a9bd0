using System;
using System.Collections.Generic;

namespace PrivoNex.USB.Ports;

/// <summary>
/// Decides which connection data events are ignored: those of the commands named to it.
/// </summary>
public class ConnectionDataFilter
{
    /// <summary>
    /// Names a command whose connection data events are to be ignored.
    /// </summary>
    /// <param name="command">The command, as it starts the line sent (e.g. "V").</param>
    public void Add(string command)
    {
        _Commands.Add(command);
    }

    /// <summary>
    /// Tells if an event belongs to a command named to the filter.
    /// </summary>
    /// <param name="e">The connection data event.</param>
    /// <returns>True if the line sent is a named command, alone or followed by its arguments; otherwise false.</returns>
    public bool ShouldIgnore(ConnectionDataEventArgs e)
    {
        // With nothing sent there is nothing to match a command against, so the event is never
        // ignored.
        if (e.Sent is null) { return (false); }
        foreach (var command in _Commands)
        {
            // Matches the whole line, or the command followed by a space. Naming "V" ignores "V"
            // and "V 12" but not "VER". The match is ordinal and case-sensitive.
            if (e.Sent == command || e.Sent.StartsWith(command + " ", StringComparison.Ordinal))
            {
                return (true);
            }
        }
        return (false);
    }

    /// <summary>
    /// Duplicates are allowed and harmless. Commands are never removed.
    /// </summary>
    private readonly List<string> _Commands = new List<string>();
}
