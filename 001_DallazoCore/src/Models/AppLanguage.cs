/*
 * Two languages; English is member zero and so default(AppLanguage).
 */
namespace Dallazo.Core.Models;

public enum AppLanguage
{
    English,
    French,
}
