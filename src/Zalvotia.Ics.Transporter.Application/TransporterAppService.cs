using Volo.Abp.Application.Services;

namespace Zalvotia.Ics.Transporter;

/// <summary>
/// 运输模块应用服务基类
/// </summary>
public abstract class TransporterAppService : ApplicationService
{
}
