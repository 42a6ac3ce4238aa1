/*
 * Alias members share their target's underlying value, so Owner equals Person and Time equals Date
 * in comparisons, switches and stored numbers.
 */
namespace SelvaVia.Shared.Sessions;

public enum SessionActionKind
{
    Delete
}

public enum SessionArchiveFilter
{
    Active,
    Archived,
    All
}

public enum SessionsGroupBy
{
    None,
    Category,
    Person,
    Channel,
    Kind,
    Agent,
    Date,
    Classification = Category,
    Owner = Person,
    Time = Date
}

public enum SessionsSortColumn
{
    UpdatedAt,
    Name,
    LastActive = UpdatedAt,
    Title = Name
}
