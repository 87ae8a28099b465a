/*
 * Conditional statement holding raw condition tokens and the statements for each branch.
 */
namespace SqlCore;

sealed record SqlIf(
    IReadOnlyList<SqlToken> Condition,
    IReadOnlyList<SqlStatement> Yes,
    IReadOnlyList<SqlStatement> No) : SqlStatement;
