/*
 * EF Core repositories for trucks, tasks and points; only the truck repository adds members: a
 * cache-aside lookup by device number, a duplicate check and cache removal, which share the cache
 * keyed by DeviceNo.
 */
using System;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Volo.Abp.Caching;
using Volo.Abp.Domain.Repositories.EntityFrameworkCore;
using Zalvotia.Ics.Transporter.EntityFrameworkCore;

namespace Zalvotia.Ics.Transporter.Infos;

public class TransporterTruckRepository(IServiceProvider serviceProvider, IDistributedCache<TransporterTruck, string> truckCache)
    : EfCoreRepository<TransporterDbContext, TransporterTruck, Guid>(serviceProvider), ITransporterTruckRepository
{
    /// <summary>
    /// Unknown devices are not cached, so each lookup for one queries the database; a cached truck
    /// is returned unchanged until RemoveCacheAsync runs for that DeviceNo, even after it is
    /// renamed or soft-deleted.
    /// </summary>
    public async Task<TransporterTruck?> GetAsync(string deviceNo)
    {
        var truck = await truckCache.GetAsync(deviceNo);
        if (truck == null)
        {
            truck = await DbContext.TransporterTrucks.FirstOrDefaultAsync(x => x.DeviceNo == deviceNo);
            if (truck != null)
            {
                await truckCache.SetAsync(deviceNo, truck);
            }
        }
        return truck;
    }

    /// <summary>
    /// True when a truck other than id already uses deviceNo.
    /// </summary>
    public Task<bool> CheckDeviceNoAsync(Guid id, string deviceNo) => DbContext.TransporterTrucks.AnyAsync(x => x.Id != id && x.DeviceNo == deviceNo);

    public Task RemoveCacheAsync(string deviceNo) => truckCache.RemoveAsync(deviceNo);
}

public class TransporterTaskRepository(IServiceProvider serviceProvider)
    : EfCoreRepository<TransporterDbContext, TransporterTask, Guid>(serviceProvider), ITransporterTaskRepository;

public class TransporterPointRepository(IServiceProvider serviceProvider)
    : EfCoreRepository<TransporterDbContext, TransporterPoint, Guid>(serviceProvider), ITransporterPointRepository;
