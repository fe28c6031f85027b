/*
 * Truck entity looked up by DeviceNo; IsDeleted implements ISoftDelete, and the DbContext query
 * filter hides rows where it is true.
 */
using System;
using Volo.Abp;
using Volo.Abp.Domain.Entities;

namespace Zalvotia.Ics.Transporter.Infos;

/// <summary>
/// 运输卡车
/// </summary>
public class TransporterTruck : Entity<Guid>, ISoftDelete
{
    public Guid? TenantId { get; set; }
    public string Name { get; set; }
    public string DeviceNo { get; set; }
    public bool IsDeleted { get; set; }

    public TransporterTruck(Guid id, string name, string deviceNo) : base(id)
    {
        Name = name;
        DeviceNo = deviceNo;
    }
}
