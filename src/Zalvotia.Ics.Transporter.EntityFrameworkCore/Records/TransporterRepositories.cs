/*
 * EF Core repositories for records, trips, daily entries and track points; only the track-point
 * repository adds a member.
 */
using System;
using System.Threading.Tasks;
using Volo.Abp.Domain.Repositories.EntityFrameworkCore;
using Zalvotia.Ics.Transporter.EntityFrameworkCore;

namespace Zalvotia.Ics.Transporter.Records;

public class TransporterRecordRepository(IServiceProvider serviceProvider)
    : EfCoreRepository<TransporterDbContext, TransporterRecord, Guid>(serviceProvider), ITransporterRecordRepository;

public class TransporterTripRepository(IServiceProvider serviceProvider)
    : EfCoreRepository<TransporterDbContext, TransporterTrip, Guid>(serviceProvider), ITransporterTripRepository;

public class TransporterDialyRepository(IServiceProvider serviceProvider)
    : EfCoreRepository<TransporterDbContext, TransporterDialy, Guid>(serviceProvider), ITransporterDialyRepository;

public class TransporterDataRepository(IServiceProvider serviceProvider)
    : EfCoreRepository<TransporterDbContext, TransporterData, Guid>(serviceProvider), ITransporterDataRepository
{
    /// <summary>
    /// The TransporterData constructor takes no truck id, so this overload sets TruckId on the
    /// passed entity before the base InsertAsync; the caller's object keeps that TruckId.
    /// </summary>
    public async Task InsertAsync(Guid truckId, TransporterData data)
    {
        data.TruckId = truckId;
        await InsertAsync(data);
    }
}
