/*
 * Position record; CreationTime defaults to DateTime.Now, which is local server time rather than
 * UTC, set when the object is built, and mapping from CreateUpdateTransporterRecordDto does not
 * overwrite it.
 */
using System;
using Volo.Abp.Domain.Entities;

namespace Zalvotia.Ics.Transporter.Records;

/// <summary>
/// 位置记录
/// </summary>
public class TransporterRecord : Entity<Guid>
{
    public Guid TruckId { get; set; }
    public Guid? TaskId { get; set; }
    public string DeviceNo { get; set; } = string.Empty;
    public DateTime RecordTime { get; set; }
    public double Lng { get; set; }
    public double Lat { get; set; }
    public double Speed { get; set; }
    public double Direction { get; set; }
    public double Temperature { get; set; }
    public double Hdop { get; set; }
    public int GpsState { get; set; }
    public DateTime CreationTime { get; set; } = DateTime.Now;
}
