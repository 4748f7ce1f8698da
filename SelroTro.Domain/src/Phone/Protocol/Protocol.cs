/*
 * Defines the immutable records sent over the phone protocol and converts each one to and from
 * JSON. Writing uses chained JObject builder calls, and reading uses WireRead helpers on a
 * System.Text.Json JsonElement. Each FromJson passes the element to WireRead.Object before it
 * reads any keys. DraftView is the top-level record, and its ToJson and FromJson hand each nested
 * record to that record's own methods. The key strings must therefore match between each ToJson
 * and FromJson pair. Nullable members are written with the Opt builder calls and read back through
 * OptInt, OptStr or Optional.
 */
using System.Linq;
using System.Text.Json;

namespace SelroTro.Domain.Phone.Protocol;

public sealed record ChampionChoice(long Id, string Label)
{
    internal JObject ToJson()
    {
        return new JObject().Int("id", this.Id).Str("label", this.Label);
    }

    internal static ChampionChoice FromJson(JsonElement e)
    {
        WireRead.Object(e);
        return new ChampionChoice(WireRead.Int(e, "id"), WireRead.Str(e, "label"));
    }
}

public sealed record RunePageSpec(long PrimaryStyleID, long SubStyleID, ProtocolList<long> PerkIDs)
{
    /// <summary>
    /// Builds a culture-independent text form with the perks joined by commas in list order. For
    /// example, primary 8000, sub 8200 and perks [1, 2] give "primary=8000;sub=8200;perks=1,2". Two
    /// specs with the same perks in a different order produce different strings.
    /// </summary>
    public string Canonical => string.Create(System.Globalization.CultureInfo.InvariantCulture, $"primary={this.PrimaryStyleID};sub={this.SubStyleID};perks={string.Join(",", this.PerkIDs.Select(p => p.ToString(System.Globalization.CultureInfo.InvariantCulture)))}");

    internal JObject ToJson()
    {
        return new JObject().Int("primaryStyleID", this.PrimaryStyleID).Int("subStyleID", this.SubStyleID).Set("perkIDs", WireJson.Ints(this.PerkIDs));
    }

    internal static RunePageSpec FromJson(JsonElement e)
    {
        WireRead.Object(e);
        return new RunePageSpec(WireRead.Int(e, "primaryStyleID"), WireRead.Int(e, "subStyleID"), WireRead.List(e, "perkIDs", WireRead.Int));
    }
}

public sealed record LoadoutState(long? Spell1ID, long? Spell2ID, RunePageSpec? MobileRunePage)
{
    internal JObject ToJson()
    {
        return new JObject().OptInt("spell1ID", this.Spell1ID).OptInt("spell2ID", this.Spell2ID).OptObj("mobileRunePage", this.MobileRunePage?.ToJson());
    }

    internal static LoadoutState FromJson(JsonElement e)
    {
        WireRead.Object(e);
        // The rune page is parsed only when Optional returns an element; otherwise MobileRunePage
        // is null.
        return new LoadoutState(WireRead.OptInt(e, "spell1ID"), WireRead.OptInt(e, "spell2ID"), WireRead.Optional(e, "mobileRunePage") is JsonElement j ? RunePageSpec.FromJson(j) : null);
    }
}

public sealed record DraftView(string DraftID, string ContextID, string? QueueLabel, TimerSnapshot Timer, ProtocolList<VisibleCell> Cells, ProtocolList<BanSlot> Bans, long LocalCellID, OwnAction? OwnAction, LoadoutState Loadout, ProtocolList<ChampionChoice> LegalChoices, ProtocolList<long> AllowedSpellIDs)
{
    /// <summary>
    /// Returns the first cell whose CellID equals LocalCellID, or null when no cell matches,
    /// including when Cells is empty.
    /// </summary>
    public VisibleCell? LocalCell => this.Cells.FirstOrDefault(c => c.CellID == this.LocalCellID);

    public long? LocalLockedChampionID
    {
        get
        {
            VisibleCell? localCell = this.LocalCell;
            // A champion is returned only when the local cell exists and its PickState is Locked.
            // Any other pick state gives null, even if ChampionID is set.
            return localCell == null || localCell.PickState != CellPickState.Locked ? null : localCell.ChampionID;
        }
    }

    internal JObject ToJson()
    {
        return new JObject().Str("draftID", this.DraftID).Str("contextID", this.ContextID).OptStr("queueLabel", this.QueueLabel).Obj("timer", this.Timer.ToJson()).Arr("cells", this.Cells.Select(c => c.ToJson())) .Arr("bans", this.Bans.Select(b => b.ToJson())).Int("localCellID", this.LocalCellID).OptObj("ownAction", this.OwnAction?.ToJson()).Obj("loadout", this.Loadout.ToJson())
            .Arr("legalChoices", this.LegalChoices.Select(c => c.ToJson())).Set("allowedSpellIDs", WireJson.Ints(this.AllowedSpellIDs));
    }

    internal static DraftView FromJson(JsonElement e)
    {
        WireRead.Object(e);
        string draftID = WireRead.Str(e, "draftID");
        string contextID = WireRead.Str(e, "contextID");
        string queueLabel = WireRead.OptStr(e, "queueLabel");
        TimerSnapshot timer = TimerSnapshot.FromJson(WireRead.Required(e, "timer"));
        ProtocolList<VisibleCell> cells = WireRead.List(e, "cells", VisibleCell.FromJson);
        ProtocolList<BanSlot> bans = WireRead.List(e, "bans", BanSlot.FromJson);
        long localCellID = WireRead.Int(e, "localCellID");
        OwnAction? ownAction;
        // When Optional yields no element, ownAction stays null; otherwise the element is parsed
        // by OwnAction.FromJson.
        if (WireRead.Optional(e, "ownAction") is JsonElement j)
        {
            ownAction = OwnAction.FromJson(j);
        }
        else
        {
            ownAction = null;
        }

        // Loadout is read with Required, matching ToJson's Obj call, while ownAction above uses
        // Optional to match OptObj. Each list is built by applying the given reader to its
        // elements.
        return new DraftView(draftID, contextID, queueLabel, timer, cells, bans, localCellID, ownAction, LoadoutState.FromJson(WireRead.Required(e, "loadout")), WireRead.List(e, "legalChoices", ChampionChoice.FromJson), WireRead.List(e, "allowedSpellIDs", WireRead.Int));
    }
}
