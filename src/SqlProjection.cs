/*
 * One select-list item with alias, optional aggregate and argument, star flag and tokens.
 */
namespace SqlCore;

sealed record SqlProjection(
    string Expression,
    string Alias,
    string? Aggregate,
    string? Argument,
    bool IsStar,
    IReadOnlyList<SqlToken> Tokens);
