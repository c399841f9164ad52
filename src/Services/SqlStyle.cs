/*
 * Style indexes the SQL lexer assigns to runs and the editor colors.
 */
namespace RedshiftSQLab.Services;

internal enum SqlStyle { Default, Keyword, Function, Type, String, Number, Comment, Identifier, Operator }
