/*
 * Decides whether the process is a development run from three independent signals: an attached
 * debugger or IDE-set environment variables, a host executable named dotnet, or a base directory
 * inside bin/Debug or bin/Release. The checks short-circuit, so the first match returns true.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace ShowerManager3;

public static class RuntimeEnvironment
{
    public static bool IsDevelopmentRun()
    {
        return IsRunningFromIde() || IsRunningFromDotnetRun() || IsRunningFromBuildOutput();
    }

    private static bool IsRunningFromIde()
    {
        if (Debugger.IsAttached)
        {
            return true;
        }

        return !string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("IDEA_INITIAL_DIRECTORY"))
            || !string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("RIDER_INSTRUMENTATION_RESULTS_PATH"))
            || !string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("VisualStudioVersion"));
    }

    public static bool IsRunningFromDotnetRun()
    {
        // ProcessPath may be null, which gives a null name and so false; both "dotnet" and
        // "dotnet.exe" yield "dotnet".
        var processName = Path.GetFileNameWithoutExtension(Environment.ProcessPath);
        return string.Equals(processName, "dotnet", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsRunningFromBuildOutput()
    {
        var baseDirectory = AppContext.BaseDirectory;
        // Separators on both sides keep folders such as "binaries" or "Debugger" from matching.
        return baseDirectory.Contains($"{Path.DirectorySeparatorChar}bin{Path.DirectorySeparatorChar}Debug{Path.DirectorySeparatorChar}", StringComparison.OrdinalIgnoreCase)
            || baseDirectory.Contains($"{Path.DirectorySeparatorChar}bin{Path.DirectorySeparatorChar}Release{Path.DirectorySeparatorChar}", StringComparison.OrdinalIgnoreCase);
    }
}
