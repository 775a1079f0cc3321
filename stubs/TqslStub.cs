// Stands in for the TQSL program (tqsl / tqsl.exe): a small script that records its arguments, prints a line and exits with the code the test sets.
namespace HamlogEx.Stubs;

public sealed class TqslStub
{
    private readonly string _argsFile;

    /// <summary>Writes the program into <paramref name="folder"/>.</summary>
    public TqslStub(string folder, int exitCode)
    {
        Directory.CreateDirectory(folder);
        _argsFile = System.IO.Path.Combine(folder, "tqsl-args.txt");
        if (OperatingSystem.IsWindows())
        {
            Path = System.IO.Path.Combine(folder, "tqsl.cmd");
            File.WriteAllText(Path, $"@echo off\r\n(for %%a in (%*) do @echo %%~a) > \"{_argsFile}\"\r\necho TQSL stand-in\r\nexit /b {exitCode}\r\n");
        }
        else
        {
            Path = System.IO.Path.Combine(folder, "tqsl");
            File.WriteAllText(Path, $"#!/bin/sh\nprintf '%s\\n' \"$@\" > '{_argsFile}'\necho 'TQSL stand-in'\nexit {exitCode}\n");
            File.SetUnixFileMode(Path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }
    }

    /// <summary>Path of the program to run.</summary>
    public string Path { get; }

    /// <summary>The arguments of the last run, one per entry.</summary>
    public string[] Arguments => File.ReadAllLines(_argsFile);
}
