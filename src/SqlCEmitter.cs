/*
 * Translates a validated SqlProgram into one C source text that reads a delimited stream and runs
 * the program's statements. The constructor gathers every SELECT, including those nested in IF and
 * WHILE bodies, and indexes the variables. Generate then writes, in a fixed order, the includes
 * the program needs, shared C helpers, a row struct and optional comparator per SELECT at file
 * scope, and finally main with the variable declarations and statements. Each SELECT's position in
 * _selects is its name suffix, so the file-scope types and the block emitted later inside main
 * refer to the same C names. Expression turns token lists into C expressions, and all emitters
 * append to the shared _code buffer in call order.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using LanguageCore;

namespace SqlCore;

internal sealed class SqlCEmitter
{
    /// <summary>
    /// Single output buffer shared by every Emit method, so the order of calls fixes the order of
    /// the generated text.
    /// </summary>
    private readonly StringBuilder _code;
    /// <summary>
    /// Every SELECT in program order, depth-first through IF and WHILE bodies; a SELECT's position
    /// in this list is the numeric suffix on all of its generated C names.
    /// </summary>
    private readonly List<SqlSelect> _selects;
    private readonly Dictionary<string, SqlVariable> _variables;
    /// <summary>
    /// Maximum number of result rows, and separately of groups, per SELECT; both arrays are
    /// calloc'd at this size, and the generated program returns 4 when either would overflow.
    /// </summary>
    private const int Capacity = 4096;
    /// <summary>
    /// Byte size of every C text buffer: TEXT fields, TEXT variables, result cells and group keys.
    /// snprintf truncates longer values to 255 characters plus the terminator.
    /// </summary>
    private const int FieldWidth = 256;
    private readonly SqlProgram _program;

    public SqlCEmitter(SqlProgram program)
    {
        _program = program;
        _code = new StringBuilder();
        // Materialized once so indices, and therefore suffixes, stay fixed for the emitter's
        // lifetime.
        _selects = GetSelects(_program.Statements).ToList();
        _variables = _program.Variables.ToDictionary(value => value.Name, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// snprintf, used by every SELECT block and by TEXT variable assignment, needs stdio.h.
    /// </summary>
    private bool UsesStdio => _selects.Count > 0 || _program.Variables.Any(variable => variable.Type == "TEXT");

    /// <summary>
    /// The __sql_csv helper is emitted only when at least one SELECT prints CSV.
    /// </summary>
    private bool UsesCsv => _selects.Any(select => select.Output == "CSV");
    /// <summary>
    /// string.h is needed for strcmp in text group keys, for string comparisons in WHERE or with a
    /// TEXT variable, and for sorting by a text column.
    /// </summary>
    private bool UsesStringFunctions => _program.Variables.Any(variable => variable.Type == "TEXT") || _selects.Any(select =>
        select.GroupBy.Any(name => !IsNumeric(_program.Stream!.Fields[GetField(_program.Stream!, name)].Type)) ||
        HasStringComparison(select.Where) ||
        select.OrderBy is not null &&
        !IsNumeric(select.Projection.First(item =>
            item.Alias.Equals(select.OrderBy, StringComparison.OrdinalIgnoreCase) ||
            item.Expression.Equals(select.OrderBy, StringComparison.OrdinalIgnoreCase)), _program.Stream!));

    /// <summary>
    /// File-scope output must come before main: the split and CSV helpers, the per-SELECT structs,
    /// and the comparators that qsort inside main refers to.
    /// </summary>
    public string Generate()
    {
        if (UsesStdio)
        {
            _code.AppendLine("#include <stdio.h>");
        }
        if (UsesStringFunctions)
        {
            _code.AppendLine("#include <string.h>");
        }
        // stdlib.h supplies calloc, free, qsort, strtoll and strtod, which only SELECT code uses.
        if (_selects.Count > 0)
        {
            _code.AppendLine("#include <stdlib.h>");
            _code.AppendLine();
            // Splits a line in place by overwriting delimiters with terminators. A quote toggles
            // quoted mode, and inside quotes a doubled quote writes one quote. CR or LF outside
            // quotes ends the line. It returns -1 for an unbalanced quote or more than capacity
            // fields. For example, with a comma delimiter, a,"b,""c""" yields two fields, a and
            // b,"c".
            _code.AppendLine(@"static int __sql_split(char *s, char **fields, int capacity, char delimiter)
{
    if (!s || !fields || capacity <= 0) return -1;
    int count = 1;
    int quoted = 0;
    fields[0] = s;
    char *write = s;
    for (char *read = s; ; ++read)
    {
        char value = *read;
        if (value == '\""')
        {
            if (quoted && read[1] == '\""') { *write++ = '\""'; ++read; }
            else quoted = !quoted;
            continue;
        }
        if (value == '\0') { *write = '\0'; return quoted ? -1 : count; }
        if (!quoted && (value == delimiter || value == '\r' || value == '\n'))
        {
            if (value == delimiter)
            {
                if (count >= capacity) return -1;
                *write++ = '\0';
                fields[count++] = write;
                continue;
            }
            *write = '\0';
            return quoted ? -1 : count;
        }
        *write++ = value;
    }
}");
            // Writes a value wrapped in double quotes, doubling each embedded quote, one character
            // at a time through rb_console_write_text.
            if (UsesCsv)
            {
                _code.AppendLine(@"static void __sql_csv(const char *text)
{
    rb_console_write_text(""\"""");
    while (text && *text != '\0')
    {
        if (*text == '\""') rb_console_write_text(""\"""");
        char character[2] = {*text++, '\0'};
        rb_console_write_text(character);
    }
    rb_console_write_text(""\"""");
}");
            }
        }

        // A pair of structs per SELECT is emitted here, at file scope, because the comparator for
        // that SELECT must see the result struct before main uses it.
        foreach (var (select, index) in _selects.Select((select, index) => (select, index)))
        {
            int columnCount = select.Projection.Count;
            string suffix = index.ToString(CultureInfo.InvariantCulture);
            // Any SELECT requires a stream; reaching this with none throws instead of emitting
            // broken C.
            SqlStream stream = _program.Stream ?? throw new InvalidOperationException("The validated SQL stream is missing.");
            _code.AppendLine($"struct __sql_input_{suffix}");
            _code.AppendLine("{");
            // INTEGER maps to long long, REAL to double, and any other type to a FieldWidth char
            // array; members are named by the field's Index.
            foreach (SqlField field in stream.Fields)
            {
                string declaration = field.Type switch
                {
                    "INTEGER" => $"long long __field_{field.Index};",
                    "REAL" => $"double __field_{field.Index};",
                    _ => $"char __field_{field.Index}[{FieldWidth}];"
                };
                _code.AppendLine($"    {declaration}");
            }
            _code.AppendLine("};");
            // Each result cell is kept twice: as text for printing and string sorting, and as a
            // double for numeric sorting. Text columns never set number, so it stays at calloc's
            // zero.
            _code.AppendLine($"struct __sql_result_{suffix} {{ char value[{columnCount}][{FieldWidth}]; double number[{columnCount}]; }};");
            if (select.OrderBy is not null)
            {
                EmitComparator(select, suffix);
            }
        }

        _code.AppendLine();
        _code.AppendLine("int main(void)");
        _code.AppendLine("{");
        // All variables are declared at the top of main, before any statement runs, which is why
        // SqlDeclare emits nothing.
        foreach (SqlVariable variable in _program.Variables)
        {
            EmitDeclaration(variable);
        }
        foreach (SqlStatement statement in _program.Statements)
        {
            EmitStatement(statement);
        }
        _code.AppendLine("    return 0;");
        _code.AppendLine("}");
        return _code.ToString();
    }

    /// <summary>
    /// TEXT variables become zeroed char arrays and get their initializer through snprintf; every
    /// other type becomes a double defaulting to 0.0. The (void) casts keep C compilers from
    /// warning about unused variables. Initializers are translated with no stream, so a field name
    /// in one throws as unknown.
    /// </summary>
    private void EmitDeclaration(SqlVariable variable)
    {
        string name = CName(variable.Name);
        if (variable.Type == "TEXT")
        {
            _code.AppendLine($"    char {name}[{FieldWidth}] = {{0}};");
            if (variable.Initializer is { Count: > 0 })
            {
                _code.AppendLine($"    (void)snprintf({name}, sizeof {name}, \"%s\", {Expression(variable.Initializer, null, null)});");
            }
            _code.AppendLine($"    (void){name};");
        }
        else
        {
            // Every non-TEXT variable becomes a double regardless of its declared type, so INTEGER
            // arithmetic here is floating-point.
            string value = variable.Initializer is { Count: > 0 } ? Expression(variable.Initializer, null, null) : "0.0";
            _code.AppendLine($"    double {name} = (double)({value});");
            _code.AppendLine($"    (void){name};");
        }
    }

    /// <summary>
    /// Emits at the fixed indent of main's body; nested blocks are reindented afterwards by
    /// EmitStatementIndented.
    /// </summary>
    private void EmitStatement(SqlStatement statement)
    {
        switch (statement)
        {
            case SqlDeclare:
                break;
            case SqlSet set:
                // C arrays cannot be assigned, so a TEXT target is filled by snprintf, truncating
                // at FieldWidth; numeric targets take a plain assignment cast to double.
                if (_variables[set.Name].Type == "TEXT")
                {
                    _code.AppendLine($"    (void)snprintf({CName(set.Name)}, sizeof {CName(set.Name)}, \"%s\", {Expression(set.Value, null, null)});");
                }
                else
                {
                    _code.AppendLine($"    {CName(set.Name)} = (double)({Expression(set.Value, null, null)});");
                }
                break;
            case SqlPrint print:
                EmitPrint(print);
                break;
            case SqlIf @if:
                _code.AppendLine($"    if ({Expression(@if.Condition, null, null)})");
                _code.AppendLine("    {");
                foreach (SqlStatement yesStatement in @if.Yes)
                {
                    EmitStatementIndented(yesStatement, 2);
                }
                // The else block is opened only when there are No statements; the single closing
                // brace below ends whichever block is open.
                if (@if.No.Count > 0)
                {
                    _code.AppendLine("    }");
                    _code.AppendLine("    else");
                    _code.AppendLine("    {");
                    foreach (SqlStatement noStatement in @if.No)
                    {
                        EmitStatementIndented(noStatement, 2);
                    }
                }
                _code.AppendLine("    }");
                break;
            case SqlWhile @while:
                _code.AppendLine($"    while ({Expression(@while.Condition, null, null)})");
                _code.AppendLine("    {");
                foreach (SqlStatement bodyStatement in @while.Body)
                {
                    EmitStatementIndented(bodyStatement, 2);
                }
                _code.AppendLine("    }");
                break;
            case SqlSelect select:
                EmitSelect(select);
                break;
        }
    }

    /// <summary>
    /// Emits the statement normally, then cuts that text back out of the buffer and rewrites each
    /// line with its leading whitespace replaced by (indent - 1) * 4 spaces. With indent 2 every
    /// line gets four spaces, so nested structure is flattened, which C tolerates. Blank lines are
    /// dropped by RemoveEmptyEntries.
    /// </summary>
    private void EmitStatementIndented(SqlStatement statement, int indent)
    {
        // Recorded before emitting so only this statement's text is rewritten.
        int start = _code.Length;
        EmitStatement(statement);
        if (indent == 1)
        {
            return;
        }
        string emitted = _code.ToString(start, _code.Length - start);
        _code.Length = start;
        foreach (string line in emitted.Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries))
        {
            _code.Append(' ', (indent - 1) * 4).AppendLine(line.TrimStart());
        }
    }

    private void EmitPrint(SqlPrint print)
    {
        if (print.Value.Count == 1 && print.Value[0].Kind == SqlTokenKind.String)
        {
            _code.AppendLine($"    rb_console_write_text({CString(Unquote(print.Value[0].Text))});");
        }
        else if (print.Value.Count == 1 && print.Value[0].Kind == SqlTokenKind.Identifier &&
                 _variables.TryGetValue(print.Value[0].Text.TrimStart('@'), out var variable) && variable.Type == "TEXT")
        {
            _code.AppendLine($"    rb_console_write_text({CName(variable.Name)});");
        }
        else
        {
            _code.AppendLine($"    rb_console_write_number((double)({Expression(print.Value, null, null)}));");
        }
        // Every PRINT ends its output with a newline.
        _code.AppendLine("    rb_console_newline();");
    }

    /// <summary>
    /// Wraps the whole SELECT in a C block so its suffixed locals are scoped. The generated code
    /// exits main with 2 when the input file cannot be opened, 3 when an allocation fails, and 4
    /// when rows or groups exceed Capacity, freeing what it allocated first.
    /// </summary>
    private void EmitSelect(SqlSelect select)
    {
        SqlStream stream = _program.Stream ?? throw new InvalidOperationException("The validated SQL stream is missing.");
        // The limit of eight columns is enforced at generation time; the diagnostic always reports
        // position 1,1.
        if (select.Projection.Count > 8)
        {
            throw new LanguageSyntaxException(new LanguageDiagnostic("SELECT supports at most eight projected columns.", 1, 1, "Error"));
        }
        // Finds the suffix Generate used for this SELECT's file-scope structs and comparator.
        int index = _selects.IndexOf(select);
        string suffix = index.ToString(CultureInfo.InvariantCulture);
        int aggregateCount = select.Projection.Count(item => item.Aggregate is not null);
        // Aggregates without GROUP BY still take the grouped path, with all rows falling into a
        // single group.
        bool grouped = select.GroupBy.Count > 0 || aggregateCount > 0;
        _code.AppendLine("    {");
        // An empty path reads from the console; otherwise file handle 0 is opened, and
        // __owns_input records which reader the loop must call and whether to close it.
        if (stream.Path.Length == 0)
        {
            _code.AppendLine($"        int __owns_input_{suffix} = 0;");
        }
        else
        {
            _code.AppendLine($"        if (!rb_file_open(0, {CString(stream.Path)}, \"I\")) {{ rb_console_write_text(\"Unable to open SQL input stream.\\n\"); return 2; }}");
            _code.AppendLine($"        int __owns_input_{suffix} = 1;");
        }
        _code.AppendLine($"        char __line_{suffix}[8192];");
        // Sized to the declared field count; __sql_split returns -1 rather than write past it.
        _code.AppendLine($"        char *__fields_{suffix}[{stream.Fields.Count}];");
        if (stream.HasHeader)
        {
            _code.AppendLine($"        int __header_{suffix} = 1;");
        }
        // calloc zeroes the rows, so number cells of text columns compare as 0.0 when sorting.
        _code.AppendLine($"        struct __sql_result_{suffix} *__rows_{suffix} = (struct __sql_result_{suffix} *)calloc({Capacity}u, sizeof * __rows_{suffix});");
        _code.AppendLine($"        if (__rows_{suffix} == NULL) {{ if (__owns_input_{suffix}) (void)rb_file_close(0); return 3; }}");
        _code.AppendLine($"        size_t __row_count_{suffix} = 0;");
        if (grouped)
        {
            // At least one key slot so the C array is never zero-length when there is no GROUP BY.
            int keyWidth = Math.Max(1, select.GroupBy.Count);
            _code.AppendLine($"        struct __sql_group_{suffix} {{ char key[{keyWidth}][{FieldWidth}]; double value[{Math.Max(1, aggregateCount)}]; double count[{Math.Max(1, aggregateCount)}]; int initialized[{Math.Max(1, aggregateCount)}]; }};");
            _code.AppendLine($"        struct __sql_group_{suffix} *__groups_{suffix} = (struct __sql_group_{suffix} *)calloc({Capacity}u, sizeof * __groups_{suffix});");
            _code.AppendLine($"        if (__groups_{suffix} == NULL) {{ free(__rows_{suffix}); if (__owns_input_{suffix}) (void)rb_file_close(0); return 3; }}");
            // Without GROUP BY the single group exists from the start, so an empty input still
            // yields one output row, such as COUNT(*) giving 0.
            _code.AppendLine($"        size_t __group_count_{suffix} = {(select.GroupBy.Count == 0 ? "1u" : "0u")};");
        }
        _code.AppendLine($"        while ((__owns_input_{suffix} ? rb_file_read_line(0, __line_{suffix}, sizeof __line_{suffix}) : rb_console_read_line(__line_{suffix}, sizeof __line_{suffix})) != 0)");
        _code.AppendLine("        {");
        if (stream.HasHeader)
        {
            // The first line read is discarded as the header.
            _code.AppendLine($"            if (__header_{suffix}) {{ __header_{suffix} = 0; continue; }}");
        }
        // CSV streams split on commas and every other format on tabs.
        _code.AppendLine($"            int __field_count_{suffix} = __sql_split(__line_{suffix}, __fields_{suffix}, {stream.Fields.Count}, {(stream.Format == "CSV" ? "','" : "'\\t'")});");
        // Lines with the wrong field count, including split errors returning -1, are skipped
        // without a message.
        _code.AppendLine($"            if (__field_count_{suffix} != {stream.Fields.Count}) continue;");
        // Zeroed per row so no value carries over from the previous line.
        _code.AppendLine($"            struct __sql_input_{suffix} __input_{suffix} = {{0}};");
        foreach (SqlField field in stream.Fields)
        {
            string target = InputField(suffix, field);
            // Numbers are parsed with a NULL end pointer, so non-numeric text becomes 0 rather
            // than an error.
            string assignment = field.Type switch
            {
                "INTEGER" => $"{target} = strtoll(__fields_{suffix}[{field.Index}], NULL, 10);",
                "REAL" => $"{target} = strtod(__fields_{suffix}[{field.Index}], NULL);",
                _ => $"(void)snprintf({target}, sizeof {target}, \"%s\", __fields_{suffix}[{field.Index}]);",
            };
            _code.AppendLine($"            {assignment}");
        }
        _code.AppendLine($"            (void)__input_{suffix};");
        if (select.Where.Count > 0)
        {
            // WHERE is translated with the fields name, so stream names resolve to this row's
            // input members; aliases are null, so aggregates cannot appear in it.
            _code.AppendLine($"            if (!({Expression(select.Where, stream, null, "__fields_" + suffix, suffix)})) continue;");
        }
        if (grouped)
        {
            EmitAggregateAccumulation(select, stream, suffix, aggregateCount);
        }
        else
        {
            // Without grouping each surviving line becomes one result row immediately.
            EmitProjectionRow(select, stream, suffix, "__row_count_" + suffix, "__fields_" + suffix, null);
        }
        _code.AppendLine("        }");
        // The input is closed right after reading, before group rows are built, sorted or printed.
        _code.AppendLine($"        if (__owns_input_{suffix}) (void)rb_file_close(0);");
        if (grouped)
        {
            EmitAggregateRows(select, stream, suffix, aggregateCount);
        }
        if (select.OrderBy is not null)
        {
            // Sorting runs after all rows, including group rows, exist; LIMIT is applied later in
            // EmitOutput, so it keeps the first rows in sorted order.
            _code.AppendLine($"        qsort(__rows_{suffix}, __row_count_{suffix}, sizeof *__rows_{suffix}, __sql_compare_{suffix});");
        }
        EmitOutput(select, suffix);
        _code.AppendLine($"        free(__rows_{suffix});");
        if (grouped)
        {
            _code.AppendLine($"        free(__groups_{suffix});");
        }
        _code.AppendLine("    }");
    }

    /// <summary>
    /// Appends one result row at the C index named by rowCount, filling each column's text cell
    /// and, for numeric columns, its number cell.
    /// </summary>
    private void EmitProjectionRow(SqlSelect select, SqlStream stream, string suffix, string rowCount, string fields, IReadOnlyDictionary<string, string>? aggregateValues)
    {
        // Checked before writing: once 4096 rows are held, the next matching line frees the rows,
        // closes the input and makes main return 4.
        _code.AppendLine($"            if ({rowCount} >= {Capacity}u) {{ free(__rows_{suffix}); if (__owns_input_{suffix}) (void)rb_file_close(0); return 4; }}");
        foreach (var (projection, columnIndex) in select.Projection.Select((item, index) => (item, index)))
        {
            if (projection.Aggregate is not null)
            {
                _code.AppendLine($"            __rows_{suffix}[{rowCount}].number[{columnIndex}] = 0.0;");
                _code.AppendLine($"            (void)snprintf(__rows_{suffix}[{rowCount}].value[{columnIndex}], {FieldWidth}, \"0\");");
                continue;
            }
            string expression = Expression(projection.Tokens, stream, aggregateValues, fields, suffix);
            if (IsNumeric(projection, stream))
            {
                // The number is stored first and its text comes from %.15g, so 2.50 prints as 2.5
                // and 3.0 as 3.
                _code.AppendLine($"            __rows_{suffix}[{rowCount}].number[{columnIndex}] = (double)({expression});");
                _code.AppendLine($"            (void)snprintf(__rows_{suffix}[{rowCount}].value[{columnIndex}], {FieldWidth}, \"%.15g\", __rows_{suffix}[{rowCount}].number[{columnIndex}]);");
            }
            else
            {
                _code.AppendLine($"            (void)snprintf(__rows_{suffix}[{rowCount}].value[{columnIndex}], {FieldWidth}, \"%s\", {expression});");
            }
        }
        _code.AppendLine($"            ++{rowCount};");
    }

    /// <summary>
    /// Locates the current row's group index __g, creating the group when needed, then folds the
    /// row into each aggregate slot of that group. The group search is a linear scan over the
    /// groups seen so far.
    /// </summary>
    private void EmitAggregateAccumulation(SqlSelect select, SqlStream stream, string suffix, int aggregateCount)
    {
        if (select.GroupBy.Count == 0)
        {
            // With no GROUP BY every row goes to group 0, which was pre-counted.
            _code.AppendLine($"            size_t __g_{suffix} = 0u;");
        }
        else
        {
            _code.AppendLine($"            size_t __g_{suffix} = 0u;");
            _code.AppendLine($"            for (; __g_{suffix} < __group_count_{suffix}; ++__g_{suffix})");
            _code.AppendLine("            {");
            var comparisons = new List<string>();
            for (int index = 0; index < select.GroupBy.Count; index++)
            {
                int fieldIndex = GetField(stream, select.GroupBy[index]);
                // Keys are stored as text, so numeric keys are parsed back with strtod and
                // compared as doubles, while text keys use strcmp.
                comparisons.Add(IsNumeric(stream.Fields[fieldIndex].Type)
                    ? $"strtod(__groups_{suffix}[__g_{suffix}].key[{index}], NULL) == (double){InputField(suffix, stream.Fields[fieldIndex])}"
                    : $"strcmp(__groups_{suffix}[__g_{suffix}].key[{index}], {InputField(suffix, stream.Fields[fieldIndex])}) == 0");
            }
            _code.AppendLine($"                if ({string.Join(" && ", comparisons)}) break;");
            _code.AppendLine("            }");
            // When the scan ran to the end, __g already equals the next free slot, so the new
            // group is written there.
            _code.AppendLine($"            if (__g_{suffix} == __group_count_{suffix})");
            _code.AppendLine("            {");
            // A new group beyond Capacity frees both arrays, closes the input and makes main
            // return 4.
            _code.AppendLine($"                if (__group_count_{suffix} >= {Capacity}u) {{ free(__groups_{suffix}); free(__rows_{suffix}); if (__owns_input_{suffix}) (void)rb_file_close(0); return 4; }}");
            for (int index = 0; index < select.GroupBy.Count; index++)
            {
                int fieldIndex = GetField(stream, select.GroupBy[index]);
                string value = (IsNumeric(stream.Fields[fieldIndex].Type) ? "(double)" : "") + InputField(suffix, stream.Fields[fieldIndex]);
                string format = IsNumeric(stream.Fields[fieldIndex].Type) ? "%.15g" : "%s";
                // Numeric keys are stored with %.15g, which the strtod comparison above reads
                // back.
                _code.AppendLine($"                (void)snprintf(__groups_{suffix}[__g_{suffix}].key[{index}], {FieldWidth}, {CString(format)}, {value});");
            }
            _code.AppendLine($"                ++__group_count_{suffix};");
            _code.AppendLine("            }");
        }
        // Counts only aggregate projections, so slot k in value, count and initialized belongs to
        // the k-th aggregate column, the same order EmitAggregateRows reads them in.
        int aggregateIndex = 0;
        foreach (SqlProjection projection in select.Projection.Where(value => value.Aggregate is not null))
        {
            string expression = projection.Aggregate == "COUNT" && projection.IsStar ? "1.0" : AggregateArgument(projection, stream, suffix);
            if (projection.Aggregate == "COUNT")
            {
                if (!projection.IsStar)
                {
                    int fieldIndex = GetField(stream, projection.Argument!);
                    // COUNT of a TEXT field counts only non-empty values; numeric fields, and
                    // names that match no field, count every row.
                    if (fieldIndex >= 0 && stream.Fields[fieldIndex].Type == "TEXT")
                    {
                        _code.AppendLine($"            if ({InputField(suffix, stream.Fields[fieldIndex])}[0] != '\\0') __groups_{suffix}[__g_{suffix}].value[{aggregateIndex}] += 1.0;");
                    }
                    else
                    {
                        _code.AppendLine($"            __groups_{suffix}[__g_{suffix}].value[{aggregateIndex}] += 1.0;");
                    }
                }
                else
                {
                    _code.AppendLine($"            __groups_{suffix}[__g_{suffix}].value[{aggregateIndex}] += 1.0;");
                }
            }
            else if (projection.Aggregate is "SUM" or "AVG")
            {
                // SUM and AVG both keep a running total and row count; AVG divides them when group
                // rows are built.
                _code.AppendLine($"            __groups_{suffix}[__g_{suffix}].value[{aggregateIndex}] += (double)({expression});");
                _code.AppendLine($"            __groups_{suffix}[__g_{suffix}].count[{aggregateIndex}] += 1.0;");
            }
            else
            {
                string comparison = projection.Aggregate == "MIN" ? "<" : ">";
                // The initialized flag lets the first value seed the slot. For MIN over 5, 2 and 7
                // the slot becomes 5, then 2, and stays 2.
                _code.AppendLine($"            if (!__groups_{suffix}[__g_{suffix}].initialized[{aggregateIndex}] || (double)({expression}) {comparison} __groups_{suffix}[__g_{suffix}].value[{aggregateIndex}]) __groups_{suffix}[__g_{suffix}].value[{aggregateIndex}] = (double)({expression});");
                _code.AppendLine($"            __groups_{suffix}[__g_{suffix}].initialized[{aggregateIndex}] = 1;");
            }
            aggregateIndex++;
        }
    }

    /// <summary>
    /// Turns each group into one result row after reading ends. Aggregate results go into
    /// temporaries mapped by both the projection's alias and its expression text, so HAVING and the
    /// projected columns read the same values.
    /// </summary>
    private void EmitAggregateRows(SqlSelect select, SqlStream stream, string suffix, int aggregateCount)
    {
        _code.AppendLine($"        for (size_t __g_{suffix} = 0; __g_{suffix} < __group_count_{suffix}; ++__g_{suffix})");
        _code.AppendLine("        {");
        // The input is already closed at this point, so only the two arrays are freed before
        // returning 4.
        _code.AppendLine($"            if (__row_count_{suffix} >= {Capacity}u) {{ free(__groups_{suffix}); free(__rows_{suffix}); return 4; }}");
        var aliases = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        int aggregateIndex = 0;
        foreach (SqlProjection projection in select.Projection.Where(value => value.Aggregate is not null))
        {
            // AVG is total over count, guarded to 0.0 when the count is zero; for a total of 9
            // over 3 rows it gives 3.
            string value = projection.Aggregate == "AVG"
                ? $"(__groups_{suffix}[__g_{suffix}].count[{aggregateIndex}] == 0.0 ? 0.0 : __groups_{suffix}[__g_{suffix}].value[{aggregateIndex}] / __groups_{suffix}[__g_{suffix}].count[{aggregateIndex}])"
                : $"__groups_{suffix}[__g_{suffix}].value[{aggregateIndex}]";
            string temporary = $"__agg_{suffix}_{aggregateIndex}";
            _code.AppendLine($"            double {temporary} = {value};");
            aliases[projection.Alias] = temporary;
            // Expression's four-token match concatenates token texts without spaces, such as
            // SUM(v), so HAVING can name an aggregate through this key as well as through its
            // alias.
            aliases[projection.Expression] = temporary;
            aggregateIndex++;
        }
        if (select.Having.Count > 0)
        {
            // HAVING is translated without a fields name, so bare names resolve only through
            // aliases or variables, not through input fields.
            _code.AppendLine($"            if (!({Expression(select.Having, stream, aliases, null, suffix)})) continue;");
        }
        _code.AppendLine($"            size_t __r_{suffix} = __row_count_{suffix};");
        foreach (var (projection, columnIndex) in select.Projection.Select((item, index) => (item, index)))
        {
            if (projection.Aggregate is not null)
            {
                string expression = aliases[projection.Alias];
                _code.AppendLine($"            __rows_{suffix}[__r_{suffix}].number[{columnIndex}] = {expression};");
                _code.AppendLine($"            (void)snprintf(__rows_{suffix}[__r_{suffix}].value[{columnIndex}], {FieldWidth}, \"%.15g\", {expression});");
                continue;
            }
            // A non-aggregate column must match a GROUP BY name case-insensitively; otherwise
            // generation throws.
            int keyIndex = select.GroupBy.ToList().FindIndex(field => field.Equals(projection.Expression, StringComparison.OrdinalIgnoreCase));
            if (keyIndex < 0)
            {
                throw new LanguageSyntaxException(new LanguageDiagnostic("Grouped projections must select a GROUP BY field or aggregate.", 1, 1, "Error"));
            }
            int fieldIndex = GetField(stream, projection.Expression);
            // The key text is copied as-is; numeric keys are also parsed back so numeric sorting
            // works on grouped rows.
            _code.AppendLine($"            (void)snprintf(__rows_{suffix}[__r_{suffix}].value[{columnIndex}], {FieldWidth}, \"%s\", __groups_{suffix}[__g_{suffix}].key[{keyIndex}]);");
            if (IsNumeric(stream.Fields[fieldIndex].Type))
            {
                _code.AppendLine($"            __rows_{suffix}[__r_{suffix}].number[{columnIndex}] = strtod(__groups_{suffix}[__g_{suffix}].key[{keyIndex}], NULL);");
            }
        }
        _code.AppendLine($"            ++__row_count_{suffix};");
        _code.AppendLine("        }");
    }

    /// <summary>
    /// Builds a qsort comparator over the first projection whose alias or expression equals ORDER
    /// BY. Aggregates and numeric columns compare number cells, others compare text cells with
    /// strcmp's byte order. DESC swaps the signs, and equal values return 0, so their relative
    /// order after qsort is unspecified.
    /// </summary>
    private void EmitComparator(SqlSelect select, string suffix)
    {
        int index = select.Projection.ToList().FindIndex(item =>
            item.Alias.Equals(select.OrderBy, StringComparison.OrdinalIgnoreCase) ||
            item.Expression.Equals(select.OrderBy, StringComparison.OrdinalIgnoreCase));
        SqlProjection projection = select.Projection[index];
        bool numeric = projection.Aggregate is not null || (_program.Stream is not null && IsNumeric(projection, _program.Stream));
        _code.AppendLine($"static int __sql_compare_{suffix}(const void *left, const void *right)");
        _code.AppendLine("{");
        _code.AppendLine($"    const struct __sql_result_{suffix} *first = (const struct __sql_result_{suffix} *)left;");
        _code.AppendLine($"    const struct __sql_result_{suffix} *second = (const struct __sql_result_{suffix} *)right;");
        if (numeric)
        {
            _code.AppendLine(select.Descending
                ? $"    if (first->number[{index}] > second->number[{index}]) return -1;"
                : $"    if (first->number[{index}] < second->number[{index}]) return -1;");
            _code.AppendLine(select.Descending
                ? $"    if (first->number[{index}] < second->number[{index}]) return 1;"
                : $"    if (first->number[{index}] > second->number[{index}]) return 1;");
            _code.AppendLine("    return 0;");
        }
        else
        {
            _code.AppendLine($"    int comparison = strcmp(first->value[{index}], second->value[{index}]);");
            _code.AppendLine(select.Descending
                ? "    return comparison < 0 ? 1 : comparison > 0 ? -1 : 0;"
                : "    return comparison < 0 ? -1 : comparison > 0 ? 1 : 0;");
        }
        _code.AppendLine("}");
    }

    /// <summary>
    /// Writes an optional header of aliases, then up to LIMIT rows, separating columns with a comma
    /// for CSV and a tab for TABLE and every other format. With 10 rows and LIMIT 3, only the first
    /// three sorted rows print.
    /// </summary>
    private void EmitOutput(SqlSelect select, string suffix)
    {
        char delimiter = select.Output == "CSV" ? ',' : '\t';
        if (select.Output == "TABLE")
        {
            delimiter = '\t';
        }
        if (select.OutputHeader)
        {
            for (int index = 0; index < select.Projection.Count; index++)
            {
                if (index > 0)
                {
                    // The delimiter goes between columns only, never after the last one.
                    _code.AppendLine($"        rb_console_write_text({CString(delimiter.ToString())});");
                }
                EmitOutputField(select.Output, CString(select.Projection[index].Alias));
            }
            _code.AppendLine("        rb_console_newline();");
        }
        _code.AppendLine($"        size_t __print_count_{suffix} = __row_count_{suffix};");
        if (select.Limit is int limit)
        {
            _code.AppendLine($"        if (__print_count_{suffix} > {limit}u) __print_count_{suffix} = {limit}u;");
        }
        _code.AppendLine($"        for (size_t __i_{suffix} = 0; __i_{suffix} < __print_count_{suffix}; ++__i_{suffix})");
        _code.AppendLine("        {");

        _code.AppendLine($"            size_t __r_{suffix} = __i_{suffix};");
        for (int index = 0; index < select.Projection.Count; index++)
        {
            if (index > 0)
            {
                _code.AppendLine($"            rb_console_write_text({CString(delimiter.ToString())});");
            }
            EmitOutputField(select.Output, $"__rows_{suffix}[__r_{suffix}].value[{index}]");
        }
        _code.AppendLine("            rb_console_newline();");
        _code.AppendLine("        }");
    }

    /// <summary>
    /// CSV values are quoted through __sql_csv; all other formats write the text unchanged.
    /// </summary>
    private void EmitOutputField(string format, string value)
    {
        if (format == "CSV")
        {
            _code.AppendLine($"        __sql_csv({value});");
        }
        else
        {
            _code.AppendLine($"        rb_console_write_text({value});");
        }
    }

    /// <summary>
    /// Produces the C value an aggregate reads per row. No argument yields 0.0, a numeric literal
    /// is used as written, so SUM(1) adds 1 per row, a numeric field is cast to double, and a TEXT
    /// field contributes 0.0.
    /// </summary>
    private string AggregateArgument(SqlProjection projection, SqlStream stream, string suffix)
    {
        if (projection.Argument is null)
        {
            return "0.0";
        }
        if (double.TryParse(projection.Argument, NumberStyles.Float, CultureInfo.InvariantCulture, out _))
        {
            return projection.Argument;
        }
        int fieldIndex = GetField(stream, projection.Argument);
        return IsNumeric(stream.Fields[fieldIndex].Type) ? "(double)" + InputField(suffix, stream.Fields[fieldIndex]) : "0.0";
    }

    /// <summary>
    /// Walks tokens left to right, emitting C text as it goes. String literals become C literals,
    /// symbols are copied with = mapped to == and &lt;&gt; to !=, and AND and OR become &amp;&amp;
    /// and ||. Other names resolve in order to an aggregate temporary, an alias, an input field,
    /// then a variable, and anything else throws.
    /// </summary>
    private string Expression(IReadOnlyList<SqlToken> tokens, SqlStream? stream, IReadOnlyDictionary<string, string>? aliases, string? fields = null, string? suffix = null)
    {
        var builder = new StringBuilder();
        // NOT binds looser than comparisons, as in SQL: its operand is wrapped in parentheses that
        // close at the next AND or OR, or at the end of its group.
        var negations = new Stack<int>();
        // Counts open parentheses so a NOT is closed only by an AND, OR or ) at its own level. For
        // example, NOT a = 1 AND b = 2 becomes !(a==1) && b==2.
        int depth = 0;
        void CloseNegations()
        {
            while (negations.TryPeek(out int open) && open == depth)
            {
                builder.Append(')');
                negations.Pop();
            }
        }
        for (int index = 0; index < tokens.Count; index++)
        {
            var token = tokens[index];
            var text = token.Text;
            if (token.Kind == SqlTokenKind.String)
            {
                builder.Append(CString(Unquote(text)));
                continue;
            }
            if (token.Kind != SqlTokenKind.Identifier)
            {
                if (text == "(")
                {
                    depth++;
                }
                else if (text == ")")
                {
                    CloseNegations();
                    depth--;
                }
                // Number tokens also arrive here and are copied unchanged.
                builder.Append(text switch { "=" => "==", "<>" => "!=", _ => text });
                continue;
            }
            if (text.Equals("AND", StringComparison.OrdinalIgnoreCase))
            {
                CloseNegations();
                builder.Append(" && ");
            }
            else if (text.Equals("OR", StringComparison.OrdinalIgnoreCase))
            {
                CloseNegations();
                builder.Append(" || ");
            }
            else if (text.Equals("NOT", StringComparison.OrdinalIgnoreCase))
            {
                builder.Append("!(");
                negations.Push(depth);
            }
            else if (aliases is not null && index + 3 < tokens.Count && tokens[index + 1].Text == "(" &&
                     aliases.TryGetValue(string.Concat(tokens.Skip(index).Take(4).Select(item => item.Text)), out var aggregate))
            {
                // An aggregate named by its text, such as SUM(v), takes its four tokens at once.
                builder.Append(aggregate);
                // Together with the loop's own increment this steps past the closing parenthesis.
                index += 3;
            }
            else if (aliases is not null && aliases.TryGetValue(text, out var target))
            {
                builder.Append(target);
            }
            else
            {
                // The '@' is trimmed so @x and x resolve alike, and a stream field wins over a
                // variable with the same name.
                string name = text.TrimStart('@');
                if (stream is not null && fields is not null)
                {
                    int fieldIndex = GetField(stream, name);
                    if (fieldIndex >= 0)
                    {
                        // Without a suffix the field is read from SELECT 0's input struct.
                        builder.Append(TextComparison(InputField(suffix ?? "0", stream.Fields[fieldIndex]), tokens, ref index));
                        continue;
                    }
                }
                if (_variables.TryGetValue(name, out var variable))
                {
                    // A TEXT variable is a char array as well, so its comparison with a string
                    // literal becomes a strcmp call in the same way.
                    builder.Append(variable.Type == "TEXT" ? TextComparison(CName(variable.Name), tokens, ref index) : CName(variable.Name));
                }
                else
                {
                    // The diagnostic carries the offending token's own line and column.
                    throw new LanguageSyntaxException(new LanguageDiagnostic($"Unknown field or variable '{text}'.", token.Line, token.Column, "Error"));
                }
            }
        }
        builder.Append(')', negations.Count);
        return builder.ToString();
    }

    /// <summary>
    /// A field or TEXT variable compared to a string literal with =, <> or != is rewritten as a
    /// strcmp call. C == on char arrays would compare addresses. The three tokens are consumed
    /// together, so index moves past the operator and the literal; otherwise the name stands alone.
    /// </summary>
    private static string TextComparison(string input, IReadOnlyList<SqlToken> tokens, ref int index)
    {
        if (index + 2 >= tokens.Count || tokens[index + 2].Kind != SqlTokenKind.String || tokens[index + 1].Text is not ("=" or "<>" or "!="))
        {
            return input;
        }
        string comparison = tokens[index + 1].Text == "=" ? "==" : "!=";
        index += 2;
        // For example, name = 'x' becomes (strcmp(__input_0.__field_2, "x") == 0) when name is the
        // field with Index 2.
        return $"(strcmp({input}, {CString(Unquote(tokens[index].Text))}) {comparison} 0)";
    }

    /// <summary>
    /// Tokenizes a raw string before translating it, classing each match by its first character: a
    /// quote makes a String, a digit or '.' a Number, a letter or '@' an Identifier, and anything
    /// else a Symbol. Characters the pattern does not match are dropped. Every token gets position
    /// 1,1, and the suffix is fixed to 0.
    /// </summary>
    private string Expression(string expression, SqlStream? stream, IReadOnlyDictionary<string, string>? aliases, string? fields = null)
    {
        var tokens = new List<SqlToken>();
        foreach (Match match in Regex.Matches(expression, "'(?:''|[^'])*'|\\\"(?:\\\"\\\"|[^\\\"])*\\\"|@?[A-Za-z_][A-Za-z0-9_]*|(?:\\d+(?:\\.\\d*)?|\\.\\d+)(?:[eE][+-]?\\d+)?|<=|>=|<>|!=|==|[()+*/%=<>!-]"))
        {
            string value = match.Value;
            SqlTokenKind kind = value.StartsWith('\'') || value.StartsWith('"') ? SqlTokenKind.String :
                char.IsDigit(value[0]) || value[0] == '.' ? SqlTokenKind.Number :
                char.IsLetter(value[0]) || value[0] == '@' ? SqlTokenKind.Identifier : SqlTokenKind.Symbol;
            tokens.Add(new SqlToken(value, kind, 1, 1));
        }
        return Expression(tokens, stream, aliases, fields, "0");
    }

    /// <summary>
    /// Decides whether a projected column is sorted and formatted as a number. For example, qty *
    /// price is numeric through its operator, while a lone TEXT field is not.
    /// </summary>
    private bool IsNumeric(SqlProjection projection, SqlStream stream)
    {
        if (projection.Aggregate is not null)
        {
            return true;
        }
        // A single name is a field, else a variable, with Expression's order and '@' rule.
        if (projection.Tokens.Count == 1 && projection.Tokens[0].Kind == SqlTokenKind.Identifier)
        {
            string name = projection.Tokens[0].Text.TrimStart('@');
            int field = GetField(stream, name);
            return field >= 0 ? IsNumeric(stream.Fields[field].Type) : _variables.TryGetValue(name, out var variable) && IsNumeric(variable.Type);
        }
        // Outside aggregates and bare names, any number literal or arithmetic operator marks
        // the column as numeric.
        return projection.Tokens.Any(token => token.Kind == SqlTokenKind.Number) ||
               projection.Tokens.Any(token => token.Text is "+" or "-" or "*" or "/");
    }

    /// <summary>
    /// Only INTEGER and REAL count as numeric; every other type is treated as text.
    /// </summary>
    private static bool IsNumeric(string type) => type == "INTEGER" || type == "REAL";

    /// <summary>
    /// Member access into a SELECT's per-row input struct, such as __input_0.__field_3.
    /// </summary>
    private static string InputField(string suffix, SqlField field) => $"__input_{suffix}.__field_{field.Index}";

    /// <summary>
    /// Detects the identifier, comparison operator and string literal pattern that TextComparison
    /// turns into strcmp, so string.h is included for it.
    /// </summary>
    private static bool HasStringComparison(IReadOnlyList<SqlToken> tokens)
    {
        return tokens.Select((token, index) => (token, index)).Any(pair =>
            pair.token.Kind == SqlTokenKind.Identifier && pair.index + 2 < tokens.Count &&
            tokens[pair.index + 2].Kind == SqlTokenKind.String &&
            tokens[pair.index + 1].Text is "=" or "<>" or "!=");
    }

    /// <summary>
    /// Matches case-insensitively and returns the field's Index, or -1; callers index Fields with
    /// that value, relying on each Index matching the field's position.
    /// </summary>
    private static int GetField(SqlStream stream, string name) =>
        stream.Fields.FirstOrDefault(field => field.Name.Equals(name, StringComparison.OrdinalIgnoreCase))?.Index ?? -1;

    private static string CName(string name) => "__v_" + Regex.Replace(name, "[^A-Za-z0-9_]", "_");

    /// <summary>
    /// Backslashes are escaped first so the backslashes added for quotes and newlines are not
    /// doubled; a"b becomes "a\"b". Other control characters pass through unchanged.
    /// </summary>
    private static string CString(string value) =>
        "\"" + value.Replace("\\", "\\\\", StringComparison.Ordinal).Replace("\"", "\\\"", StringComparison.Ordinal)
        .Replace("\n", "\\n", StringComparison.Ordinal).Replace("\r", "\\r", StringComparison.Ordinal) + "\"";

    /// <summary>
    /// Renders a C character literal, escaping the single quote and tab and quoting anything else
    /// directly.
    /// </summary>
    private static string CChar(char value) => value switch { '\'' => "'\\''", '\t' => "'\\t'", _ => $"'{value}'" };

    /// <summary>
    /// Drops the first and last characters and collapses doubled quotes of either kind, so 'it''s'
    /// becomes it's; values under two characters are returned unchanged.
    /// </summary>
    private static string Unquote(string value) => value.Length < 2 ? value : value[1..^1].Replace("''", "'", StringComparison.Ordinal).Replace("\"\"", "\"", StringComparison.Ordinal);

    /// <summary>
    /// Depth-first, with an IF's Yes branch before its No branch, matching the order statements are
    /// emitted in main.
    /// </summary>
    private static IEnumerable<SqlSelect> GetSelects(IEnumerable<SqlStatement> statements) => statements.SelectMany(statement => statement switch
    {
        SqlSelect select => new[] { select },
        SqlIf @if => GetSelects(@if.Yes).Concat(GetSelects(@if.No)),
        SqlWhile @while => GetSelects(@while.Body),
        _ => Array.Empty<SqlSelect>()
    });

    /// <summary>
    /// True when any statement, searching recursively through IF branches and WHILE bodies, is of
    /// type T.
    /// </summary>
    private static bool Contains<T>(IEnumerable<SqlStatement> statements) where T : SqlStatement => statements.Any(statement =>
        statement is T || statement is SqlIf @if && (Contains<T>(@if.Yes) || Contains<T>(@if.No)) || statement is SqlWhile @while && Contains<T>(@while.Body));
}
