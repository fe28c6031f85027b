/*
 * Task entity with a time window; Radius is in metres, as DistanceHelper.IsInRange(task, ...)
 * tests it.
 */
using System;
using Volo.Abp.Domain.Entities;

namespace Zalvotia.Ics.Transporter.Infos;

/// <summary>
/// 运输任务，Lng/Lat/Radius 为目的地
/// </summary>
public class TransporterTask : Entity<Guid>
{
    public DateTime StartTime { get; set; }
    public DateTime EndTime { get; set; }
    public double Lng { get; set; }
    public double Lat { get; set; }
    public double Radius { get; set; }
}
