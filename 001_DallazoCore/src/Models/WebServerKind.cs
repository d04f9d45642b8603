/*
 * Three web server setups; PhpBuiltIn is zero and so the default.
 */
namespace Dallazo.Core.Models;

public enum WebServerKind
{
    PhpBuiltIn,
    ApacheStandalone,
    NginxFpm,
}
