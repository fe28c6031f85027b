/*
 * Builds a minimal-API host: AddAbp's scan, a SQLite TransporterDbContext, AutoMapper and an
 * in-memory distributed cache supply services, and the schema is created before requests are
 * served. A middleware answers two ABP exception types as JSON, then MapReadOnly and MapCrud lay
 * out /api/app routes in ABP's conventional controller shape, with list inputs parsed from the
 * query string by FromQuery.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.Application.Services;
using Volo.Abp.Authorization;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Entities;
using Zalvotia.Ics.Transporter;
using Zalvotia.Ics.Transporter.EntityFrameworkCore;
using Zalvotia.Ics.Transporter.Infos;
using Zalvotia.Ics.Transporter.Infos.Dtos;
using Zalvotia.Ics.Transporter.Records;
using Zalvotia.Ics.Transporter.Records.Dtos;

var builder = WebApplication.CreateBuilder(args);
// Registers each non-abstract ITransientDependency class in these two assemblies and in the ABP
// types' own assembly, under itself and its interfaces, so services resolve by class or by
// interface.
builder.Services.AddAbp(typeof(TransporterAppService).Assembly, typeof(TransporterDbContext).Assembly);
builder.Services.AddDbContext<TransporterDbContext>(options => options.UseSqlite(builder.Configuration.GetConnectionString("Default")));
builder.Services.AddAutoMapper(typeof(TransporterApplicationAutoMapperProfile));
// Store behind the truck cache; it is in-process, so it starts empty after a restart and is not
// shared between instances.
builder.Services.AddDistributedMemoryCache();

var app = builder.Build();
// A scope is needed because the DbContext is scoped; EnsureCreated builds a missing database but
// does not alter the schema of an existing one.
using (var scope = app.Services.CreateScope())
{
    scope.ServiceProvider.GetRequiredService<TransporterDbContext>().Database.EnsureCreated();
}

// 异常按 ABP 的方式应答
app.Use(async (context, next) =>
{
    try
    {
        await next();
    }
    catch (Exception e) when (e is EntityNotFoundException or AbpAuthorizationException)
    {
        // The filter lets only these two types in, so any other exception propagates.
        context.Response.StatusCode = e is EntityNotFoundException ? StatusCodes.Status404NotFound : StatusCodes.Status403Forbidden;
        await context.Response.WriteAsJsonAsync(new { error = new { message = e.Message } });
    }
});

var data = app.MapGroup("/api/app/transporter-data");
data.MapGet("truck", (string deviceNo, TransporterDataAppService service) => service.GetTruckAsync(deviceNo));
data.MapPost("upload", (CreateUpdateTransporterRecordDto input, TransporterDataAppService service) => service.UploadAsync(input));
data.MapPost("upload-list", (List<CreateUpdateTransporterRecordDto> input, TransporterDataAppService service) => service.UploadAsync(input));

// The guid constraint on {id} keeps min-list and the other named segments from matching the id
// routes.
var records = MapCrud<ITransporterRecordAppService, TransporterRecordDto, TransporterRecordGetListInput, CreateUpdateTransporterRecordDto>(app, "transporter-record");
// A minimal API would bind a complex parameter from the body, so the filters are parsed by
// FromQuery.
records.MapGet("min-list", (HttpRequest request, ITransporterRecordAppService service) => service.GetMinListAsync(FromQuery<TransporterRecordGetListInput>(request)));
records.MapGet("all-truck-position", (ITransporterRecordAppService service) => service.GetAllTruckPositionAsync());
records.MapGet("current-list", (ITransporterRecordAppService service) => service.GetCurrentListAsync());

MapCrud<ITransporterPointAppService, TransporterPointDto, TransporterPointGetListInput, CreateUpdateTransporterPointDto>(app, "transporter-point");
MapCrud<ITransporterTripAppService, TransporterTripDto, TransporterTripGetListInput, CreateUpdateTransporterTripDto>(app, "transporter-trip");

var dialy = MapReadOnly<ITransporterDialyAppService, TransporterDialyDto, TransporterDialyGetListInput>(app, "transporter-dialy");
dialy.MapGet("day-list", (Guid truckId, ITransporterDialyAppService service) => service.GetDayListAsync(truckId));

app.Run();

// 从查询字符串读取列表查询条件
static T FromQuery<T>(HttpRequest request) where T : new()
{
    var input = new T();
    foreach (var property in typeof(T).GetProperties())
    {
        if (request.Query.TryGetValue(property.Name, out var value))
        {
            // Converts with the property type's TypeConverter in invariant culture, e.g.
            // ?skipCount=20 sets SkipCount to 20 because query keys match without regard to case;
            // repeated keys are joined with commas, and a value that won't convert throws an
            // exception that the middleware does not handle.
            property.SetValue(input, TypeDescriptor.GetConverter(property.PropertyType).ConvertFromInvariantString(value.ToString()));
        }
    }
    return input;
}

// 按 ABP 约定控制器的路由映射只读应用服务
static RouteGroupBuilder MapReadOnly<TService, TDto, TGetListInput>(WebApplication app, string name)
    where TService : IReadOnlyAppService<TDto, Guid, TGetListInput>
    where TGetListInput : new()
{
    var group = app.MapGroup("/api/app/" + name);
    group.MapGet("{id:guid}", (Guid id, TService service) => service.GetAsync(id));
    group.MapGet("", (HttpRequest request, TService service) => service.GetListAsync(FromQuery<TGetListInput>(request)));
    return group;
}

// 按 ABP 约定控制器的路由映射增删改查应用服务
static RouteGroupBuilder MapCrud<TService, TDto, TGetListInput, TCreateUpdateInput>(WebApplication app, string name)
    where TService : ICrudAppService<TDto, Guid, TGetListInput, TCreateUpdateInput, TCreateUpdateInput>
    where TGetListInput : new()
{
    var group = MapReadOnly<TService, TDto, TGetListInput>(app, name);
    group.MapPost("", (TCreateUpdateInput input, TService service) => service.CreateAsync(input));
    group.MapPut("{id:guid}", (Guid id, TCreateUpdateInput input, TService service) => service.UpdateAsync(id, input));
    group.MapDelete("{id:guid}", (Guid id, TService service) => service.DeleteAsync(id));
    return group;
}

public partial class Program
{
}
