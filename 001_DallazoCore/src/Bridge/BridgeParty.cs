/*
 * Names the two bridge parties as lowercase string constants.
 */
namespace Dallazo.Core.Bridge;

public static class BridgeParty
{
    public const string LoadRunner = "loadrunner";
    public const string Monitor = "monitor";
}
