/*
 * Read DTO for TransporterDialy rows and its list query, whose TruckId comes from the query
 * string.
 */
using System;
using Volo.Abp.Application.Dtos;

namespace Zalvotia.Ics.Transporter.Records.Dtos;

public class TransporterDialyDto : EntityDto<Guid>
{
    public Guid TruckId { get; set; }
    public DateTime Day { get; set; }
}

public class TransporterDialyGetListInput : PagedResultRequestDto
{
    public Guid? TruckId { get; set; }
}
