/*
 * Exposes a bounded SQL dialect to a language host: an id, display name, the .sql extension,
 * completion words, regex highlighting rules, and translation of source text to C. GenerateC
 * parses the whole source with SqlParser, then hands the result to SqlCEmitter. The manual text
 * comes from an embedded resource. The records below describe tokens, stream schemas, variables
 * and statements.
 */
using System.Reflection;
using System.Text;
using LanguageCore;

namespace SqlCore;

public sealed class SqlLanguageCore : ILanguageCore
{
    public string Id => "sql-c11-bounded";
    public string Name => "SQL (bounded CSV/TSV pipeline subset)";
    public IReadOnlyList<string> SourceExtensions => [".sql"];
    public IReadOnlyList<string> CompletionWords => Words;
    public IReadOnlyList<SyntaxHighlightingRule> HighlightingRules => Rules;
    public string GenerateC(string source)
    {
        ArgumentNullException.ThrowIfNull(source);
        // Parsing finishes before emission starts, so the emitter only ever sees a complete
        // program.
        var program = new SqlParser(source).Parse();
        return new SqlCEmitter(program).Generate();
    }

    /// <summary>
    /// The resource name must match the embedded manual exactly; a missing resource throws
    /// InvalidOperationException rather than returning null.
    /// </summary>
    public string GetManualMarkdown()
    {
        using Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("SqlCore.Manual.md")
            ?? throw new InvalidOperationException("The SQL language manual resource is missing.");
        using var reader = new StreamReader(stream, Encoding.UTF8);
        return reader.ReadToEnd();
    }

    /// <summary>
    /// Completion offers phrases such as "END IF" and "GROUP BY", while highlighting matches single
    /// words and also accepts INT, FLOAT and STRING.
    /// </summary>
    private static readonly string[] Words = ["STREAM", "CSV", "TSV", "DECLARE", "SET", "IF", "THEN", "ELSE", "END IF", "WHILE", "DO", "END WHILE", "SELECT", "FROM", "WHERE", "GROUP BY", "HAVING", "ORDER BY", "ASC", "DESC", "LIMIT", "TO", "TABLE", "HEADER", "COUNT", "SUM", "AVG", "MIN", "MAX", "PRINT", "AND", "OR", "NOT", "AS", "INTEGER", "REAL", "TEXT"];
    /// <summary>
    /// The number rule matches "3", "3." and "2.5e-3"; strings may use either quote with backslash
    /// escapes; "--" comments run to the line end.
    /// </summary>
    private static readonly SyntaxHighlightingRule[] Rules = [
        new(@"\b(STREAM|CSV|TSV|HEADER|DECLARE|SET|IF|THEN|ELSE|END|WHILE|DO|SELECT|FROM|WHERE|GROUP|BY|HAVING|ORDER|ASC|DESC|LIMIT|TO|TABLE|PRINT|AND|OR|NOT|AS)\b", SyntaxTokenCategory.Keyword),
        new(@"\b(INTEGER|INT|REAL|FLOAT|TEXT|STRING)\b", SyntaxTokenCategory.Type),
        new(@"\b(COUNT|SUM|AVG|MIN|MAX)\s*(?=\()", SyntaxTokenCategory.Function),
        new(@"\b\d+(?:\.\d*)?(?:[eE][+-]?\d+)?", SyntaxTokenCategory.Number),
        new(@"""(?:\\.|[^""\\])*""|'(?:\\.|[^'\\])*'", SyntaxTokenCategory.String),
        new(@"--.*$", SyntaxTokenCategory.Comment)
    ];
}

sealed record SqlToken(string Text, SqlTokenKind Kind, int Line, int Column);
sealed record SqlField(string Name, string Type, int Index);
sealed record SqlStream(string Name, string Path, string Format, bool HasHeader, IReadOnlyList<SqlField> Fields);
/// <summary>
/// Expressions stay raw token lists here, as in SqlSet and SqlPrint; Initializer defaults to null.
/// </summary>
sealed record SqlVariable(string Name, string Type, IReadOnlyList<SqlToken>? Initializer = null);
abstract record SqlStatement;
sealed record SqlDeclare(SqlVariable Variable) : SqlStatement;
sealed record SqlSet(string Name, IReadOnlyList<SqlToken> Value) : SqlStatement;
sealed record SqlPrint(IReadOnlyList<SqlToken> Value) : SqlStatement;
