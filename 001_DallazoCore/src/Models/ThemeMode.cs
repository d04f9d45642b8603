/*
 * System is member zero and so the default theme mode.
 */
namespace Dallazo.Core.Models;

public enum ThemeMode
{
    System,
    Dark,
    Light,
}
