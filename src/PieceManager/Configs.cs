/*
 * Small configuration holders that gather a piece's extension stations, crafting stations, usage
 * tags, resource requirements, build category and tools through Set and Add calls. The list-backed
 * holders append on every call, while PieceUsage and BuildingPieceCategory overwrite or combine a
 * single value.
 */
using JetBrains.Annotations;
using System.Collections.Generic;

namespace PieceManager;

[PublicAPI]
public class ExtensionList
{
	public readonly List<ExtensionConfig> ExtensionStations = new();

	/// <summary>
	/// Each call appends a new entry, so two calls register two stations; the distance defaults to
	/// 5.
	/// </summary>
	public void Set(CraftingTable table, int maxStationDistance = 5) => ExtensionStations.Add(new ExtensionConfig() { Table = table, maxStationDistance = maxStationDistance });
	/// <summary>
	/// A string name is stored as CraftingTable.Custom, with the name kept in custom.
	/// </summary>
	public void Set(string customTable, int maxStationDistance = 5) => ExtensionStations.Add(new ExtensionConfig() { Table = CraftingTable.Custom, custom = customTable, maxStationDistance = maxStationDistance });
}

[PublicAPI]
public class CraftingStationList
{
	public readonly List<CraftingStationConfig> Stations = new();
	public void Set(CraftingTable table) => Stations.Add(new CraftingStationConfig() { Table = table });
	public void Set(string customTable) => Stations.Add(new CraftingStationConfig() { Table = CraftingTable.Custom, custom = customTable });
}

[PublicAPI]
public class PieceUsage
{
	public Piece.UsageTagFlags Tags;

	/// <summary>
	/// Adds flags with a bitwise OR; Set replaces them instead.
	/// </summary>
	public void Add(Piece.UsageTagFlags tag) => Tags |= tag;
	public void Set(Piece.UsageTagFlags tags) => Tags = tags;
}

[PublicAPI]
public class RequiredResourcesList
{
	public readonly List<Requirement> Requirements = new();
	public void Add(string item, int amount, bool recover) => Requirements.Add(new Requirement() { itemName = item, amount = amount, recover = recover });
}

[PublicAPI]
public class BuildingPieceCategory
{
	public BuildPieceCategory Category;
	public string custom = "";
	public void Set(BuildPieceCategory category) => Category = category;
	public void Set(string customCategory)
	{
		Category = BuildPieceCategory.Custom;
		custom = customCategory;
	}
}

[PublicAPI]
public class PieceTool
{
	/// <summary>
	/// Duplicate tool names collapse to one entry.
	/// </summary>
	public readonly HashSet<string> Tools = new();
	public void Add(string tool) => Tools.Add(tool);
}
