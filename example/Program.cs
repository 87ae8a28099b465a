// Plays the host program's part: creates the language core, writes the C for a script to standard
// output, prints diagnostics as FILE:LINE:COLUMN, or prints the manual with --manual.
using LanguageCore;
using SqlCore;

ILanguageCore core = new SqlLanguageCore();
if (args is ["--manual"])
{
    Console.Write(core.GetManualMarkdown());
    return 0;
}
if (args is not [var path])
{
    Console.Error.WriteLine("usage: SqlCore.Example FILE.sql | --manual");
    return 1;
}
try
{
    Console.Write(core.GenerateC(File.ReadAllText(path)));
    return 0;
}
catch (LanguageSyntaxException exception)
{
    var diagnostic = exception.Diagnostic;
    Console.Error.WriteLine($"{path}:{diagnostic.Line}:{diagnostic.Column}: {diagnostic.Severity}: {diagnostic.Message}");
    return 1;
}
