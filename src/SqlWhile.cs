/*
 * Loop statement holding raw condition tokens and the statements that form its body.
 */
namespace SqlCore;

sealed record SqlWhile(
    IReadOnlyList<SqlToken> Condition,
    IReadOnlyList<SqlStatement> Body) : SqlStatement;
