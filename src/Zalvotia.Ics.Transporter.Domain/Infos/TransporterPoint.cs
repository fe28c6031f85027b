/*
 * Collection point entity; Radius is the metre range that DistanceHelper.IsInRange compares with
 * the distance to Lng/Lat.
 */
using System;
using Volo.Abp.Domain.Entities;

namespace Zalvotia.Ics.Transporter.Infos;

/// <summary>
/// 运输地点（采料点位）
/// </summary>
public class TransporterPoint : Entity<Guid>
{
    public string Name { get; set; } = string.Empty;
    public double Lng { get; set; }
    public double Lat { get; set; }
    public double Radius { get; set; }
    public string? Remark { get; set; }
}
