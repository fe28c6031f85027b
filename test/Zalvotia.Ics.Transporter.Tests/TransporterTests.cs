/*
 * End-to-end tests that each start their own TransporterHost and drive the transporter module
 * mostly through its HTTP API. They cover position uploads, trip detection between a loading point
 * and a task area, the truck cache by device number, CRUD and filters for records, points, trips
 * and daily reports, and DistanceHelper. A few steps go to repositories or the DbContext directly,
 * either to set up data or to get past the cache. Every host is disposed at the end of its test,
 * which deletes its database file.
 */
using System;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Hosting;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp;
using Xunit;
using Zalvotia.Ics.Transporter.EntityFrameworkCore;
using Zalvotia.Ics.Transporter.Infos;
using Zalvotia.Ics.Transporter.Records;
using Zalvotia.Ics.Transporter.Utils;

namespace Zalvotia.Ics.Transporter.Tests;

public class TransporterTests
{
    [Fact]
    public async Task Upload_StoresRecordAndTrackAndOpensOneDialy()
    {
        using var host = new TransporterHost();
        var truck = await host.AddTruckAsync("DEV1");
        await host.UploadAsync("DEV1", DateTime.Now.AddMinutes(-1), 116.3, 39.8);
        await host.UploadAsync("DEV1", DateTime.Now, 116.31, 39.81);
        // "DEV2" has no truck, and the total of 2 in the last assertion shows this upload stored
        // no record.
        await host.UploadAsync("DEV2", DateTime.Now, 116.32, 39.82);

        Assert.Equal(2, await host.CountAsync($"transporter-record?truckId={truck.Id}"));
        // Each accepted upload also writes one track row for the truck, so the count matches the
        // two records.
        Assert.Equal(2, await host.InScopeAsync(sp => sp.GetRequiredService<TransporterDbContext>().TransporterDatas.CountAsync(x => x.TruckId == truck.Id)));
        // The latest position is the later of the two uploads, 116.31, not the first one.
        Assert.Equal(116.31, (double)(await host.ItemsAsync("transporter-record/all-truck-position"))[0]!["lng"]!);
        // Two uploads on the same day lead to a single daily report for the truck.
        Assert.Equal(1, await host.CountAsync($"transporter-dialy?truckId={truck.Id}"));
        Assert.Equal(2, await host.CountAsync("transporter-record"));
    }

    [Fact]
    public async Task UploadList_StoresEveryRecordAndCachesTheLast()
    {
        using var host = new TransporterHost();
        await host.AddTruckAsync("DEV1");
        var now = DateTime.Now;
        await host.SendAsync("POST", "transporter-data/upload-list", new[]
        {
            TransporterHost.Record("DEV1", now.AddMinutes(-2), 116.3, 39.8),
            TransporterHost.Record("DEV1", now.AddMinutes(-1), 116.31, 39.81),
            TransporterHost.Record("DEV1", now, 116.32, 39.82)
        });

        Assert.Equal(3, await host.CountAsync("transporter-record"));
        // After a batch the cached position is the last item, 116.32, and the current-list
        // endpoint reports the same point.
        Assert.Equal(116.32, (double)(await host.ItemsAsync("transporter-record/all-truck-position"))[0]!["lng"]!);
        Assert.Equal(116.32, (double)(await host.ItemsAsync("transporter-record/current-list"))[0]!["lng"]!);
    }

