/*
 * Stored track point of a truck, with its device, times, position and motion readings, returned
 * through TransporterDataDto, which leaves out TruckId and Temperature.
 */
using System;
using Volo.Abp.Domain.Entities;

namespace Zalvotia.Ics.Transporter.Records;

/// <summary>
/// 历史轨迹点
/// </summary>
public class TransporterData : Entity<Guid>
{
    public Guid TruckId { get; set; }
    public DateTime CreationTime { get; set; }
    public DateTime RecordTime { get; set; }
    public string DeviceNo { get; set; }
    public double Lng { get; set; }
    public double Lat { get; set; }
    public double Speed { get; set; }
    public double Direction { get; set; }
    public double Temperature { get; set; }
    public double Hdop { get; set; }
    public int GpsState { get; set; }
    public double Accuracy { get; set; }
    public Guid? TaskId { get; set; }

    /// <summary>
    /// TruckId and Accuracy are not parameters: TransporterDataRepository.InsertAsync(truckId,
    /// data) sets TruckId before inserting, and Accuracy stays 0 unless assigned afterwards.
    /// </summary>
    public TransporterData(Guid id, DateTime creationTime, DateTime recordTime, string deviceNo, double lng, double lat, double speed, double direction, double temperature, double hdop, int gpsState, Guid? taskId)
        : base(id)
    {
        CreationTime = creationTime;
        RecordTime = recordTime;
        DeviceNo = deviceNo;
        Lng = lng;
        Lat = lat;
        Speed = speed;
        Direction = direction;
        Temperature = temperature;
        Hdop = hdop;
        GpsState = gpsState;
        TaskId = taskId;
    }
}
