/*
 * Starts the built programs from the tests' output folder under Mono, as stubs/start does, each
 * with its own environment for the stand-ins' device files. The tests run one at a time, since
 * the launcher stand-in and the X server's focus are shared by the whole machine.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

internal static class Programs
{
    internal static readonly string Folder = AppDomain.CurrentDomain.BaseDirectory;

    internal static string NewFolder()
    {
        string folder = Path.Combine(Path.GetTempPath(), "steamed-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    /// <summary>environment holds NAME=value pairs.</summary>
    internal static Process Start(string program, string arguments, params string[] environment)
    {
        var start = new ProcessStartInfo("mono", "\"" + Path.Combine(Folder, program + ".exe") + "\" " + arguments)
        {
            UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true
        };
        foreach (string pair in environment)
            start.EnvironmentVariables[pair.Substring(0, pair.IndexOf('='))] = pair.Substring(pair.IndexOf('=') + 1);
        return Process.Start(start);
    }

    internal static (int Code, string Output, string Error) Run(string program, string arguments, string input, params string[] environment)
    {
        using (Process process = Start(program, arguments, environment))
        {
            var error = process.StandardError.ReadToEndAsync();
            process.StandardInput.Write(input);
            process.StandardInput.Close();
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return (process.ExitCode, output, error.Result);
        }
    }
}
