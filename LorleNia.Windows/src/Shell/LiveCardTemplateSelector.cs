/*
 * Picks the DataTemplate for a LiveCard by matching its Card kind to one of six template
 * properties set from outside, typically in XAML, and returns null for items that are not LiveCard
 * instances.
 */
#nullable disable
using System.Windows;
using System.Windows.Controls;
using SelroTro.Domain.Live;

namespace LorleNia.Windows.Shell;

/// <summary>
/// Routes a <see cref="LiveCard"/> to the body template for its card kind.
/// </summary>
public sealed class LiveCardTemplateSelector : DataTemplateSelector
{
    public DataTemplate? Build { get; set; }
    public DataTemplate? Rune { get; set; }
    public DataTemplate? Counters { get; set; }
    public DataTemplate? Spells { get; set; }
    public DataTemplate? Synergy { get; set; }
    public DataTemplate? Enemy { get; set; }

    public override DataTemplate? SelectTemplate(object? item, DependencyObject? container)
    {
        if (item is not LiveCard card)
            return null;

        // Any kind not listed here, and any matching property left unset, yields null.
        return card.Card switch
        {
            ChampSelectCard.Build => Build,
            ChampSelectCard.Rune => Rune,
            ChampSelectCard.Counters => Counters,
            ChampSelectCard.Spells => Spells,
            ChampSelectCard.Synergy => Synergy,
            ChampSelectCard.Enemy => Enemy,
            _ => null,
        };
    }
}
