/*
 * Declares the maps behind ObjectMapper: create/update DTOs onto entities for create and update,
 * and entities onto read DTOs; members missing on one side, such as CreationTime on record inputs,
 * are left untouched.
 */
using AutoMapper;
using Zalvotia.Ics.Transporter.Infos;
using Zalvotia.Ics.Transporter.Infos.Dtos;
using Zalvotia.Ics.Transporter.Records;
using Zalvotia.Ics.Transporter.Records.Dtos;

namespace Zalvotia.Ics.Transporter;

/// <summary>
/// 运输模块对象映射
/// </summary>
public class TransporterApplicationAutoMapperProfile : Profile
{
    public TransporterApplicationAutoMapperProfile()
    {
        CreateMap<CreateUpdateTransporterRecordDto, TransporterRecord>();
        CreateMap<TransporterRecord, TransporterRecordDto>();
        // No inbound map exists for TransporterData or TransporterDialy.
        CreateMap<TransporterData, TransporterDataDto>();
        CreateMap<CreateUpdateTransporterTripDto, TransporterTrip>();
        CreateMap<TransporterTrip, TransporterTripDto>();
        CreateMap<TransporterDialy, TransporterDialyDto>();
        CreateMap<CreateUpdateTransporterPointDto, TransporterPoint>();
        CreateMap<TransporterPoint, TransporterPointDto>();
    }
}
