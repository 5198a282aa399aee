/*
 * Maps a DatabaseProviderType to a new provider object on every call. Any value other than
 * SqlServer or Postgres throws NotSupportedException.
 */
using System;
using DorleVik.Engine.Models;

namespace DorleVik.Engine
{
    public static class DatabaseProviderFactory
    {
        public static IDatabaseProvider Create(DatabaseProviderType providerType) => providerType switch
        {
            DatabaseProviderType.SqlServer => new SqlServerProvider(),
            DatabaseProviderType.Postgres => new PostgresProvider(),
            _ => throw new NotSupportedException($"Provider {providerType} is not supported.")
        };
    }
}
