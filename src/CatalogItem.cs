/*
 * Plain record of an item's id, name, category and icon sprite.
 */
using UnityEngine;

namespace VanillaChestItemCategory;

internal sealed class CatalogItem
{
    internal string Id, Name, Category;
    internal Sprite Icon;
}
