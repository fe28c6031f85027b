/*
 * Shapes for TransporterTrip over HTTP: a read DTO, one JSON body for both create and update, and
 * a list input built from the query string; the body holds every read member except Id, which
 * comes from the route on update.
 */
using System;
using Volo.Abp.Application.Dtos;

namespace Zalvotia.Ics.Transporter.Records.Dtos;

public class TransporterTripDto : EntityDto<Guid>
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

public class CreateUpdateTransporterTripDto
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

/// <summary>
/// Filters stay null when their key is absent; ?IsEnd=true sets true, while an empty ?IsEnd= also
/// gives null.
/// </summary>
public class TransporterTripGetListInput : PagedResultRequestDto
{
    public Guid? TaskId { get; set; }
    public Guid? TruckId { get; set; }
    public DateTime? StartTime { get; set; }
    public DateTime? EndTime { get; set; }
    public bool? IsEnd { get; set; }
}
