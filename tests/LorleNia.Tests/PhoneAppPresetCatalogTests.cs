/*
 * Checks the preset item catalog store against a fake Data Dragon handler. A refresh fetches the
 * versions list, then the item file for the first listed patch. It keeps only items available on
 * map "11" and saves them to a cache file. A second store reads that file without touching the
 * network, and the test also confirms that a truncated cache is reported as corrupt rather than
 * loaded.
 */
using System.Net;
using System.Text;
using LorleNia.Windows.Phone.Presets;
using Xunit;

namespace LorleNia.Tests;

/// <summary>The preset item catalog: one download from Data Dragon, then the cache on this PC.</summary>
public sealed class PhoneAppPresetCatalogTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for every test, so each test gets its own folder, and Dispose
    /// removes it.
    /// </summary>
    private readonly string folder = Path.Combine(Path.GetTempPath(), "phone-items-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(folder)) Directory.Delete(folder, recursive: true);
    }

    [Fact]
    public async Task Download_is_cached_and_read_back_offline()
    {
        var cache = Path.Combine(folder, "items.json");
        var handler = new DataDragon();
        // The transport receives a factory for the handler plus two five-second timeouts, so the
        // fake handler answers in place of the real service.
        var transport = new PresetItemCatalogHttpTransport(() => handler, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(5));
        using (var store = new PresetItemCatalogStore(cache, transport))
        {
            var status = await store.RefreshAsync();
            Assert.Null(status.LastError);
            // The patch comes from the first entry of the versions list, ["14.3.1","14.2.1"].
            Assert.Equal("14.3.1", status.Snapshot!.Patch);
            Assert.Equal(PresetCatalogOrigin.Downloaded, status.Snapshot.Origin);
            // The item for another map is left out; the rest are in.
            Assert.Equal(60, status.Snapshot.Items.Count);
            Assert.Null(status.Snapshot.Item(9999));
        }
        // The requests are expected in exactly this order: the versions list first, then the item
        // file for the chosen patch.
        Assert.Equal(["/api/versions.json", "/cdn/14.3.1/data/en_US/item.json"], handler.Paths);

        // A new store reads the saved copy without any request.
        var offline = new DataDragon();
        var offlineTransport = new PresetItemCatalogHttpTransport(() => offline, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(5));
        using (var store = new PresetItemCatalogStore(cache, offlineTransport))
        {
            var cached = store.LoadCached();
            Assert.Equal(PresetCatalogOrigin.Cached, cached.Snapshot!.Origin);
            Assert.Equal(60, cached.Snapshot.Items.Count);
            Assert.Equal("Item 1001", cached.Snapshot.Item(1001)!.Name);
        }
        Assert.Empty(offline.Paths);

        // A cache that was tampered with is reported, never loaded.
        await File.WriteAllTextAsync(cache, "{\"format\":1,\"patch\":\"14.3.1\"");
        using (var store = new PresetItemCatalogStore(cache, offlineTransport))
        {
            var broken = store.LoadCached();
            Assert.Null(broken.Snapshot);
            Assert.Equal(PresetItemCatalogErrorKind.CacheCorrupt, broken.LastError!.Kind);
        }
    }

    /// <summary>Answers like Data Dragon: the versions list and one patch's item file.</summary>
    private sealed class DataDragon : HttpMessageHandler
    {
        public List<string> Paths { get; } = new();

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var path = request.RequestUri!.AbsolutePath;
            Paths.Add(path);
            // Only the two known paths have bodies; any other path gets a 404.
            var body = path switch
            {
                "/api/versions.json" => "[\"14.3.1\",\"14.2.1\"]",
                "/cdn/14.3.1/data/en_US/item.json" => Items(),
                _ => null,
            };
            return Task.FromResult(body is null
                ? new HttpResponseMessage(HttpStatusCode.NotFound)
                : new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(Encoding.UTF8.GetBytes(body)) });
        }

        private static string Items()
        {
            // This builds 60 entries with ids 1001 to 1060. Each one is named "Item {id}", costs
            // its own id in gold, and is enabled for map "11".
            var entries = Enumerable.Range(1001, 60).Select(id =>
                $"\"{id}\":{{\"name\":\"Item {id}\",\"gold\":{{\"total\":{id},\"purchasable\":true}},\"tags\":[\"Damage\"],\"maps\":{{\"11\":true}}}}");
            // Item 9999 has map "11" set to false, so it is the single entry the store should
            // drop.
            var otherMap = "\"9999\":{\"name\":\"Arena Only\",\"gold\":{\"total\":1,\"purchasable\":true},\"maps\":{\"11\":false}}";
            return "{\"version\":\"14.3.1\",\"data\":{" + string.Join(",", entries.Append(otherMap)) + "}}";
        }
    }
}
