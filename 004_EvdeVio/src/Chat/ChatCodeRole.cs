/*
 * Declares seven named roles, Comment through Type, numbered zero to six by default.
 */
namespace EvdeVio.Chat;

internal enum ChatCodeRole
{
    Comment,
    Attribute,
    String,
    Number,
    Title,
    Keyword,
    Type,
}
