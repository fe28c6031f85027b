/*
 * Serves read-only queries over transporter day records. The base service's list methods run on
 * the filtered query below, and a separate method returns the distinct days recorded for one
 * truck.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Zalvotia.Ics.Transporter.Records.Dtos;
using Zalvotia.Ics.Transporter.Permissions;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Content;
using Volo.Abp.Application.Services;

namespace Zalvotia.Ics.Transporter.Records
{
    public class TransporterDialyAppService : ReadOnlyAppService<TransporterDialy, TransporterDialyDto, Guid, TransporterDialyGetListInput>, ITransporterDialyAppService
    {
        public TransporterDialyAppService(ITransporterDialyRepository repository)
            : base(repository)
        {
        }

        protected override async Task<IQueryable<TransporterDialy>> CreateFilteredQueryAsync(TransporterDialyGetListInput input)
        {
            var query = await ReadOnlyRepository.GetQueryableAsync();

            // With no TruckId in the input, no filter is applied and every record is returned.
            return query
                .WhereIf(input.TruckId.HasValue, x => x.TruckId == input.TruckId);
        }

        public virtual async Task<ListResultDto<DateTime>> GetDayListAsync(Guid truckId)
        {
            // Grouping by Day and keeping the keys yields distinct days in ascending order; rows
            // on days 3, 1, 3 give [1, 3]. A truck with no rows gives an empty list.
            var day = (await Repository.GetQueryableAsync()).Where(_ => _.TruckId == truckId).GroupBy(_ => _.Day).OrderBy(_ => _.Key).Select(_ => _.Key);

            return new ListResultDto<DateTime>(await AsyncExecuter.ToListAsync(day));
        }
    }
}
