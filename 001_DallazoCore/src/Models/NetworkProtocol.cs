/*
 * TCP or UDP, with Tcp as the default value.
 */
namespace Dallazo.Core.Models;

public enum NetworkProtocol
{
    Tcp,
    Udp,
}
