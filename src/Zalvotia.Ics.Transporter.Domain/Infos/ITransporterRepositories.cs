using System;
using System.Threading.Tasks;
using Volo.Abp.Domain.Repositories;

namespace Zalvotia.Ics.Transporter.Infos;

/// <summary>
/// 运输卡车仓储接口
/// </summary>
public interface ITransporterTruckRepository : IRepository<TransporterTruck, Guid>
{
    /// <summary>
    /// 按车载定位模块编号获取卡车（经缓存），没有时返回 null
    /// </summary>
    Task<TransporterTruck?> GetAsync(string deviceNo);

    /// <summary>
    /// 其他卡车是否已使用该编号
    /// </summary>
    Task<bool> CheckDeviceNoAsync(Guid id, string deviceNo);

    /// <summary>
    /// 移除该编号的卡车缓存
    /// </summary>
    Task RemoveCacheAsync(string deviceNo);
}

/// <summary>
/// 运输任务仓储接口
/// </summary>
public interface ITransporterTaskRepository : IRepository<TransporterTask, Guid>
{
}

/// <summary>
/// 运输地点仓储接口
/// </summary>
public interface ITransporterPointRepository : IRepository<TransporterPoint, Guid>
{
}
