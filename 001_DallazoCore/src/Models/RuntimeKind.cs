namespace Dallazo.Core.Models;

/// <summary>
/// Language runtimes whose installs the runtime picker lists.
/// </summary>
public enum RuntimeKind
{
    Php,
    Python,
    Node,
    DotNet,
    Ruby,
    Java,
}
