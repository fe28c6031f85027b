using System;
using System.Threading.Tasks;
using Volo.Abp.Domain.Repositories;

namespace Zalvotia.Ics.Transporter.Records;

/// <summary>
/// 位置记录仓储接口
/// </summary>
public interface ITransporterRecordRepository : IRepository<TransporterRecord, Guid>
{
}

/// <summary>
/// 运输路程仓储接口
/// </summary>
public interface ITransporterTripRepository : IRepository<TransporterTrip, Guid>
{
}

/// <summary>
/// 运输日报仓储接口
/// </summary>
public interface ITransporterDialyRepository : IRepository<TransporterDialy, Guid>
{
}

/// <summary>
/// 运输数据仓储接口
/// </summary>
public interface ITransporterDataRepository
{
    /// <summary>
    /// 按卡车存储轨迹点
    /// </summary>
    Task InsertAsync(Guid truckId, TransporterData data);
}