    /// <summary>
    /// Each case first stops near the point at 116.3,39.8 (speed 2, about 14 m from its centre,
    /// radius 300) and then stops near the task at 116.4,39.9 (speed 3). Cases 1 and 2 take 60
    /// minutes in single and batch upload and expect a trip. Case 3 takes only 2 minutes and case 4
    /// takes 200; neither expects a trip. In case 5 the end lies at 117.0, about 51 km east of the
    /// task, far beyond its 500 m radius.
    /// </summary>
    [Theory]
    [InlineData(false, -60, 116.4, true)]
    [InlineData(true, -60, 116.4, true)]
    [InlineData(false, -2, 116.4, false)]
    [InlineData(false, -200, 116.4, false)]
    [InlineData(true, -60, 117.0, false)]
    public async Task Trip_RecordedFromPointStopToRunningTaskStop(bool batch, int minutesAtPoint, double endLng, bool recorded)
    {
        using var host = new TransporterHost();
        await host.AddTruckAsync("DEV1");
        var now = DateTime.Now;
        // The task runs from five hours ago to one hour ahead, so both stops fall inside its time
        // window.
        var task = await host.InScopeAsync(sp => sp.GetRequiredService<ITransporterTaskRepository>().InsertAsync(
            new TransporterTask { StartTime = now.AddHours(-5), EndTime = now.AddHours(1), Lng = 116.4, Lat = 39.9, Radius = 500 }));
        var point = await host.SendAsync("POST", "transporter-point", new { Name = "Quarry", Lng = 116.3, Lat = 39.8, Radius = 300 });
        var stops = new[] { TransporterHost.Record("DEV1", now.AddMinutes(minutesAtPoint), 116.3001, 39.8001, 2), TransporterHost.Record("DEV1", now, endLng, 39.9001, 3) };
        if (batch)
        {
            await host.SendAsync("POST", "transporter-data/upload-list", stops);
        }
        else
        {
            await host.SendAsync("POST", "transporter-data/upload", stops[0]);
            await host.SendAsync("POST", "transporter-data/upload", stops[1]);
        }

        var trips = await host.ItemsAsync("transporter-trip?isEnd=true");
        Assert.Equal(recorded ? 1 : 0, trips.Count);
        if (recorded)
        {
            Assert.Equal(task.Id, (Guid)trips[0]!["taskId"]!);
            Assert.Equal((Guid)point!["id"]!, (Guid)trips[0]!["pointId"]!);
            // A trip starts at the time of the point stop and ends at the time of the task stop;
            // both must survive the JSON round trip exactly.
            Assert.Equal(stops[0].RecordTime, (DateTime)trips[0]!["startTime"]!);
            Assert.Equal(now, (DateTime)trips[0]!["endTime"]!);
        }
    }

    [Fact]
    public async Task GetTruck_ReadsAgainFromCache()
    {
        using var host = new TransporterHost();
        var truck = await host.AddTruckAsync("DEV1");
        Assert.Equal(truck.Id, (Guid)(await host.GetAsync("transporter-data/truck?deviceNo=DEV1"))!["id"]!);
        // Raw SQL removes the row behind the repository's back, so the cache is never told; a
        // second lookup that still finds the truck proves it came from the cache.
        await host.InScopeAsync(sp => sp.GetRequiredService<TransporterDbContext>().Database.ExecuteSqlRawAsync("DELETE FROM TransporterTrucks"));
        Assert.Equal(truck.Id, (Guid)(await host.GetAsync("transporter-data/truck?deviceNo=DEV1"))!["id"]!);
    }

