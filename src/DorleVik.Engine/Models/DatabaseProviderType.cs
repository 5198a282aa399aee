/*
 * Picks a database dialect; LocalAgent's JSON carries it by name.
 */
namespace DorleVik.Engine.Models;

public enum DatabaseProviderType
{
    SqlServer,
    Postgres,
}
