/*
 * Holds an output directory and a repeat count, which defaults to 20.
 */
namespace RalteTor.Edge.Core.Consoles;

public sealed record ConsoleAcceptanceOptions(string OutputDirectory, int Repeats = 20);
