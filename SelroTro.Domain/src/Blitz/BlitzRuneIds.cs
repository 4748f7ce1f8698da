#nullable enable
using System.Collections.Generic;

namespace SelroTro.Domain.Blitz;

/// <summary>Numeric runes for the runeselection request, resolved from runesReforged.</summary>
public sealed record BlitzRuneIds(
    int PrimaryTree,
    int Keystone,
    IReadOnlyList<int> Primary,
    int SecondaryTree,
    IReadOnlyList<int> Secondary,
    IReadOnlyList<int> Shards);
