/*
 * Shapes for TransporterRecord over HTTP: the full read DTO, one body shared by upload,
 * upload-list, create and update, a query-bound list input, and two reduced shapes returned by the
 * min-list and all-truck-position routes.
 */
using System;
using Volo.Abp.Application.Dtos;

namespace Zalvotia.Ics.Transporter.Records.Dtos;

public class TransporterRecordDto : EntityDto<Guid>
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
    public DateTime CreationTime { get; set; }
}

/// <summary>
/// Has no CreationTime, so a record mapped from it keeps the entity's DateTime.Now default, and an
/// update leaves the stored value as it was.
/// </summary>
public class CreateUpdateTransporterRecordDto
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
}

/// <summary>
/// Bound by FromQuery for both the list and min-list routes; StartTime and EndTime are parsed in
/// invariant culture.
/// </summary>
public class TransporterRecordGetListInput : PagedResultRequestDto
{
    public Guid? TruckId { get; set; }
    public DateTime? StartTime { get; set; }
    public DateTime? EndTime { get; set; }
    public Guid? TaskId { get; set; }
}

public class TransporterRecordMinDto
{
    public DateTime RecordTime { get; set; }
    public double Lng { get; set; }
    public double Lat { get; set; }
}

public class TransporterRecordTruckPositionDto
{
    public Guid TruckId { get; set; }
    public string? TruckName { get; set; }
    public DateTime RecordTime { get; set; }
    public double Lng { get; set; }
    public double Lat { get; set; }
}
