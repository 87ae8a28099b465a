/*
 * Checks the parts the host shows in an editor: the embedded manual's title line, the highlighting
 * rules and the .sql extension.
 */
using System.Text.RegularExpressions;
using LanguageCore;

namespace SqlCore.Tests;

public class LanguageCoreTests
{
    [Fact]
    public void ManualIsEmbedded()
    {
        Assert.StartsWith("# SQL (bounded CSV/TSV pipeline subset)", Sql.Core.GetManualMarkdown());
    }

    [Fact]
    public void HighlightingRulesMarkEachCategory()
    {
        const string Line = "DECLARE @n REAL = MAX(2.5); PRINT 'it'; -- note";

        var found = Sql.Core.HighlightingRules.SelectMany(rule => Regex.Matches(Line, rule.Pattern, RegexOptions.Multiline).Select(match => (match.Value, rule.Category)));

        // Order matters here: SelectMany yields every match of one rule before the next rule's, so
        // both keywords come first, and no rule may match @n or the semicolons.
        Assert.Equal([("DECLARE", SyntaxTokenCategory.Keyword), ("PRINT", SyntaxTokenCategory.Keyword), ("REAL", SyntaxTokenCategory.Type), ("MAX", SyntaxTokenCategory.Function), ("2.5", SyntaxTokenCategory.Number), ("'it'", SyntaxTokenCategory.String), ("-- note", SyntaxTokenCategory.Comment)], found);
        Assert.Contains(".sql", Sql.Core.SourceExtensions);
    }
}
