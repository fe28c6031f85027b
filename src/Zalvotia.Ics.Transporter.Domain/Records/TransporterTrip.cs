/*
 * Links a truck, a task and a collection point; EndTime and the End coordinates are not nullable,
 * so until they are set they hold DateTime.MinValue and 0, with IsEnd kept as a separate flag.
 */
using System;
using Volo.Abp.Domain.Entities;

namespace Zalvotia.Ics.Transporter.Records;

/// <summary>
/// 运输路程：从采料点位到任务目的地
/// </summary>
public class TransporterTrip : Entity<Guid>
{
    public Guid TaskId { get; set; }
    public Guid TruckId { get; set; }
    public string DeviceNo { get; set; } = string.Empty;
    public Guid PointId { get; set; }
    public DateTime StartTime { get; set; }
    public double StartLng { get; set; }
    public double StartLat { get; set; }
    public DateTime EndTime { get; set; }
    public double EndLng { get; set; }
    public double EndLat { get; set; }
    public bool IsEnd { get; set; }
}
