using System.Diagnostics;
using LanguageCore;

namespace SqlCore.Tests;

/// <summary>
/// Plays the host: translates through SqlLanguageCore, builds the C with cc and the runtime
/// stand-in, and runs the program in a folder of its own.
/// </summary>
static class Sql
{
    public static readonly ILanguageCore Core = new SqlLanguageCore();
    private static readonly string Runtime = FindRuntime();

    /// <summary>
    /// Runs a script on input (standard input) with the given files beside it; returns what the
    /// program printed, its tabs kept, and its exit code.
    /// </summary>
    public static (string Output, int ExitCode) Run(string script, string input = "", params (string Name, string Text)[] files)
    {
        var folder = Directory.CreateTempSubdirectory("sqlcore-").FullName;
        File.WriteAllText(Path.Combine(folder, "prog.c"), Core.GenerateC(script));
        foreach (var (name, text) in files)
            File.WriteAllText(Path.Combine(folder, name), text);
        var (compiler, _, errors) = Start("cc", folder, "", "-std=c11", "-Wall", "-Werror", "-include", Path.Combine(Runtime, "rb_runtime.h"), "prog.c", Path.Combine(Runtime, "rb_runtime.c"), "-o", "prog");
        Assert.True(compiler == 0, errors);
        var (code, output, _) = Start(Path.Combine(folder, "prog"), folder, input);
        Directory.Delete(folder, true);
        return (output, code);
    }

    /// <summary>Rows of the output, cells split at the tab.</summary>
    public static string[][] Rows(string output) => [.. output.Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(line => line.Split('\t'))];

    public static LanguageDiagnostic Fails(string script) => Assert.Throws<LanguageSyntaxException>(() => Core.GenerateC(script)).Diagnostic;

    private static (int Code, string Output, string Errors) Start(string file, string folder, string input, params string[] arguments)
    {
        var info = new ProcessStartInfo(file, arguments) { WorkingDirectory = folder, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        using var process = Process.Start(info)!;
        var errors = process.StandardError.ReadToEndAsync();
        process.StandardInput.Write(input);
        process.StandardInput.Close();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output, errors.Result);
    }

    private static string FindRuntime()
    {
        for (var folder = new DirectoryInfo(AppContext.BaseDirectory); folder is not null; folder = folder.Parent)
            if (File.Exists(Path.Combine(folder.FullName, "stubs", "runtime", "rb_runtime.c")))
                return Path.Combine(folder.FullName, "stubs", "runtime");
        throw new InvalidOperationException("stubs/runtime not found above the test folder.");
    }
}
