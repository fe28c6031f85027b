/*
 * Carries transporter points over HTTP: TransporterPointDto is returned,
 * CreateUpdateTransporterPointDto is the JSON body for both create and update, and the list input
 * is read from the query string.
 */
using System;
using Volo.Abp.Application.Dtos;

namespace Zalvotia.Ics.Transporter.Infos.Dtos;

public class TransporterPointDto : EntityDto<Guid>
{
    public string Name { get; set; } = string.Empty;
    public double Lng { get; set; }
    public double Lat { get; set; }
    public double Radius { get; set; }
    public string? Remark { get; set; }
}

public class CreateUpdateTransporterPointDto
{
    public string Name { get; set; } = string.Empty;
    public double Lng { get; set; }
    public double Lat { get; set; }
    public double Radius { get; set; }
    public string? Remark { get; set; }
}

/// <summary>
/// FromQuery fills only properties whose names appear as query keys, so ?Name=x sets Name and
/// leaves Lat, Lng, Radius and Remark null.
/// </summary>
public class TransporterPointGetListInput : PagedResultRequestDto
{
    public string? Name { get; set; }
    public double? Lat { get; set; }
    public double? Lng { get; set; }
    public double? Radius { get; set; }
    public string? Remark { get; set; }
}
