/*
 * Three language choices, an automatic one ahead of English and Polish.
 */
namespace Companions
{
    internal enum CompanionLanguage
    {
        Auto,
        English,
        Polish
    }
}
