/*
 * Turns a SQL-like script into a SqlProgram holding at most one input stream, the declared
 * variables and a statement tree. Lex cuts the source into tokens that end in an End sentinel.
 * Parse then walks them with a cursor, dispatching on keywords to recursive-descent methods for
 * STREAM, DECLARE, SET, PRINT, IF, WHILE and SELECT. Expressions and predicates are kept as raw
 * token lists, cut at top-level delimiters, rather than as trees. Checks that need the whole
 * script (the SELECT's stream, GROUP BY fields and aggregate fields) run after every statement is
 * read, so STREAM may appear before or after the queries.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using LanguageCore;

namespace SqlCore;

/// <summary>
/// Parse state lives in fields, and Parse reads the token list from its start; the stream and
/// variables it collects are the ones placed in the returned program.
/// </summary>
internal sealed class SqlParser
{
    /// <summary>
    /// The lexed tokens always end with exactly one End token, and Advance never moves past it, so
    /// any loop that reaches the end keeps seeing End instead of running off the list.
    /// </summary>
    private readonly IReadOnlyList<SqlToken> _tokens;
    /// <summary>
    /// Holds every DECLARE in the script in source order, including those nested in IF and WHILE
    /// blocks. SET and duplicate checks look names up here case-insensitively.
    /// </summary>
    private readonly List<SqlVariable> _variables = [];
    /// <summary>
    /// Null until a STREAM declaration is read; a second declaration fails.
    /// </summary>
    private SqlStream? _stream;
    /// <summary>
    /// Index of Current in _tokens, kept between 0 and the index of the End token.
    /// </summary>
    private int _position;

    /// <summary>
    /// Lexing runs here, so an unterminated string or a stray character throws from the
    /// constructor, before Parse is ever called.
    /// </summary>
    public SqlParser(string source) => _tokens = Lex(source);

    /// <summary>
    /// STREAM declarations go into _stream instead of the statement list. Every SELECT, including
    /// those inside IF and WHILE bodies, is then checked against the declared schema.
    /// </summary>
    public SqlProgram Parse()
    {
        var statements = new List<SqlStatement>();
        while (Current.Kind is not SqlTokenKind.End)
        {
            // Stray semicolons between statements are skipped, so ';;' or a ';' after END IF
            // parses as nothing.
            if (Is(";")) { Advance(); continue; }
            if (IsWord("STREAM")) ParseStream();
            else statements.Add(ParseStatement());
        }
        // Flatten reaches SELECTs nested at any depth of IF and WHILE, so a query inside a loop
        // gets the same checks as one at top level.
        foreach (var statement in Flatten(statements))
            if (statement is SqlSelect select)
            {
                // This one check covers both a script with no STREAM and a FROM name that differs
                // from the declared stream. Because Fail never returns, _stream is non-null below.
                if (_stream is null || !select.StreamName.Equals(_stream.Name, StringComparison.OrdinalIgnoreCase))
                    Fail($"Unknown input stream '{select.StreamName}'.", select.StreamToken);
                // GroupTokens runs parallel to GroupBy, so the error points at the unknown name
                // itself.
                for (var groupIndex = 0; groupIndex < select.GroupBy.Count; groupIndex++)
                    if (!_stream.Fields.Any(field => field.Name.Equals(select.GroupBy[groupIndex], StringComparison.OrdinalIgnoreCase)))
                        Fail($"Unknown GROUP BY field '{select.GroupBy[groupIndex]}'.", select.GroupTokens[groupIndex]);
                // COUNT(*) and numeric-literal arguments such as COUNT(1) are skipped, since they
                // name no field.
                foreach (var item in select.Projection.Where(item => item.Aggregate is not null && !item.IsStar && item.Tokens[2].Kind is not SqlTokenKind.Number))
                {
                    // Tokens[2] is the argument, because aggregates are only recognised as exactly
                    // four tokens: name, '(', argument, ')'.
                    var field = _stream.Fields.FirstOrDefault(value => value.Name.Equals(item.Argument, StringComparison.OrdinalIgnoreCase));
                    if (field is null) Fail($"Unknown aggregate field '{item.Argument}'.", item.Tokens[2]);
                    // Field types are already normalised, so a field declared STRING is rejected
                    // here too; COUNT accepts a field of any type.
                    if (item.Aggregate is not "COUNT" && field.Type == "TEXT")
                        Fail($"{item.Aggregate} requires a numeric field.", item.Tokens[2]);
                }
            }
        // The stream is non-null here if a SELECT checked it; a script with no STREAM and no SELECT
        // reaches this point with a null stream.
        return new(_stream, _variables, statements);
    }

    /// <summary>
    /// Keywords match only identifier tokens, compared case-insensitively.
    /// </summary>
    private SqlStatement ParseStatement()
    {
        if (IsWord("DECLARE")) return ParseDeclare();
        if (IsWord("SET")) return ParseSet();
        if (IsWord("PRINT")) return ParsePrint();
        if (IsWord("IF")) return ParseIf();
        if (IsWord("WHILE")) return ParseWhile();
        if (IsWord("SELECT")) return ParseSelect();
        Fail("Expected STREAM, DECLARE, SET, IF, WHILE, SELECT, or PRINT.", Current);
        // C# requires this path to return or throw, and DoesNotReturn on Fail only guides nullable
        // analysis, so this throw is reached only if Fail returned.
        throw new InvalidOperationException("The SQL parser failed to report an unsupported statement.");
    }

    /// <summary>
    /// Two orders are accepted: STREAM name (fields) FROM 'path' FORMAT f [HEADER]; and STREAM name
    /// FROM STDIN FORMAT f [HEADER] (fields);. In the second order only the bare word STDIN is
    /// allowed as the source.
    /// </summary>
    private void ParseStream()
    {
        var start = Take();
        if (_stream is not null) Fail("Only one STREAM declaration is supported.", start);
        var name = ReadIdentifier("Expected stream name.").Text;
        // Source stays empty for standard input. In the schema-first form the source is any quoted
        // string, and a quoted 'STDIN' stands for standard input there.
        var source = string.Empty; string format; bool header;
        IReadOnlyList<SqlField> fields;
        if (Is("("))
        {
            fields = ParseStreamFields();
            ExpectWord("FROM");
            var sourceToken = Take();
            // A bare STDIN identifier fails in this form; standard input has to be written as a
            // quoted string here.
            if (sourceToken.Kind != SqlTokenKind.String) Fail("STREAM FROM requires STDIN or a quoted file path.", sourceToken);
            // For example, the token 'data''s.csv' becomes data's.csv.
            source = Unquote(sourceToken.Text);
            if (source.Equals("STDIN", StringComparison.OrdinalIgnoreCase)) source = string.Empty;
            // HEADER is consumed only when present; the format is checked once both forms rejoin
            // below.
            ExpectWord("FORMAT"); format = ReadIdentifier("Expected CSV or TSV format.").Text.ToUpperInvariant(); header = IsWord("HEADER");
            if (header) Advance();
        }
        else
        {
            ExpectWord("FROM");
            var sourceToken = ReadIdentifier("Expected STDIN after STREAM FROM.");
            if (!sourceToken.Text.Equals("STDIN", StringComparison.OrdinalIgnoreCase)) Fail("STREAM source must be STDIN.", sourceToken);
            ExpectWord("FORMAT"); format = ReadIdentifier("Expected CSV or TSV format.").Text.ToUpperInvariant(); header = IsWord("HEADER");
            if (header) Advance();
            fields = ParseStreamFields();
        }
        // The format was upper-cased on read, so csv or Tsv also pass.
        if (format is not ("CSV" or "TSV")) Fail("Stream format must be CSV or TSV.", Previous);
        Expect(";");
        _stream = new(name, source, format, header, fields);
    }

    /// <summary>
    /// Reads 'name type' pairs separated by commas until ')'. Ordinal is the zero-based position in
    /// the declaration, so (id INT, name TEXT) gives id 0 and name 1. Because ')' is checked again
    /// after each comma, a trailing comma before ')' is accepted.
    /// </summary>
    private IReadOnlyList<SqlField> ParseStreamFields()
    {
        Expect("(");
        var fields = new List<SqlField>();
        while (!Is(")"))
        {
            // At End this call fails, since End is not an identifier, so an unclosed list cannot
            // loop forever.
            var field = ReadIdentifier("Expected a field name in STREAM schema.");
            var type = ReadIdentifier("Expected field type INTEGER, REAL, or TEXT.").Text.ToUpperInvariant();
            if (type is not ("INTEGER" or "INT" or "REAL" or "FLOAT" or "TEXT" or "STRING")) Fail("Field type must be INTEGER, REAL, or TEXT.", Previous);
            // Names must be unique case-insensitively, so Id and ID clash.
            if (fields.Any(existing => existing.Name.Equals(field.Text, StringComparison.OrdinalIgnoreCase))) Fail($"Duplicate field '{field.Text}'.", field);
            // NormalizeType maps INT to INTEGER, FLOAT to REAL and STRING to TEXT.
            fields.Add(new(field.Text, NormalizeType(type), fields.Count));
            if (!Is(")")) Expect(",");
        }
        // Only an empty '()' reaches this point with no fields.
        if (fields.Count == 0) Fail("STREAM requires at least one field.", Current);
        Expect(")");
        return fields;
    }

    /// <summary>
    /// The variable is registered at parse time wherever the DECLARE sits, so names are unique
    /// across the whole script, even across separate IF branches.
    /// </summary>
    private SqlStatement ParseDeclare()
    {
        Advance();
        var name = ReadIdentifier("Expected variable name after DECLARE.");
        // The lexer allows '@' only as an identifier's first character, so dropping one leading
        // character removes it completely; @x and x name the same variable.
        if (name.Text.StartsWith('@')) name = name with { Text = name.Text[1..] };
        var type = ReadIdentifier("Expected variable type.").Text.ToUpperInvariant();
        if (type is not ("INTEGER" or "INT" or "REAL" or "FLOAT" or "TEXT" or "STRING")) Fail("Variable type must be INTEGER, REAL, or TEXT.", Previous);
        if (_variables.Any(value => value.Name.Equals(name.Text, StringComparison.OrdinalIgnoreCase))) Fail($"Variable '{name.Text}' is already declared.", name);
        IReadOnlyList<SqlToken>? initializer = null;
        // The initializer is the raw token list up to the first ';' outside parentheses. An empty
        // one, as in DECLARE @x INT = ;, fails.
        if (Is("=")) { Advance(); initializer = ReadExpression(";"); if (initializer.Count == 0) Fail("DECLARE initializer requires an expression.", Current); }
        Expect(";");
        var variable = new SqlVariable(name.Text, NormalizeType(type), initializer);
        _variables.Add(variable);
        return new SqlDeclare(variable);
    }

    private SqlStatement ParseSet()
    {
        Advance();
        var name = ReadIdentifier("Expected variable name after SET.");
        // The name must already be registered, so a SET placed in the text before its DECLARE
        // fails.
        var text = name.Text.TrimStart('@');
        if (!_variables.Any(value => value.Name.Equals(text, StringComparison.OrdinalIgnoreCase))) Fail($"Variable '{text}' is not declared.", name);
        Expect("=");
        var expression = ReadExpression(";");
        Expect(";");
        return new SqlSet(text, expression);
    }

    private SqlStatement ParsePrint()
    {
        Advance();
        var expression = ReadExpression(";");
        if (expression.Count == 0) Fail("PRINT requires an expression.", Previous);
        Expect(";");
        return new SqlPrint(expression);
    }

    /// <summary>
    /// The form is IF cond THEN stmts [ELSE stmts] END IF [;]. A nested IF or WHILE consumes its
    /// own END inside ParseStatement, so this block stops only at its own ELSE or END.
    /// </summary>
    private SqlStatement ParseIf()
    {
        Advance();
        // The condition runs up to the first THEN outside parentheses and must contain at least
        // one token.
        var condition = ReadUntilWord("THEN");
        if (condition.Count == 0) Fail("IF requires a condition.", Previous);
        ExpectWord("THEN");
        var yes = ParseBlockUntil("ELSE", "END");
        var no = new List<SqlStatement>();
        if (IsWord("ELSE")) { Advance(); no = ParseBlockUntil("END"); }
        ExpectWord("END");
        ExpectWord("IF");
        // The trailing semicolon is optional here; the callers' loops would also skip it.
        if (Is(";")) Advance();
        return new SqlIf(condition, yes, no);
    }

    /// <summary>
    /// The form is WHILE cond DO stmts END WHILE [;], and nesting works as it does for IF.
    /// </summary>
    private SqlStatement ParseWhile()
    {
        Advance();
        var condition = ReadUntilWord("DO");
        if (condition.Count == 0) Fail("WHILE requires a condition.", Previous);
        ExpectWord("DO");
        var body = ParseBlockUntil("END");
        ExpectWord("END");
        ExpectWord("WHILE");
        if (Is(";")) Advance();
        return new SqlWhile(condition, body);
    }

    /// <summary>
    /// Stops before the first stop word that is an identifier, leaving it for the caller to
    /// consume. Reaching End fails with a message such as "Expected ELSE or END to close control
    /// block."
    /// </summary>
    private List<SqlStatement> ParseBlockUntil(params string[] stopWords)
    {
        var result = new List<SqlStatement>();
        while (Current.Kind is not SqlTokenKind.End && !stopWords.Any(IsWord))
        {
            if (Is(";")) { Advance(); continue; }
            result.Add(ParseStatement());
        }
        if (Current.Kind is SqlTokenKind.End) Fail($"Expected {string.Join(" or ", stopWords)} to close control block.", Current);
        return result;
    }

    /// <summary>
    /// The grammar is SELECT items FROM name [WHERE] [GROUP BY] [HAVING] [ORDER BY] [LIMIT] [TO];.
    /// Each clause is optional but must come in this order: an out-of-order clause is left
    /// unconsumed, and Expect(";") then fails on it.
    /// </summary>
    private SqlStatement ParseSelect()
    {
        Advance();
        var projections = new List<SqlProjection>();
        while (true)
        {
            // Each item ends at a top-level ',' or FROM, so a comma inside parentheses, as in f(a,
            // b), stays within one item.
            var tokens = ReadUntilTopLevel(",", "FROM");
            if (tokens.Count == 0) Fail("SELECT requires at least one projection.", Current);
            string? itemAlias = null;
            // Only the first AS counts, and it must be the second-last token. In 'amount AS total'
            // the tokens are cut to 'amount' and the alias becomes total.
            var aliasIndex = FindWord(tokens, "AS");
            if (aliasIndex >= 0)
            {
                if (aliasIndex != tokens.Count - 2 || tokens[^1].Kind != SqlTokenKind.Identifier) Fail("AS must be followed by one projection alias.", tokens[aliasIndex]);
                itemAlias = tokens[^1].Text;
                tokens = tokens.Take(aliasIndex).ToList();
            }
            projections.Add(ParseProjection(tokens, itemAlias));
            if (!Is(",")) break;
            Advance();
        }

        ExpectWord("FROM");
        var streamToken = ReadIdentifier("Expected input stream name after FROM.");
        var streamName = streamToken.Text;
        IReadOnlyList<SqlToken> predicate = [];
        var group = new List<string>();
        var groupTokens = new List<SqlToken>();
        IReadOnlyList<SqlToken> having = [];
        string? order = null;
        var descending = false;
        int? limit = null;
        // Output defaults to TABLE with a header row unless a TO clause changes it.
        var output = "TABLE";
        var header = true;

        if (IsWord("WHERE"))
        {
            Advance();
            // WHERE and HAVING are kept as raw tokens, ending before the next clause keyword or
            // ';' outside parentheses.
            predicate = ReadUntilClause("GROUP", "HAVING", "ORDER", "LIMIT", "TO");
        }
        if (IsWord("GROUP"))
        {
            Advance();
            ExpectWord("BY");
            while (true)
            {
                // Only plain field names are accepted, as in GROUP BY region, city; their tokens
                // are kept so that Parse can report error positions.
                var field = ReadIdentifier("GROUP BY requires field names.");
                group.Add(field.Text);
                groupTokens.Add(field);
                if (!Is(",")) break;
                Advance();
            }
        }
        if (IsWord("HAVING"))
        {
            Advance();
            having = ReadUntilClause("ORDER", "LIMIT", "TO");
        }
        if (IsWord("ORDER"))
        {
            Advance();
            ExpectWord("BY");
            // Takes a single identifier, optionally followed by ASC or DESC; the order is
            // ascending by default.
            order = ReadIdentifier("ORDER BY requires a projection name or field.").Text;
            if (IsWord("ASC")) Advance();
            else if (IsWord("DESC")) { Advance(); descending = true; }
        }
        if (IsWord("LIMIT"))
        {
            Advance();
            var limitToken = Take();
            var parsed = 0;
            // NumberStyles.None rejects signs, decimal points and whitespace. So '10.5', which
            // lexes as one number, fails here, as does any value above int.MaxValue.
            if (limitToken.Kind is not SqlTokenKind.Number || !int.TryParse(limitToken.Text, NumberStyles.None, CultureInfo.InvariantCulture, out parsed) || parsed < 0)
                Fail("LIMIT must be a non-negative integer literal.", limitToken);
            limit = parsed;
        }
        // Accepts either TO STDOUT FORMAT f [HEADER] or the short TO f. In the STDOUT form header
        // becomes false unless HEADER follows; the short form keeps the default of true.
        if (IsWord("TO"))
        {
            Advance();
            if (IsWord("STDOUT"))
            {
                Advance();
                ExpectWord("FORMAT");
                output = ReadIdentifier("Expected CSV, TSV, or TABLE output.").Text.ToUpperInvariant();
                header = IsWord("HEADER");
                if (header) Advance();
            }
            else
            {
                output = ReadIdentifier("Expected STDOUT or CSV, TSV, or TABLE output.").Text.ToUpperInvariant();
            }
            if (output is not ("CSV" or "TSV" or "TABLE")) Fail("Output format must be CSV, TSV, or TABLE.", Previous);
        }
        Expect(";");
        // These checks run after the ';' has been consumed, so Previous, the position they report,
        // is that semicolon.
        if (group.Count > 4) Fail("GROUP BY supports up to four fields.", Previous);
        // A non-aggregate item passes only if its token text, joined without spaces, equals a
        // GROUP BY name. So region passes, but region + 1 (joined as region+1) does not.
        if (group.Count > 0 && projections.Any(item => item.Aggregate is null && !group.Any(value => value.Equals(item.Expression, StringComparison.OrdinalIgnoreCase))))
            Fail("Every non-aggregate projection in a grouped query must appear in GROUP BY.", Previous);
        if (group.Count is 0 && projections.Any(item => item.Aggregate is not null) && projections.Any(item => item.Aggregate is null))
            Fail("A non-grouped aggregate query cannot mix aggregate and non-aggregate projections.", Previous);
        if (group.Count > 0 && !projections.Any(item => item.Aggregate is not null))
            Fail("GROUP BY requires at least one aggregate projection.", Previous);
        if (having.Count > 0 && !projections.Any(item => item.Aggregate is not null))
            Fail("HAVING requires an aggregate projection.", Previous);
        // ORDER BY holds one identifier, so it can match an alias such as count_a or a plain field
        // item such as region, but never an expression like SUM(amount).
        if (order is not null && !projections.Any(item => item.Alias.Equals(order, StringComparison.OrdinalIgnoreCase) || item.Expression.Equals(order, StringComparison.OrdinalIgnoreCase)))
            Fail("ORDER BY must name a selected projection or alias.", Previous);
        return new SqlSelect(streamName, streamToken, projections, predicate, group, groupTokens, having, order, descending, limit, output, header);
    }

    /// <summary>
    /// An aggregate is recognised only as exactly four tokens, NAME ( arg ), using one of the five
    /// names. Anything else, such as UPPER(name) or SUM(a+b), becomes a plain projection.
    /// </summary>
    private SqlProjection ParseProjection(IReadOnlyList<SqlToken> expression, string? alias)
    {
        if (expression.Count == 4 && expression[0].Kind == SqlTokenKind.Identifier && expression[1].Text == "(" && expression[3].Text == ")")
        {
            var aggregate = expression[0].Text.ToUpperInvariant();
            if (aggregate is "COUNT" or "SUM" or "AVG" or "MIN" or "MAX")
            {
                var star = expression[2].Text == "*";
                if (star && aggregate != "COUNT") Fail($"Only COUNT accepts '*'.", expression[2]);
                var argument = star ? "*" : expression[2].Text;
                if (!star && expression[2].Kind is not (SqlTokenKind.Identifier or SqlTokenKind.Number)) Fail("Aggregate arguments are a field name or numeric literal in this subset.", expression[2]);
                // The expression text is the tokens joined without spaces. The default alias is
                // the lower-cased name, '_' and the argument with '*' turned into 'a', so COUNT(*)
                // gives count_a and SUM(Amount) gives sum_Amount.
                return new(string.Concat(expression.Select(token => token.Text)), alias ?? $"{aggregate.ToLowerInvariant()}_{argument.Replace('*', 'a')}", aggregate, argument, star, expression);
            }
        }
        var source = string.Concat(expression.Select(token => token.Text));
        // Without AS, a single token names itself minus '@', so @total gives total. Longer
        // expressions are named after the first token's position, so a first token at row 3,
        // column 8 gives column3_8.
        var name = alias ?? (expression.Count == 1 ? expression[0].Text.TrimStart('@') : $"column{expression[0].Line}_{expression[0].Column}");
        return new(source, name, null, null, false, expression);
    }

    private IReadOnlyList<SqlToken> ReadExpression(string ending) => ReadUntilTopLevel(ending);
    /// <summary>
    /// Collects tokens up to the first identifier equal to word outside parentheses and leaves that
    /// word unconsumed; reaching End fails with "Expected word."
    /// </summary>
    private IReadOnlyList<SqlToken> ReadUntilWord(string word)
    {
        var tokens = new List<SqlToken>();
        var depth = 0;
        while (Current.Kind != SqlTokenKind.End)
        {
            if (depth == 0 && IsWord(word)) break;
            var token = Take();
            if (token.Text == "(") depth++;
            if (token.Text == ")") depth--;
            tokens.Add(token);
        }
        if (Current.Kind == SqlTokenKind.End) Fail($"Expected {word}.", Current);
        return tokens;
    }

    /// <summary>
    /// Works like ReadUntilWord but also stops at ';' and does not fail at End; an unterminated
    /// clause is caught later by the caller's Expect(";").
    /// </summary>
    private IReadOnlyList<SqlToken> ReadUntilClause(params string[] clauses)
    {
        var tokens = new List<SqlToken>();
        var depth = 0;
        while (Current.Kind != SqlTokenKind.End)
        {
            if (depth == 0 && (clauses.Any(IsWord) || Is(";"))) break;
            var token = Take();
            if (token.Text == "(") depth++;
            if (token.Text == ")") depth--;
            tokens.Add(token);
        }
        return tokens;
    }

    /// <summary>
    /// Stops at a top-level token whose text matches any ending, case-insensitively. A ')' with no
    /// matching '(' fails at once, and an unclosed '(' fails at End. For 'f(a, b), c' the first
    /// call returns f ( a , b ) and leaves the ',' as Current.
    /// </summary>
    private List<SqlToken> ReadUntilTopLevel(params string[] endings)
    {
        var tokens = new List<SqlToken>();
        var depth = 0;
        while (Current.Kind != SqlTokenKind.End)
        {
            if (depth == 0 && (endings.Contains(Current.Text, StringComparer.OrdinalIgnoreCase) || endings.Any(IsWord))) break;
            var token = Take();
            if (token.Text == "(") depth++;
            if (token.Text == ")") depth--;
            if (depth < 0) Fail("Unexpected closing parenthesis.", token);
            tokens.Add(token);
        }
        if (depth != 0) Fail("Unclosed expression parenthesis.", Previous);
        return tokens;
    }

    /// <summary>
    /// Keywords are identifiers too, so a keyword is accepted wherever a name is read.
    /// </summary>
    private SqlToken ReadIdentifier(string message)
    {
        if (Current.Kind is not SqlTokenKind.Identifier) Fail(message, Current);
        return Take();
    }

    private void ExpectWord(string word)
    {
        if (!IsWord(word)) Fail($"Expected {word}.", Current);
        Advance();
    }
    private void Expect(string token)
    {
        if (!Is(token)) Fail($"Expected '{token}'.", Current);
        Advance();
    }
    /// <summary>
    /// Is matches the exact text of any token kind, while IsWord matches only identifiers,
    /// case-insensitively. So a quoted 'FROM' never acts as a keyword.
    /// </summary>
    private bool Is(string text) => Current.Text.Equals(text, StringComparison.Ordinal);
    private bool IsWord(string text) => Current.Kind is SqlTokenKind.Identifier && Current.Text.Equals(text, StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Returns the index of the first matching identifier, or -1 when there is none.
    /// </summary>
    private static int FindWord(IReadOnlyList<SqlToken> tokens, string word) => tokens.ToList().FindIndex(token => token.Kind is SqlTokenKind.Identifier && token.Text.Equals(word, StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// Clamps at the last token, End, so Take at the end of input keeps returning End.
    /// </summary>
    private void Advance() { if (_position < _tokens.Count - 1) _position++; }
    private SqlToken Take() { var token = Current; Advance(); return token; }
    private SqlToken Current => _tokens[_position];
    /// <summary>
    /// At position 0 this returns the first token instead of indexing below zero.
    /// </summary>
    private SqlToken Previous => _tokens[Math.Max(0, _position - 1)];

    /// <summary>
    /// Every spelling other than those of INTEGER and REAL maps to TEXT; callers check the name
    /// against the allowed list first.
    /// </summary>
    private static string NormalizeType(string type) => type.ToUpperInvariant() switch
    {
        "INT" or "INTEGER" => "INTEGER",
        "FLOAT" or "REAL" => "REAL",
        _ => "TEXT"
    };
    /// <summary>
    /// Strips the outer quote characters, which lexed string tokens always include, and turns each
    /// doubled single quote into one; for example 'it''s' becomes it's.
    /// </summary>
    private static string Unquote(string value) => value[1..^1].Replace("''", "'");
    /// <summary>
    /// Replaces each IF and WHILE with the statements nested in its branches or body, at any depth,
    /// and yields the results lazily.
    /// </summary>
    private static IEnumerable<SqlStatement> Flatten(IEnumerable<SqlStatement> statements) => statements.SelectMany(statement => statement switch
    {
        SqlIf item => Flatten(item.Yes).Concat(Flatten(item.No)),
        SqlWhile item => Flatten(item.Body),
        _ => [statement]
    });

    /// <summary>
    /// Marked DoesNotReturn so that nullable analysis in callers treats a value as checked after a
    /// Fail guard.
    /// </summary>
    [DoesNotReturn]
    private static void Fail(string message, SqlToken token) => throw new LanguageSyntaxException(new(message, token.Line, token.Column, "Error"));

    /// <summary>
    /// Scans the source once, recording the 1-based line and column where each token starts. Every
    /// character, including a tab, advances the column by one, and a newline resets it.
    /// </summary>
    private static IReadOnlyList<SqlToken> Lex(string source)
    {
        var tokens = new List<SqlToken>();
        var position = 0;
        var line = 1;
        var column = 1;
        while (position < source.Length)
        {
            var current = source[position];
            if (char.IsWhiteSpace(current)) { if (current == '\n') { position++; line++; column = 1; } else { position++; column++; } continue; }
            // '--' starts a comment that runs to the end of the line. The newline itself is left
            // for the whitespace branch, so the line count stays correct.
            if (current == '-' && position + 1 < source.Length && source[position + 1] == '-')
            {
                while (position < source.Length && source[position] != '\n') { position++; column++; }
                continue;
            }
            var startPosition = position;
            var startLine = line;
            var startColumn = column;
            // Strings may use either quote character, and that same quote doubled stays inside the
            // string. A newline or the end of text before the closing quote fails at the opening
            // quote's position. The token text keeps both quotes.
            if (current is '\'' or '"')
            {
                var quote = current;
                position++;
                column++;
                var closed = false;
                while (position < source.Length)
                {
                    if (source[position] == quote)
                    {
                        if (position + 1 < source.Length && source[position + 1] == quote) { position += 2; column += 2; continue; }
                        position++;
                        column++;
                        closed = true;
                        break;
                    }
                    if (source[position] == '\n') throw new LanguageSyntaxException(new("Unterminated string literal.", startLine, startColumn, "Error"));
                    position++;
                    column++;
                }
                if (!closed) throw new LanguageSyntaxException(new("Unterminated string literal.", startLine, startColumn, "Error"));
                tokens.Add(new(source[startPosition..position], SqlTokenKind.String, startLine, startColumn));
                continue;
            }
            // '@' is allowed only as the first character, so @x is one identifier but x@y lexes as
            // x followed by @y.
            if (char.IsLetter(current) || current is '_' or '@')
            {
                position++;
                column++;
                while (position < source.Length && (char.IsLetterOrDigit(source[position]) || source[position] == '_')) { position++; column++; }
                tokens.Add(new(source[startPosition..position], SqlTokenKind.Identifier, startLine, startColumn));
                continue;
            }
            // Digits and dots in any mix form one token, so 1.5 and 1.2.3 each lex as a single
            // number; a sign lexes as a separate symbol.
            if (char.IsDigit(current))
            {
                position++;
                column++;
                while (position < source.Length && (char.IsDigit(source[position]) || source[position] == '.')) { position++; column++; }
                tokens.Add(new(source[startPosition..position], SqlTokenKind.Number, startLine, startColumn));
                continue;
            }
            // The length check keeps Substring from reading past the end of the text.
            var symbol = position + 1 < source.Length && source.Substring(position, 2) is "<>" or "!=" or "<=" or ">=" or "==" ? source.Substring(position, 2) : current.ToString();
            position += symbol.Length;
            column += symbol.Length;
            // Symbols are first cut at two characters when they match a listed operator, else one
            // character. Only a one-character symbol is checked against the allowed characters,
            // since every two-character one is a listed operator.
            if (symbol.Length == 1 && !"(),;+-*/%=<>!".Contains(current)) throw new LanguageSyntaxException(new($"Unexpected character '{current}'.", startLine, startColumn, "Error"));
            tokens.Add(new(symbol, SqlTokenKind.Symbol, startLine, startColumn));
        }
        // The End token carries the position just past the last character, so an error reported at
        // End points there.
        tokens.Add(new("<end>", SqlTokenKind.End, line, column));
        return tokens;
    }
}

/// <summary>
/// End appears exactly once, as the sentinel the lexer appends after the last real token.
/// </summary>
internal enum SqlTokenKind { Identifier, Number, String, Symbol, End }
