/*
 * Handles local change events for TransporterTruck entities: a change whose device number fails
 * the repository check is rejected, otherwise the cache entry for that device number is evicted.
 */
using System.Threading.Tasks;
using Zalvotia.Ics.Transporter.Infos;
using Microsoft.Extensions.Logging;
using Volo.Abp;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Entities.Events;
using Volo.Abp.EventBus;

namespace Zalvotia.Ics.Transporter.LocalEventHandlers;

public class TruckLocalEventHandler : ILocalEventHandler<EntityChangedEventData<TransporterTruck>>, ITransientDependency
{
    protected readonly ITransporterTruckRepository TruckRepository;

    public TruckLocalEventHandler(ITransporterTruckRepository truckRepository)
    {
        TruckRepository = truckRepository;
    }

    public async Task HandleEventAsync(EntityChangedEventData<TransporterTruck> eventData)
    {
        var entity = eventData.Entity;
        // A deleted truck skips the check. When the check returns true, the exception throws
        // before eviction, so the cache is left untouched.
        if (!entity.IsDeleted && await TruckRepository.CheckDeviceNoAsync(entity.Id, entity.DeviceNo))
        {
            throw new UserFriendlyException("TruckDeviceNoExisted", "25001", entity.DeviceNo, null, LogLevel.Warning);
        }
        await TruckRepository.RemoveCacheAsync(eventData.Entity.DeviceNo);
    }
}
