/*
 * Runs each faulty script through Sql.Fails, which requires GenerateC to throw
 * LanguageSyntaxException, and checks the message, the 1-based line and column, and the severity
 * it reports.
 */
namespace SqlCore.Tests;

public class DiagnosticTests
{
    [Theory]
    [InlineData("PRINT 'open;", 1, 7, "Unterminated string literal.")]
    [InlineData("STREAM s (a INTEGER) FROM 'in.csv' FORMAT XML;", 1, 43, "Stream format must be CSV or TSV.")]
    [InlineData("STREAM s FROM STDIN FORMAT CSV (a DATE);", 1, 35, "Field type must be INTEGER, REAL, or TEXT.")]
    [InlineData("STREAM s FROM STDIN FORMAT CSV (a INTEGER);\nSELECT a FROM t;", 2, 15, "Unknown input stream 't'.")]
    [InlineData("STREAM s FROM STDIN FORMAT CSV (a INTEGER, b TEXT);\nSELECT SUM(b) FROM s;", 2, 12, "SUM requires a numeric field.")]
    [InlineData("STREAM s FROM STDIN FORMAT CSV (a INTEGER);\nSELECT a, COUNT(*) FROM s;", 2, 26, "A non-grouped aggregate query cannot mix aggregate and non-aggregate projections.")]
    [InlineData("STREAM s FROM STDIN FORMAT CSV (a INTEGER);\nSELECT a + b FROM s;", 2, 12, "Unknown field or variable 'b'.")]
    [InlineData("DECLARE @x INTEGER;\nIF @x > 1 THEN PRINT @x;", 2, 25, "Expected ELSE or END to close control block.")]
    [InlineData("SET @y = 1;", 1, 5, "Variable 'y' is not declared.")]
    public void FaultyScriptsReportWhereAndWhy(string script, int line, int column, string message)
    {
        var diagnostic = Sql.Fails(script);

        Assert.Equal((message, line, column, "Error"), (diagnostic.Message, diagnostic.Line, diagnostic.Column, diagnostic.Severity));
    }
}