    [Fact]
    public async Task Records_CrudAndFilters()
    {
        using var host = new TransporterHost();
        var (truckId, taskId, now) = (Guid.NewGuid(), Guid.NewGuid(), DateTime.Now);
        var first = await host.SendAsync("POST", "transporter-record", new { TruckId = truckId, TaskId = taskId, DeviceNo = "DEV1", RecordTime = now.AddHours(-2) });
        await host.SendAsync("POST", "transporter-record", new { TruckId = truckId, DeviceNo = "DEV1", RecordTime = now });
        await host.SendAsync("POST", "transporter-record", new { TruckId = Guid.NewGuid(), DeviceNo = "DEV2", RecordTime = now });
        var id = (Guid)first!["id"]!;

        await host.SendAsync("PUT", $"transporter-record/{id}", new { TruckId = truckId, TaskId = taskId, DeviceNo = "DEV1", RecordTime = now.AddHours(-2), Lng = 117.0 });
        Assert.Equal(117.0, (double)(await host.GetAsync($"transporter-record/{id}"))!["lng"]!);
        Assert.Equal(2, await host.CountAsync($"transporter-record?truckId={truckId}"));
        // The window from now-1h to now+1h leaves out the first record at now-2h, so only one of
        // this truck's two records counts; ":s" writes the sortable yyyy-MM-ddTHH:mm:ss form.
        Assert.Equal(1, await host.CountAsync($"transporter-record?truckId={truckId}&startTime={now.AddHours(-1):s}&endTime={now.AddHours(1):s}"));
        Assert.Equal(id, (Guid)(await host.ItemsAsync($"transporter-record?taskId={taskId}"))[0]!["id"]!);
        // Three records exist in total, so skipping 2 with a page size of 2 leaves exactly one.
        Assert.Single(await host.ItemsAsync("transporter-record?skipCount=2&maxResultCount=2"));

        await host.SendAsync("DELETE", $"transporter-record/{id}");
        Assert.Equal(0, await host.CountAsync($"transporter-record?taskId={taskId}"));
    }

    [Fact]
    public async Task MinList_ReturnsTrackInWindowWithoutZeroPositions()
    {
        using var host = new TransporterHost();
        var truck = await host.AddTruckAsync("DEV1");
        var now = DateTime.Now;
        await host.UploadAsync("DEV1", now.AddHours(-2), 116.1, 39.8);
        await host.UploadAsync("DEV1", now.AddMinutes(-30), 116.2, 39.8);
        await host.UploadAsync("DEV1", now.AddMinutes(-20), 0, 0);

        // With a start one hour back and no end time, the record from two hours ago drops out; the
        // 0,0 upload inside the window is expected to be left out as well, so only 116.2 remains.
        var items = await host.ItemsAsync($"transporter-record/min-list?truckId={truck.Id}&startTime={now.AddHours(-1):s}");
        Assert.Equal(116.2, (double)Assert.Single(items)!["lng"]!);
    }

    [Fact]
    public async Task AllTruckPosition_ListsTrucksNotDeletedWithLastPosition()
    {
        using var host = new TransporterHost();
        var truck = await host.AddTruckAsync("DEV1");
        var deleted = await host.AddTruckAsync("DEV2");
        // The deleted truck is removed through the repository before any upload, and the list must
        // not include it.
        await host.InScopeAsync(async sp => { await sp.GetRequiredService<ITransporterTruckRepository>().DeleteAsync(deleted.Id); return 0; });
        await host.UploadAsync("DEV1", DateTime.Now, 116.3, 39.8);

        var item = Assert.Single(await host.ItemsAsync("transporter-record/all-truck-position"))!;
        Assert.Equal(truck.Id, (Guid)item["truckId"]!);
        Assert.Equal("Truck DEV1", (string)item["truckName"]!);
        Assert.Equal(39.8, (double)item["lat"]!);
    }

    [Fact]
    public async Task CurrentList_HoldsTrucksThatUploaded()
    {
        using var host = new TransporterHost();
        await host.AddTruckAsync("DEV1");
        await host.AddTruckAsync("DEV2");
        // DEV1 is registered but never uploads, so only DEV2 shows up in the current list.
        await host.UploadAsync("DEV2", DateTime.Now, 116.3, 39.8);

        var item = Assert.Single(await host.ItemsAsync("transporter-record/current-list"))!;
        Assert.Equal("DEV2", (string)item["deviceNo"]!);
    }

