/*
 * Dependency kinds, from generic TCP and HTTP to specific database and search engines.
 */
namespace Dallazo.Core.Models;

public enum DependencyKind
{
    TcpPort,
    Http,
    MySql,
    MariaDb,
    PostgreSql,
    Redis,
    MongoDb,
    Elasticsearch,
}
