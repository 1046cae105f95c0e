/*
 * Three values, None = 0, MarkedItems = 1 and AllItems = 2 by declaration order, naming how much
 * is collected.
 */
namespace Companions;

internal enum CompanionCollectionMode
{
    None,
    MarkedItems,
    AllItems,
}
