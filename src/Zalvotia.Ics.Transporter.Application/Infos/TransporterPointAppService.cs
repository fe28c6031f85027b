/*
 * Exposes create, read, update, delete and list operations for transporter points through the ABP
 * CRUD base, which does mapping, persistence and permission checks; this class adds only
 * permission names and list filters, and create and update share one DTO.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.Domain.Repositories;
using Zalvotia.Ics.Transporter.Infos.Dtos;

namespace Zalvotia.Ics.Transporter.Infos
{
    public class TransporterPointAppService : CrudAppService<TransporterPoint, TransporterPointDto, Guid, TransporterPointGetListInput, CreateUpdateTransporterPointDto, CreateUpdateTransporterPointDto>,
        ITransporterPointAppService
    {
        private readonly ITransporterPointRepository _repository;

        /// <summary>
        /// Reading one point and listing points share this permission, while create, update and
        /// delete each need their own child permission.
        /// </summary>
        protected override string GetPolicyName { get; set; } = "Transporter.TransporterPoint";
        protected override string GetListPolicyName { get; set; } = "Transporter.TransporterPoint";
        protected override string CreatePolicyName { get; set; } = "Transporter.TransporterPoint.Create";
        protected override string UpdatePolicyName { get; set; } = "Transporter.TransporterPoint.Update";
        protected override string DeletePolicyName { get; set; } = "Transporter.TransporterPoint.Delete";

        public TransporterPointAppService(ITransporterPointRepository repository)
            : base(repository)
        {
            _repository = repository;
        }

        /// <summary>
        /// With no filter values supplied, the base query is returned unchanged.
        /// </summary>
        protected override async Task<IQueryable<TransporterPoint>> CreateFilteredQueryAsync(TransporterPointGetListInput input)
        {
            var query = await base.CreateFilteredQueryAsync(input);
            // Name matches as a substring; coordinates and radius need exact equality; Remark
            // filters whenever non-null, so an empty string matches only empty remarks.
            query = query
                .WhereIf(!input.Name.IsNullOrWhiteSpace(), x => x.Name.Contains(input.Name))
                .WhereIf(input.Lat.HasValue, x => x.Lat == input.Lat)
                .WhereIf(input.Lng.HasValue, x => x.Lng == input.Lng)
                .WhereIf(input.Radius.HasValue, x => x.Radius == input.Radius)
                .WhereIf(input.Remark != null, x => x.Remark == input.Remark);
            return query;
        }
    }
}
