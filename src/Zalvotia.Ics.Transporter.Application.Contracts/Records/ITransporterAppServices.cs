using System;
using System.Threading.Tasks;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Zalvotia.Ics.Transporter.Records.Dtos;

namespace Zalvotia.Ics.Transporter.Records;

/// <summary>
/// 位置记录应用服务
/// </summary>
public interface ITransporterRecordAppService : ICrudAppService<TransporterRecordDto, Guid, TransporterRecordGetListInput, CreateUpdateTransporterRecordDto, CreateUpdateTransporterRecordDto>
{
    /// <summary>
    /// 卡车轨迹
    /// </summary>
    Task<ListResultDto<TransporterRecordMinDto>> GetMinListAsync(TransporterRecordGetListInput input);

    /// <summary>
    /// 所有卡车最新位置
    /// </summary>
    Task<ListResultDto<TransporterRecordTruckPositionDto>> GetAllTruckPositionAsync();

    /// <summary>
    /// 所有卡车当前轨迹数据
    /// </summary>
    Task<ListResultDto<TransporterDataDto>> GetCurrentListAsync();
}

/// <summary>
/// 运输路程应用服务
/// </summary>
public interface ITransporterTripAppService : ICrudAppService<TransporterTripDto, Guid, TransporterTripGetListInput, CreateUpdateTransporterTripDto, CreateUpdateTransporterTripDto>
{
}

/// <summary>
/// 运输日报应用服务
/// </summary>
public interface ITransporterDialyAppService : IReadOnlyAppService<TransporterDialyDto, Guid, TransporterDialyGetListInput>
{
    /// <summary>
    /// 卡车有日报的日期
    /// </summary>
    Task<ListResultDto<DateTime>> GetDayListAsync(Guid truckId);
}
