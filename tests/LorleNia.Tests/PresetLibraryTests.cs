/*
 * Drives the preset library controller over an in-memory file. One test walks a preset through
 * create, edit and delete. The others show that a name differing only in spacing and case is
 * refused, and that an unreadable file is left in place until an explicit reset sets it aside.
 */
using System.Text;
using SelroTro.Domain.Phone.Presets;
using Xunit;

namespace LorleNia.Tests;

public class PresetLibraryTests
{
    /// <summary>The library file held in memory; MovedAside records what a reset set aside.</summary>
    private sealed class MemoryFile : IPresetLibraryStorage, IPresetLibraryTransaction
    {
        public byte[]? Data;
        public readonly List<string> MovedAside = [];

        /// <summary>
        /// The body runs at once with this object as the transaction, with no locking, so every
        /// read and write hits the same Data field.
        /// </summary>
        public T Exclusive<T>(Func<IPresetLibraryTransaction, T> body) => body(this);

        public PresetStorageRead Read() =>
            Data is null ? PresetStorageRead.Absent.Instance : new PresetStorageRead.Present(Data);

        /// <summary>
        /// The stored bytes are replaced whole. MoveAside sets Data to null, after which Read
        /// reports Absent.
        /// </summary>
        public void WriteDurably(byte[] data) => Data = data;

        public void MoveAside(string fileName)
        {
            MovedAside.Add(fileName);
            Data = null;
        }
    }

    [Fact]
    public void SaveEditAndDeleteAPreset()
    {
        var file = new MemoryFile();
        var presets = new PresetLibraryController(new PresetLibraryStore(file));

        // Loading with no file succeeds and writes an initial library, so Data is no longer null.
        Assert.True(presets.Load());
        Assert.Equal(PresetLibraryLoadState.Ready, presets.LoadState);
        Assert.NotNull(file.Data);

        Assert.True(presets.BeginNew());
        presets.Update(p => p with { Name = "Mid poke" });
        Assert.True(presets.Save());
        Assert.Equal(PresetSaveOutcomeKind.Created, presets.LastOutcome?.Kind);
        // Single fails if Save added anything other than exactly one entry.
        var id = Assert.Single(presets.Library!.Entries).Id;

        Assert.True(presets.BeginEdit(id));
        presets.Update(p => p with { Name = "Mid burst" });
        Assert.True(presets.Save());
        Assert.Equal(PresetSaveOutcomeKind.Updated, presets.LastOutcome?.Kind);
        Assert.Equal("Mid burst", Assert.Single(presets.Library!.Entries).Name);

        // The file on disk holds what the controller shows.
        Assert.Equal("Mid burst", Assert.Single(PresetLibraryStore.DecodeFile(file.Data)!.Entries).Name);

        Assert.True(presets.Delete(id));
        Assert.Equal(PresetSaveOutcomeKind.Deleted, presets.LastOutcome?.Kind);
        Assert.Empty(presets.Library!.Entries);
    }

    [Fact]
    public void SecondPresetWithTheSameNameIsRefused()
    {
        var presets = new PresetLibraryController(new PresetLibraryStore(new MemoryFile()));
        presets.Load();
        presets.BeginNew();
        presets.Update(p => p with { Name = "Jungle" });
        presets.Save();

        presets.BeginNew();
        // This differs from "Jungle" only by surrounding spaces and case. Because the save must
        // fail, names are compared after trimming and ignoring case, and the draft is kept so it
        // can still be edited.
        presets.Update(p => p with { Name = " jungle " });

        Assert.False(presets.Save());
        Assert.Equal(PresetLibraryErrorKind.DuplicateName, presets.LastError?.Kind);
        Assert.Single(presets.Library!.Entries);
        Assert.NotNull(presets.Draft);
    }

    [Fact]
    public void UnreadableFileIsSetAsideOnlyByAnExplicitReset()
    {
        var file = new MemoryFile { Data = Encoding.UTF8.GetBytes("{ not a library") };
        var presets = new PresetLibraryController(new PresetLibraryStore(file));

        // A failed load does not move or overwrite the bad file.
        Assert.False(presets.Load());
        Assert.Equal(PresetLibraryLoadState.Unreadable, presets.LoadState);
        Assert.Empty(file.MovedAside);

        // Reset moves the file aside exactly once, then starts a new, empty library.
        Assert.True(presets.Reset());
        Assert.Equal(PresetLibraryLoadState.Ready, presets.LoadState);
        Assert.Single(file.MovedAside);
        Assert.Empty(presets.Library!.Entries);
    }
}
