/*
 * A closed state for player tag lookup: Idle, Loading, or Loaded with a PlayerTagResult. The
 * private constructor keeps these the only subtypes.
 */
using SelroTro.Domain.PlayerTags;

namespace SelroTro.Domain.ChampSelect;

public abstract record TagState
{
    private TagState() { }

    public static readonly TagState Idle = new IdleState();
    public static readonly TagState Loading = new LoadingState();
    public static TagState Loaded(PlayerTagResult result) => new LoadedState(result);

    public sealed record IdleState : TagState;
    public sealed record LoadingState : TagState;
    public sealed record LoadedState(PlayerTagResult Result) : TagState;
}
