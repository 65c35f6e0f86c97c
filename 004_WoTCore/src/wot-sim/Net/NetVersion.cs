namespace WarOfTimes.Net;

using System;
using System.Globalization;
using WarOfTimes.Sim;

/// <summary>
/// The game-version exchange, shared by everything which talks to a lobby or a host: a peer
/// announces the build it runs in its connection key, and a mismatch says which build the
/// other side has and which this one has, so neither side has to guess why it was
/// turned away.
/// </summary>
public static class NetVersion
{
    /// <summary>The game's version, for announcing and for words about a mismatch. Empty until the game sets it: a bare library or test speaks without one.</summary>
    public static string Game = "";

    /// <summary>The number in an exchange key, or -1 when there is none.</summary>
    public static int ParseKey(string key, string name)
    {
        if (key == null || key.Length <= name.Length + 1
            || !key.StartsWith(name + "/", StringComparison.Ordinal)) return -1;
        return int.TryParse(key.Substring(name.Length + 1), NumberStyles.None, CultureInfo.InvariantCulture, out int v) ? v : -1;
    }

    /// <summary>A version, as said in a sentence: the game's, when there is one, and the protocol number.</summary>
    public static string Describe(string gameVersion, string protocolName, int protocol) =>
        string.IsNullOrEmpty(gameVersion) ? $"{protocolName} {protocol}" : $"{gameVersion} ({protocolName} {protocol})";

    /// <summary>The turn-away, in the player's words: which build stands in the way, and which side has to update.</summary>
    public static string MismatchText(string what, string protocolName, int theirs, string theirVersion, int yours, string yourVersion)
    {
        string them = Describe(theirVersion, protocolName, theirs), us = Describe(yourVersion, protocolName, yours);
        if (yours >= theirs) return $"different game version: {what} runs an older War of Times, {them}, and your game is {us}. "
            + (what == "this lobby" ? "The lobby needs an update; try again later." : "The host has to update the game.");
        return $"different game version: {what} runs War of Times {them} and your game is older, {us}. Please update the game.";
    }
}
