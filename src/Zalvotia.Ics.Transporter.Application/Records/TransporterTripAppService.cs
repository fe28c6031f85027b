/*
 * Provides ABP's standard create, read, update, delete and list operations for TransporterTrip,
 * keyed by Guid, with one DTO for both create and update. Only the list query is customised: it
 * narrows the repository's detailed query by whichever optional filters the input carries.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Zalvotia.Ics.Transporter.Records.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.Domain.Repositories;

namespace Zalvotia.Ics.Transporter.Records;

public class TransporterTripAppService : CrudAppService<TransporterTrip, TransporterTripDto, Guid, TransporterTripGetListInput, CreateUpdateTransporterTripDto, CreateUpdateTransporterTripDto>, ITransporterTripAppService
{
    private readonly ITransporterTripRepository _repository;
    public TransporterTripAppService(ITransporterTripRepository repository)
        : base(repository)
    {
        _repository = repository;
    }

    protected override async Task<IQueryable<TransporterTrip>> CreateFilteredQueryAsync(TransporterTripGetListInput input)
    {
        // Each unset filter is skipped. The time filters form a half-open range on StartTime: with
        // StartTime 8 and EndTime 9, a trip starting at 8 is kept and one starting at 9 is
        // dropped.
        return (await Repository.WithDetailsAsync())
            .WhereIf(input.TaskId.HasValue, x => x.TaskId == input.TaskId)
            .WhereIf(input.TruckId.HasValue, x => x.TruckId == input.TruckId)
            .WhereIf(input.StartTime.HasValue, x => x.StartTime >= input.StartTime)
            .WhereIf(input.EndTime.HasValue, x => x.StartTime < input.EndTime)
            .WhereIf(input.IsEnd.HasValue, x => x.IsEnd == input.IsEnd);
    }
}
