/*
 * One Shortlist.ItemsCase entry: item id, name, reason text and Owned flag.
 */
namespace SelroTro.Domain.Builds;

public sealed record RankedItem(int Id, string Name, string Reason, bool Owned);
