/*
 * Read shape of a TransporterData track point, filled by the AutoMapper profile; it has no TruckId
 * or Temperature, so those entity values are not returned.
 */
using System;

namespace Zalvotia.Ics.Transporter.Records.Dtos;

public class TransporterDataDto
{
    public DateTime CreationTime { get; set; }
    public DateTime RecordTime { get; set; }
    public string DeviceNo { get; set; } = string.Empty;
    public double Lng { get; set; }
    public double Lat { get; set; }
    public double Speed { get; set; }
    public double Direction { get; set; }
    public double Hdop { get; set; }
    public int GpsState { get; set; }
    public double Accuracy { get; set; }
    public Guid? TaskId { get; set; }
}
