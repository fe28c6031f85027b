namespace Zalvotia.Ics.Transporter.Permissions;

/// <summary>
/// 运输模块权限
/// </summary>
public static class TransporterPermissions
{
}
