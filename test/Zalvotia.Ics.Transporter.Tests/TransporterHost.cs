/*
 * Starts the application under test against a new SQLite file in the temp folder and gives the
 * tests short helpers for dependency-injection scopes and JSON calls to the "/api/app/" routes.
 * ConfigureWebHost points the Default connection string at that file. The HTTP helpers build a
 * fresh client per call and read bodies as JsonNode trees. Dispose stops the host before it
 * deletes the database file.
 */
using System;
using System.IO;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Zalvotia.Ics.Transporter.Infos;
using Zalvotia.Ics.Transporter.Records.Dtos;

namespace Zalvotia.Ics.Transporter.Tests;

/// <summary>
/// 在临时 SQLite 文件上启动的宿主
/// </summary>
public sealed class TransporterHost : WebApplicationFactory<Program>
{
    /// <summary>
    /// A GUID in "N" format gives 32 hex digits with no dashes, so every host instance, and so
    /// every test, gets its own database file.
    /// </summary>
    private readonly string _database = Path.Combine(Path.GetTempPath(), $"transporter-{Guid.NewGuid():N}.db");

    protected override void ConfigureWebHost(IWebHostBuilder builder) => builder.UseSetting("ConnectionStrings:Default", $"Data Source={_database}");

    /// <summary>
    /// The await stays inside the using, so the scope and its scoped services (repositories,
    /// DbContext) stay alive until the action's task completes and are disposed right after.
    /// </summary>
    public async Task<T> InScopeAsync<T>(Func<IServiceProvider, Task<T>> action)
    {
        using var scope = Services.CreateScope();
        return await action(scope.ServiceProvider);
    }

    /// <summary>
    /// Goes straight to the repository, not over HTTP; the name comes out as "Truck DEV1" for
    /// "DEV1", which the position test reads back.
    /// </summary>
    public Task<TransporterTruck> AddTruckAsync(string deviceNo)
        => InScopeAsync(sp => sp.GetRequiredService<ITransporterTruckRepository>().InsertAsync(new TransporterTruck(Guid.NewGuid(), "Truck " + deviceNo, deviceNo)));

    public async Task<JsonNode?> GetAsync(string url) => JsonNode.Parse(await CreateClient().GetStringAsync("/api/app/" + url));

    /// <summary>
    /// Reads "totalCount" from a paged result body; a missing field throws instead of yielding
    /// zero.
    /// </summary>
    public async Task<int> CountAsync(string url) => (int)(await GetAsync(url))!["totalCount"]!;

    public async Task<JsonArray> ItemsAsync(string url) => (await GetAsync(url))!["items"]!.AsArray();

    public async Task<JsonNode?> SendAsync(string method, string url, object? body = null)
    {
        var response = await CreateClient().SendAsync(new(new(method), "/api/app/" + url) { Content = body == null ? null : JsonContent.Create(body) });
        // Any non-2xx status throws here, so a rejected call fails the test at once; tests that
        // expect 403 or 404 use CreateClient directly.
        response.EnsureSuccessStatusCode();
        var text = await response.Content.ReadAsStringAsync();
        // A call with an empty body, such as DELETE, returns null because JsonNode.Parse would
        // throw on an empty string.
        return text.Length == 0 ? null : JsonNode.Parse(text);
    }

    public static CreateUpdateTransporterRecordDto Record(string deviceNo, DateTime time, double lng, double lat, double speed = 40)
        => new() { DeviceNo = deviceNo, RecordTime = time, Lng = lng, Lat = lat, Speed = speed };

    public Task<JsonNode?> UploadAsync(string deviceNo, DateTime time, double lng, double lat, double speed = 40)
        => SendAsync("POST", "transporter-data/upload", Record(deviceNo, time, lng, lat, speed));

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        // Pooled SQLite connections can keep the file open after the host stops, so the pools are
        // cleared before the delete.
        SqliteConnection.ClearAllPools();
        File.Delete(_database);
    }
}
