/*
 * Entity holding a TruckId, a Day and an optional TenantId; HTTP routes only read it, and TenantId
 * is not mapped to its DTO.
 */
using System;
using Volo.Abp.Domain.Entities;

namespace Zalvotia.Ics.Transporter.Records;

/// <summary>
/// 运输日报，每车每天一条
/// </summary>
public class TransporterDialy : Entity<Guid>
{
    public Guid? TenantId { get; set; }
    public Guid TruckId { get; set; }
    public DateTime Day { get; set; }

    public TransporterDialy(Guid id, Guid? tenantId, Guid truckId, DateTime day) : base(id)
    {
        TenantId = tenantId;
        TruckId = truckId;
        Day = day;
    }
}
