/*
 * Four tool categories; Language is zero and so the default.
 */
namespace Dallazo.Core.Models;

public enum ToolCategory
{
    Language,
    WebServer,
    Database,
    Tool
}
