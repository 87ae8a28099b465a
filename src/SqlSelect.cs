/*
 * Select query on one named stream, keeping where, grouping and having as tokens, plus optional
 * ordering, limit and output settings.
 */
namespace SqlCore;

sealed record SqlSelect(
    string StreamName,
    SqlToken StreamToken,
    IReadOnlyList<SqlProjection> Projection,
    IReadOnlyList<SqlToken> Where,
    IReadOnlyList<string> GroupBy,
    IReadOnlyList<SqlToken> GroupTokens,
    IReadOnlyList<SqlToken> Having,
    string? OrderBy,
    bool Descending,
    int? Limit,
    string Output,
    bool OutputHeader) : SqlStatement;