    [Fact]
    public async Task Points_CrudFiltersAndPermissions()
    {
        using var host = new TransporterHost();
        var point = await host.SendAsync("POST", "transporter-point", new { Name = "North Quarry", Lng = 116.3, Lat = 39.8, Radius = 300, Remark = "sand" });
        await host.SendAsync("POST", "transporter-point", new { Name = "South Pit", Lng = 116.5, Lat = 39.6, Radius = 200 });
        var id = (Guid)point!["id"]!;

        await host.SendAsync("PUT", $"transporter-point/{id}", new { Name = "North Quarry", Lng = 116.3, Lat = 39.8, Radius = 400, Remark = "sand" });
        Assert.Equal(400, (double)(await host.GetAsync($"transporter-point/{id}"))!["radius"]!);
        // Every filter must match only the first point; "name=Quarry" finds "North Quarry" but not
        // "South Pit", and "radius=400" checks the updated value.
        foreach (var filter in new[] { "name=Quarry", "lat=39.8", "lng=116.3", "radius=400", "remark=sand" })
        {
            Assert.Equal(id, (Guid)Assert.Single(await host.ItemsAsync($"transporter-point?{filter}"))!["id"]!);
        }

        // A derived host built with the "GrantedPermissions:3" setting set to empty must answer
        // DELETE with 403; the original host keeps its settings and can still delete.
        using var restricted = host.WithWebHostBuilder(builder => builder.UseSetting("GrantedPermissions:3", ""));
        Assert.Equal(HttpStatusCode.Forbidden, (await restricted.CreateClient().DeleteAsync($"/api/app/transporter-point/{id}")).StatusCode);
        await host.SendAsync("DELETE", $"transporter-point/{id}");
        // CreateClient is used here because SendAsync would throw on the expected 404.
        Assert.Equal(HttpStatusCode.NotFound, (await host.CreateClient().GetAsync($"/api/app/transporter-point/{id}")).StatusCode);
    }

    [Fact]
    public async Task Trips_CrudAndFilters()
    {
        using var host = new TransporterHost();
        var (taskId, truckId, now) = (Guid.NewGuid(), Guid.NewGuid(), DateTime.Now);
        var trip = await host.SendAsync("POST", "transporter-trip", new { TaskId = taskId, TruckId = truckId, DeviceNo = "DEV1", StartTime = now.AddHours(-2), IsEnd = true });
        await host.SendAsync("POST", "transporter-trip", new { TaskId = Guid.NewGuid(), TruckId = Guid.NewGuid(), DeviceNo = "DEV2", StartTime = now, IsEnd = false });
        var id = (Guid)trip!["id"]!;

        await host.SendAsync("PUT", $"transporter-trip/{id}", new { TaskId = taskId, TruckId = truckId, DeviceNo = "DEV9", StartTime = now.AddHours(-2), IsEnd = true });
        Assert.Equal("DEV9", (string)(await host.GetAsync($"transporter-trip/{id}"))!["deviceNo"]!);
        // The window from now-3h to now-1h holds only the first trip's start at now-2h; each
        // filter on its own must pick out that one trip.
        foreach (var filter in new[] { $"taskId={taskId}", $"truckId={truckId}", $"startTime={now.AddHours(-3):s}&endTime={now.AddHours(-1):s}", "isEnd=true" })
        {
            Assert.Equal(id, (Guid)Assert.Single(await host.ItemsAsync($"transporter-trip?{filter}"))!["id"]!);
        }
        await host.SendAsync("DELETE", $"transporter-trip/{id}");
        // Of the two trips only the second one is left after the delete.
        Assert.Equal(1, await host.CountAsync("transporter-trip"));
    }

    [Fact]
    public async Task Dialies_ListByTruckAndDaysInOrder()
    {
        using var host = new TransporterHost();
        var truckId = Guid.NewGuid();
        var dialy = await host.InScopeAsync(async sp =>
        {
            var repository = sp.GetRequiredService<ITransporterDialyRepository>();
            // Reports are inserted directly. The second insert belongs to another truck and must
            // not be counted; today is inserted before yesterday to check the sort order.
            await repository.InsertAsync(new TransporterDialy(Guid.NewGuid(), null, truckId, DateTime.Today));
            await repository.InsertAsync(new TransporterDialy(Guid.NewGuid(), null, Guid.NewGuid(), DateTime.Today));
            return await repository.InsertAsync(new TransporterDialy(Guid.NewGuid(), null, truckId, DateTime.Today.AddDays(-1)));
        });

        Assert.Equal(2, await host.CountAsync($"transporter-dialy?truckId={truckId}"));
        Assert.Equal(truckId, (Guid)(await host.GetAsync($"transporter-dialy/{dialy.Id}"))!["truckId"]!);
        var days = (await host.ItemsAsync($"transporter-dialy/day-list?truckId={truckId}")).Select(x => (DateTime)x!).ToList();
        // The day list comes back in ascending order, yesterday then today, whatever the insert
        // order.
        Assert.Equal([DateTime.Today.AddDays(-1), DateTime.Today], days);
    }

