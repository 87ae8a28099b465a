// Stand-in for the host program's plug-in contract (namespace LanguageCore). The host can't be had,
// so this holds only the members that SqlCore and its example use.
namespace LanguageCore;

/// <summary>
/// A language core as the host loads it: the host picks one by Id, Name or SourceExtensions and
/// asks it for C source, editor support and its manual.
/// </summary>
public interface ILanguageCore
{
    string Id { get; }
    string Name { get; }
    IReadOnlyList<string> SourceExtensions { get; }
    IReadOnlyList<string> CompletionWords { get; }
    IReadOnlyList<SyntaxHighlightingRule> HighlightingRules { get; }
    string GenerateC(string source);
    string GetManualMarkdown();
}

public enum SyntaxTokenCategory { Keyword, Type, Function, Number, String, Comment }

/// <summary>
/// Text that Pattern (a regular expression) matches is shown as Category.
/// </summary>
public sealed record SyntaxHighlightingRule(string Pattern, SyntaxTokenCategory Category);

/// <summary>
/// Line and Column are 1-based; Severity is a word such as "Error".
/// </summary>
public sealed record LanguageDiagnostic(string Message, int Line, int Column, string Severity);

public sealed class LanguageSyntaxException(LanguageDiagnostic diagnostic) : Exception(diagnostic.Message)
{
    public LanguageDiagnostic Diagnostic { get; } = diagnostic;
}
