using System;
using Volo.Abp.Application.Services;
using Zalvotia.Ics.Transporter.Infos.Dtos;

namespace Zalvotia.Ics.Transporter.Infos;

/// <summary>
/// 运输地点应用服务
/// </summary>
public interface ITransporterPointAppService : ICrudAppService<TransporterPointDto, Guid, TransporterPointGetListInput, CreateUpdateTransporterPointDto, CreateUpdateTransporterPointDto>
{
}