    [Fact]
    public async Task TruckChange_RefusesUsedDeviceNoAndDropsCachedTruck()
    {
        using var host = new TransporterHost();
        var first = await host.AddTruckAsync("DEV1");
        var second = await host.AddTruckAsync("DEV2");
        // This lookup puts DEV1 in the cache, so the later checks show that the cache is refreshed
        // and cleared when the truck changes.
        await host.GetAsync("transporter-data/truck?deviceNo=DEV1");

        using (var scope = host.Services.CreateScope())
        {
            var repository = scope.ServiceProvider.GetRequiredService<ITransporterTruckRepository>();
            var truck = await repository.GetAsync(second.Id);
            truck.DeviceNo = "DEV1";
            var error = await Assert.ThrowsAsync<UserFriendlyException>(() => repository.UpdateAsync(truck));
            // Moving another truck onto a device number already in use fails with this message and
            // code.
            Assert.Equal(("TruckDeviceNoExisted", "25001"), (error.Message, error.Code));
            await Assert.ThrowsAsync<UserFriendlyException>(() => repository.InsertAsync(new TransporterTruck(Guid.NewGuid(), "Copy", "DEV1")));
            // A new truck with an unused number is still accepted after the two rejected writes.
            await repository.InsertAsync(new TransporterTruck(Guid.NewGuid(), "Third", "DEV3"));
        }
        // After the rejected writes, DEV1 still belongs to exactly one truck row.
        Assert.Equal(1, await host.InScopeAsync(sp => sp.GetRequiredService<TransporterDbContext>().TransporterTrucks.CountAsync(x => x.DeviceNo == "DEV1")));

        await host.InScopeAsync(async sp =>
        {
            var repository = sp.GetRequiredService<ITransporterTruckRepository>();
            var truck = await repository.GetAsync(first.Id);
            truck.Name = "Renamed";
            return await repository.UpdateAsync(truck);
        });
        // The new name is returned even though DEV1 was cached before the update, so the update
        // replaced or dropped the cached entry.
        Assert.Equal("Renamed", (string)(await host.GetAsync("transporter-data/truck?deviceNo=DEV1"))!["name"]!);
        await host.InScopeAsync(async sp => { await sp.GetRequiredService<ITransporterTruckRepository>().DeleteAsync(first.Id); return 0; });
        // Once the truck is deleted, the lookup returns an empty result instead of the stale
        // cached truck.
        Assert.Null(await host.GetAsync("transporter-data/truck?deviceNo=DEV1"));
    }

    [Fact]
    public void DistanceHelper_IsInRangeWithinRadiusOnly()
    {
        var point = new TransporterPoint { Lng = 116.3, Lat = 39.8, Radius = 300 };
        // A lat change of 0.002° is about 222 m, inside the 300 m radius; 0.004° is about 445 m,
        // outside.
        Assert.True(DistanceHelper.IsInRange(point, 116.3, 39.802));
        Assert.False(DistanceHelper.IsInRange(point, 116.3, 39.804));
        // At latitude 39.8 a lng change of 0.0035° is roughly 299 m, just inside 300, which shows
        // the overload for tasks works the same way.
        Assert.True(DistanceHelper.IsInRange(new TransporterTask { Lng = 116.3, Lat = 39.8, Radius = 300 }, 116.3035, 39.8));
    }
}
