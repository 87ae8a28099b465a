/*
 * Parsed program root: an optional stream, declared variables and the statement list.
 */
namespace SqlCore;

sealed record SqlProgram(
    SqlStream? Stream,
    IReadOnlyList<SqlVariable> Variables,
    IReadOnlyList<SqlStatement> Statements);
