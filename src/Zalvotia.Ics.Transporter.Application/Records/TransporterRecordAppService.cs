/*
 * Serves transporter records through the ABP CRUD base and adds filters and three read endpoints.
 * List queries pass through CreateFilteredQueryAsync, which narrows the base query by truck, time
 * window and task. GetMinListAsync reuses that query and projects it down to coordinates. The two
 * current-state methods load every truck from the truck repository. They then look each truck up
 * by id in a distributed cache, one cache call per truck, instead of reading the record table.
 */
using Zalvotia.Ics.Transporter.Infos;
using Zalvotia.Ics.Transporter.Records.Dtos;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.Caching;
using Volo.Abp.Domain.Repositories;

namespace Zalvotia.Ics.Transporter.Records;

public class TransporterRecordAppService : CrudAppService<TransporterRecord, TransporterRecordDto, Guid, TransporterRecordGetListInput, CreateUpdateTransporterRecordDto, CreateUpdateTransporterRecordDto>, ITransporterRecordAppService
{
    /// <summary>
    /// Keyed by truck id, this cache supplies the latest time and coordinates that
    /// GetAllTruckPositionAsync copies into each truck's entry.
    /// </summary>
    protected IDistributedCache<TransporterRecordDto, Guid> CurrentRecordCache => LazyServiceProvider.GetRequiredService<IDistributedCache<TransporterRecordDto, Guid>>();
    protected IDistributedCache<TransporterDataDto, Guid> CurrentDataCache => LazyServiceProvider.GetRequiredService<IDistributedCache<TransporterDataDto, Guid>>();
    protected ITransporterTruckRepository TruckRepository => LazyServiceProvider.LazyGetRequiredService<ITransporterTruckRepository>();
    public TransporterRecordAppService(ITransporterRecordRepository repository) : base(repository)
    {
    }

    /// <summary>
    /// Each filter applies only when its input value is set. The time window is half-open, so a
    /// record stamped exactly at EndTime is excluded.
    /// </summary>
    protected override async Task<IQueryable<TransporterRecord>> CreateFilteredQueryAsync(TransporterRecordGetListInput input)
    {
        return (await base.CreateFilteredQueryAsync(input))
            .WhereIf(input.TruckId.HasValue, x => x.TruckId == input.TruckId)
            .WhereIf(input.StartTime.HasValue, x => x.RecordTime >= input.StartTime!.Value)
            .WhereIf(input.EndTime.HasValue, x => x.RecordTime < input.EndTime!.Value)
            .WhereIf(input.TaskId.HasValue, x => x.TaskId == input.TaskId);
    }

    public virtual async Task<ListResultDto<TransporterRecordMinDto>> GetMinListAsync(TransporterRecordGetListInput input)
    {
        var query = (await CreateFilteredQueryAsync(input)).Select(x => new TransporterRecordMinDto { RecordTime = x.RecordTime, Lng = x.Lng, Lat = x.Lat });

        var records = await AsyncExecuter.ToListAsync(query);

        return new ListResultDto<TransporterRecordMinDto>(
            records.Where(x => x.Lng > 0 && x.Lat > 0).ToList()
        );
    }

    public virtual async Task<ListResultDto<TransporterRecordTruckPositionDto>> GetAllTruckPositionAsync()
    {
        var trucks = await TruckRepository.GetListAsync();

        // A truck with no cached record keeps default time and coordinates but still appears in
        // the result.
        var dtos = trucks.Select(item => new TransporterRecordTruckPositionDto { TruckId = item.Id, TruckName = item.Name }).ToList();
        foreach (var dto in dtos)
        {
            var truck = trucks.FirstOrDefault(x => x.Id == dto.TruckId);
            if (truck is not null)
            {
                dto.TruckName = truck.Name;
            }
            var cacheDto = await CurrentRecordCache.GetAsync(dto.TruckId);
            if (cacheDto is not null)
            {
                dto.RecordTime = cacheDto.RecordTime;
                dto.Lng = cacheDto.Lng;
                dto.Lat = cacheDto.Lat;
            }
        }

        return new ListResultDto<TransporterRecordTruckPositionDto>(dtos);
    }

    public virtual async Task<ListResultDto<TransporterDataDto>> GetCurrentListAsync()
    {
        var trucks = await TruckRepository.GetListAsync();

        List<TransporterDataDto> dtos = [];
        foreach (var truck in trucks)
        {
            // A truck with no cached data is left out, so the returned list can be shorter than
            // the truck count.
            var cacheDto = await CurrentDataCache.GetAsync(truck.Id);
            if (cacheDto is not null)
            {
                dtos.Add(cacheDto);
            }
        }

        return new ListResultDto<TransporterDataDto>(dtos);
    }
}
