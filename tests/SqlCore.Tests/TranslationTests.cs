/*
 * Compiles and runs translated scripts end to end through Sql.Run, then compares the printed rows
 * with values worked out by hand from the input.
 */
namespace SqlCore.Tests;

public class TranslationTests
{
    private const string Sales = "STREAM sales FROM STDIN FORMAT CSV HEADER (region TEXT, units INTEGER, price REAL);\n";
    /// <summary>
    /// The first line is a header, consumed by the HEADER clause in Sales rather than read as a
    /// row.
    /// </summary>
    private const string SalesRows = "region,units,price\nnorth,12,0.5\nsouth,7,0.55\nnorth,3,0.8\neast,0,1.2\nsouth,9,0.75\nnorth,4,1.1\n";

    [Fact]
    public void GroupedSelectPrintsItsRows()
    {
        var (output, code) = Sql.Run(Sales + "SELECT region, COUNT(*) AS lines, SUM(units) AS sold, AVG(price) FROM sales WHERE units > 0 AND region <> 'west' GROUP BY region ORDER BY sold DESC;", SalesRows);

        Assert.Equal(0, code);
        // East is dropped by units > 0. North sums 12+3+4 = 19 over 3 rows, with an average of
        // (0.5+0.8+1.1)/3 = 0.8. South sums 7+9 = 16, with an average of (0.55+0.75)/2 = 0.65. The
        // unaliased AVG column is named avg_price.
        Assert.Equal([["region", "lines", "sold", "avg_price"], ["north", "3", "19", "0.8"], ["south", "2", "16", "0.65"]], Sql.Rows(output));
    }

    [Fact]
    public void ControlFlowRunsInOrder()
    {
        var (output, _) = Sql.Run("""
            DECLARE @i INTEGER = 0;
            DECLARE @label TEXT = 'start';
            DECLARE @total REAL;
            PRINT @label;
            IF @label = 'start' THEN PRINT 'same'; END IF;
            WHILE @i < 3 DO
              SET @i = @i + 1;
              SET @total = @total + @i * 1.5;
              IF @i = 2 THEN PRINT 'two'; ELSE PRINT @i; END IF;
            END WHILE;
            SET @label = 'done';
            PRINT @label;
            PRINT @total;
            """);

        // @total is declared without a value, yet it adds up as 1.5 + 3 + 4.5 = 9 and is printed
        // without a decimal part.
        Assert.Equal("start\nsame\n1\ntwo\n3\ndone\n9\n", output);
    }

    [Fact]
    public void GroupsByNumericAndTextKeysIntoCsv()
    {
        var (output, _) = Sql.Run("""
            STREAM s FROM STDIN FORMAT TSV (n INTEGER, city TEXT, v REAL);
            SELECT n, city, SUM(v) AS total, MIN(v), MAX(v) FROM s GROUP BY n, city ORDER BY total TO STDOUT FORMAT CSV HEADER;
            """, "3\tParis\t1\n1\tRome\t2\n3\tParis\t4\n3\tOslo\t8\n1\tRome\t16\n");

        // The input has no HEADER, so every line is data. Paris sums 1+4 = 5, Oslo 8 and Rome 2+16
        // = 18, sorted ascending by total, and the CSV output quotes every cell, numbers included.
        Assert.Equal("""
            "n","city","total","min_v","max_v"
            "3","Paris","5","1","4"
            "3","Oslo","8","8","8"
            "1","Rome","18","2","16"
            """, output.TrimEnd());
    }

    [Fact]
    public void ComparisonOperatorsLexAndFilter()
    {
        var (output, _) = Sql.Run("""
            STREAM s (a INTEGER) FROM 'rows.csv' FORMAT CSV;
            PRINT 'ge'; SELECT a FROM s WHERE a >= 3 TO STDOUT FORMAT TSV;
            PRINT 'le'; SELECT a FROM s WHERE a <= 3 TO STDOUT FORMAT TSV;
            PRINT 'ne'; SELECT a FROM s WHERE a != 3 TO STDOUT FORMAT TSV;
            PRINT 'ltgt'; SELECT a FROM s WHERE a <> 3 TO STDOUT FORMAT TSV;
            PRINT 'eq'; SELECT a FROM s WHERE a == 3 TO STDOUT FORMAT TSV;
            PRINT 'not'; SELECT a FROM s WHERE NOT a = 3 AND (a > 1 AND NOT a > 4) TO STDOUT FORMAT TSV;
            """, "", ("rows.csv", "1\n2\n3\n4\n5\n"));

        Assert.Equal("ge 3 4 5 le 1 2 3 ne 1 2 4 5 ltgt 1 2 4 5 eq 3 not 2 4", string.Join(' ', Sql.Rows(output).Select(row => row[0])));
        var diagnostic = Sql.Fails("STREAM s FROM STDIN FORMAT CSV (a INTEGER);\nSELECT a FROM s WHERE a # 3;");
        Assert.Equal(("Unexpected character '#'.", 2, 25), (diagnostic.Message, diagnostic.Line, diagnostic.Column));
    }

    [Fact]
    public void HavingNamesAggregatesByTextOrAlias()
    {
        const string Select = "STREAM s FROM STDIN FORMAT CSV (k TEXT, v INTEGER);\nSELECT k, COUNT(*), SUM(v) AS total FROM s GROUP BY k HAVING ";

        var (output, _) = Sql.Run(Select + "COUNT(*) > 1 AND total < 100;", "a,10\nb,5\na,20\nc,1\nc,3\nc,5\nd,60\nd,70\n");

        // d sums 60+70 = 130 and fails total < 100, and b has only one row; an aggregate missing
        // from the select list, like MAX(v), cannot be resolved in HAVING.
        Assert.Equal([["k", "count_a", "total"], ["a", "2", "30"], ["c", "3", "9"]], Sql.Rows(output));
        Assert.Equal("Unknown field or variable 'MAX'.", Sql.Fails(Select + "MAX(v) > 1;").Message);
    }

    [Fact]
    public void AggregatesTakeNumericLiterals()
    {
        const string Stream = "STREAM s FROM STDIN FORMAT CSV (k TEXT, v REAL);\n";

        var (output, _) = Sql.Run(Stream + "SELECT k, COUNT(1) AS n, SUM(1) AS m, SUM(v) FROM s WHERE v > 0 GROUP BY k ORDER BY k;", "a,1\na,2.5\nb,4\nb,-1\na,0\n");

        // v > 0 drops b,-1 and a,0, so a keeps 1 and 2.5: two rows, SUM(1) = 2 and a sum of 3.5.
        Assert.Equal([["k", "n", "m", "sum_v"], ["a", "2", "2", "3.5"], ["b", "1", "1", "4"]], Sql.Rows(output));
        var diagnostic = Sql.Fails(Stream + "SELECT COUNT(w) FROM s;");
        Assert.Equal(("Unknown aggregate field 'w'.", 2, 14), (diagnostic.Message, diagnostic.Line, diagnostic.Column));
    }

    [Fact]
    public void QuotedStdinReadsStandardInput()
    {
        var (output, _) = Sql.Run("STREAM s (name TEXT, n INTEGER) FROM 'STDIN' FORMAT TSV;\nSELECT name FROM s WHERE n > 1;", "al\t1\nbo\t2\ncy\t3\n");

        // 'STDIN' in quotes reads standard input, not a file of that name, and a header line is
        // printed even though the input has none.
        Assert.Equal("name\nbo\ncy\n", output);
    }

    [Fact]
    public void VariableColumnsKeepTheirType()
    {
        var (output, _) = Sql.Run("""
            STREAM s FROM STDIN FORMAT CSV (name TEXT);
            DECLARE @rate REAL = 2.5;
            DECLARE @tag TEXT = 'x';
            SELECT name, @rate, @tag FROM s;
            """, "al\nbo\n");

        // Variable columns are named without the @ and show their REAL and TEXT values on every
        // row.
        Assert.Equal([["name", "rate", "tag"], ["al", "2.5", "x"], ["bo", "2.5", "x"]], Sql.Rows(output));
    }
}
