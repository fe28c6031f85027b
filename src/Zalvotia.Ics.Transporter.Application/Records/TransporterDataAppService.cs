/*
 * Takes in GPS position reports from truck devices, either one at a time or in a batch for one
 * device. Each report is matched to a truck by device number, and the work then runs under that
 * truck's tenant. It stores a raw record and a track point, updates the per-truck "latest
 * position" and "latest track point" caches, and makes sure a daily report row exists for today.
 * Slow reports with a valid position also feed a trip state kept in a cache keyed by device
 * number. That state writes a trip row when the truck leaves a loading point and stops inside a
 * task's area. Every failure is logged and swallowed, so callers never get an exception.
 */
using Zalvotia.Ics.Transporter.Infos;
using Zalvotia.Ics.Transporter.Records.Dtos;
using Zalvotia.Ics.Transporter.Utils;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Caching;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Guids;
using Volo.Abp.Json;

namespace Zalvotia.Ics.Transporter.Records
{
    /// <summary>
    /// Logger, ObjectMapper, CurrentTenant, GuidGenerator and LazyServiceProvider used below come
    /// from the TransporterAppService base class. ITransientDependency makes ABP register this
    /// service as transient.
    /// </summary>
    public class TransporterDataAppService : TransporterAppService,ITransientDependency
    {

        /// <summary>
        /// All of these properties resolve their service through LazyServiceProvider when read, not
        /// through the constructor.
        /// </summary>
        protected IJsonSerializer JsonSerializer { get => LazyServiceProvider.GetRequiredService<IJsonSerializer>(); }
        /// <summary>
        /// The trip-state cache is keyed by the device number string, while the record, data and
        /// daily report caches below are keyed by the truck Id.
        /// </summary>
        protected IDistributedCache<TransporterTripDto, string> CurrentTripCache { get => LazyServiceProvider.GetRequiredService<IDistributedCache<TransporterTripDto, string>>(); }
        protected IDistributedCache<TransporterRecordDto, Guid> CurrentRecordCache { get => LazyServiceProvider.GetRequiredService<IDistributedCache<TransporterRecordDto, Guid>>(); }
        protected IDistributedCache<TransporterDataDto, Guid> CurrentDataCache { get => LazyServiceProvider.GetRequiredService<IDistributedCache<TransporterDataDto, Guid>>(); }
        /// <summary>
        /// Caches the daily report entity itself, not a DTO, so its Day can be compared directly
        /// with today's date.
        /// </summary>
        protected IDistributedCache<TransporterDialy, Guid> TransporterDialyCache { get => LazyServiceProvider.GetRequiredService<IDistributedCache<TransporterDialy, Guid>>(); }

        /// <summary>
        /// Stores the raw position records, one row per uploaded report.
        /// </summary>
        protected ITransporterRecordRepository RecordRepository { get => LazyServiceProvider.GetRequiredService<ITransporterRecordRepository>(); }
        /// <summary>
        /// 运输卡车仓储接口
        /// </summary>
        protected ITransporterTruckRepository TruckRepository { get => LazyServiceProvider.GetRequiredService<ITransporterTruckRepository>(); }
        /// <summary>
        /// 运输任务仓储接口
        /// </summary>
        protected ITransporterTaskRepository TaskRepository { get => LazyServiceProvider.GetRequiredService<ITransporterTaskRepository>(); }
        /// <summary>
        /// 运输地点仓储接口
        /// </summary>
        protected ITransporterPointRepository PointRepository { get => LazyServiceProvider.GetRequiredService<ITransporterPointRepository>(); }
        /// <summary>
        /// 运输路程仓储接口
        /// </summary>
        protected ITransporterTripRepository TripRepository { get => LazyServiceProvider.GetRequiredService<ITransporterTripRepository>(); }
        /// <summary>
        /// 运输数据仓储接口
        /// </summary>
        protected ITransporterDataRepository DataRepository { get => LazyServiceProvider.GetRequiredService<ITransporterDataRepository>(); }
        /// <summary>
        /// 运输日报仓储接口
        /// </summary>
        protected ITransporterDialyRepository DialyRepository { get => LazyServiceProvider.GetRequiredService<ITransporterDialyRepository>(); }

        /// <summary>
        /// 获取运输车信息
        /// </summary>
        /// <param name="deviceNo">车载定位模块编号</param>
        /// <returns></returns>
        public async virtual Task<TransporterTruck> GetTruckAsync(string deviceNo)
        {
            // Looks the truck up by its device number, not by its Id; both UploadAsync overloads
            // check the result for null before using it.
            return await TruckRepository.GetAsync(deviceNo);
        }

        /// <summary>
        /// 获取当前时间段正在执行的任务
        /// </summary>
        /// <param name="recordTime">定位时间</param>
        /// <returns></returns>
        protected async virtual Task<TransporterTask?> GetTaskAsync(DateTime recordTime)
        {
            // Matches tasks whose window contains recordTime, with the start inclusive and the end
            // exclusive. For example, a task from 08:00 to 12:00 matches 11:59 but not 12:00.
            IQueryable<TransporterTask> queryable = (await TaskRepository.GetQueryableAsync()).Where(_ => _.StartTime <= recordTime && _.EndTime > recordTime);
            // The query is run through the truck repository's AsyncExecuter. If several tasks
            // overlap, FirstOrDefaultAsync returns one of them without any ordering.
            return await TruckRepository.AsyncExecuter.FirstOrDefaultAsync(queryable);
        }

        /// <summary>
        /// 上传位置信息
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public async virtual Task UploadAsync(CreateUpdateTransporterRecordDto input)
        {
            // Everything runs inside the try, so a failing lookup, insert or cache call only ends
            // in the log entry at the bottom.
            try
            {
                TransporterTruck? truck = await GetTruckAsync(input.DeviceNo);
                if (truck == null)
                {
                    this.Logger.LogError("Truck with device number [{0}] not found.", input.DeviceNo);
                    return;
                }
                // The truck Id is set on the input before mapping, so the stored record carries
                // it.
                input.TruckId = truck.Id;
                // Repository and cache calls inside this scope run under the truck's tenant,
                // including the tenant-filtered point, task and daily report queries. The previous
                // tenant comes back when the scope is disposed.
                using (this.CurrentTenant.Change(truck.TenantId))
                {
                    var entity = this.ObjectMapper.Map<CreateUpdateTransporterRecordDto, TransporterRecord>(input);
                    // The entity returned by InsertAsync is the one used to fill the caches below.
                    entity = await this.RecordRepository.InsertAsync(entity);

                    //更新位置缓存
                    TransporterRecordDto? cto = await this.CurrentRecordCache.GetAsync(truck.Id);
                    // The first report for a truck maps the whole entity; later reports merge
                    // their fields into the cached DTO.
                    if (cto == null)
                    {
                        cto = this.ObjectMapper.Map<TransporterRecord, TransporterRecordDto>(entity);
                    }
                    else
                    {
                        cto.RecordTime = entity.RecordTime;
                        cto.DeviceNo = entity.DeviceNo;
                        // Coordinates are copied only when both are positive. A report with Lat 0
                        // and Lng 0 keeps the last good position, while the time, speed and other
                        // readings still update.
                        if (entity.Lat > 0 && entity.Lng > 0)
                        {
                            cto.Lng = entity.Lng;
                            cto.Lat = entity.Lat;
                        }
                        cto.Speed = entity.Speed;
                        cto.Direction = entity.Direction;
                        cto.Temperature = entity.Temperature;
                        cto.Hdop = entity.Hdop;
                        cto.GpsState = entity.GpsState;
                    }
                    // Setting the entry again restarts its 30-day expiry on every upload.
                    await this.CurrentRecordCache.SetAsync(truck.Id, cto, new DistributedCacheEntryOptions() { AbsoluteExpirationRelativeToNow = TimeSpan.FromDays(30) });

                    //更新历史轨迹
                    var dataEntity = new TransporterData(GuidGenerator.Create(), DateTime.Now, entity.RecordTime, entity.DeviceNo, entity.Lng, entity.Lat, entity.Speed, entity.Direction, entity.Temperature, entity.Hdop, entity.GpsState, entity.TaskId);
                    // The track point is stored with the raw coordinates, even when they are zero,
                    // and with a server-side DateTime.Now creation time next to the device's
                    // RecordTime. The truck Id is passed separately to the repository.
                    await this.DataRepository.InsertAsync(truck.Id, dataEntity);

                    //轨迹缓存
                    TransporterDataDto? dataCto = await this.CurrentDataCache.GetAsync(truck.Id);
                    // Same merge rule as the record cache. On a hit, DeviceNo is not overwritten.
                    if (dataCto == null)
                    {
                        dataCto = this.ObjectMapper.Map<TransporterData, TransporterDataDto>(dataEntity);
                    }
                    else
                    {
                        if (entity.Lat > 0 && entity.Lng > 0)
                        {
                            dataCto.Lng = entity.Lng;
                            dataCto.Lat = entity.Lat;
                        }
                        dataCto.CreationTime = dataEntity.CreationTime;
                        dataCto.RecordTime = dataEntity.RecordTime;
                        dataCto.GpsState = dataEntity.GpsState;
                        dataCto.Hdop = dataEntity.Hdop;
                        dataCto.Direction = dataEntity.Direction;
                        dataCto.Speed = dataEntity.Speed;
                        dataCto.Accuracy = dataEntity.Accuracy;
                        dataCto.TaskId = dataEntity.TaskId;
                    }
                    // The track cache also has a 30-day expiry, restarted on each upload.
                    await this.CurrentDataCache.SetAsync(truck.Id, dataCto, new DistributedCacheEntryOptions() { AbsoluteExpirationRelativeToNow = TimeSpan.FromDays(30) });

                    // 在更新历史位置点位后，必须要执行后续逻辑，比如：更新日报
                    TransporterDialy? dialyCto = await this.TransporterDialyCache.GetAsync(truck.Id);
                    //检查日报在接收第一个数据是有没有创建
                    if (dialyCto == null || dialyCto.Day < DateTime.Today)
                    {
                        // The database is checked only on a cache miss or when the cached report
                        // is from an earlier day. A row is created only if none exists with Day on
                        // or after today. Example: the cache holds yesterday's report and the
                        // table has none for today, so a new row with Day equal to today is
                        // inserted and cached. When a row already exists, the cache is left as it
                        // is, so later uploads that day repeat this database check.
                        if (!await DialyRepository.AnyAsync(_ => _.TruckId == truck.Id && _.Day >= DateTime.Today))
                        {
                            dialyCto = new TransporterDialy(this.GuidGenerator.Create(), truck.TenantId, truck.Id, DateTime.Today);
                            dialyCto = await DialyRepository.InsertAsync(dialyCto);
                            // The 25-hour expiry lets the cached report outlive the rest of the
                            // day it was created for.
                            await this.TransporterDialyCache.SetAsync(truck.Id, dialyCto, new DistributedCacheEntryOptions() { AbsoluteExpirationRelativeToNow = TimeSpan.FromHours(25) });
                        }
                    }

                    //检查路程情况
                    if (entity.Speed < 10 && entity.Lat > 0 && entity.Lng > 0)
                    {
                        //查询缓存，如果没有缓存给默认值
                        var tripCto = await this.CurrentTripCache.GetAsync(input.DeviceNo) ?? new TransporterTripDto
                        {
                            TruckId = truck.Id,
                            DeviceNo = input.DeviceNo,
                            PointId = Guid.Empty,
                            IsEnd = false
                        };

                        //检查是否进入采料位置点位并更新状态
                        var points = await PointRepository.GetListAsync();
                        // This runs only for reports with speed below 10 and both coordinates
                        // positive. All points for the tenant are loaded on each such report, and
                        // the first point whose range contains the position wins.
                        foreach (var point in points)
                        {
                            if (DistanceHelper.IsInRange(point, input.Lng, input.Lat))
                            {
                                // Each slow report inside a point resets StartTime to that
                                // report's time. The trip start therefore moves along while the
                                // truck stays at the loading point.
                                tripCto.PointId = point.Id;
                                tripCto.StartTime = input.RecordTime;
                                tripCto.StartLng = input.Lng;
                                tripCto.StartLat = input.Lat;
                                break;
                            }
                        }

                        //如果点位不为空说明已经进入了采料点位
                        if (tripCto.PointId != Guid.Empty)
                        {
                            //开始时间超过三分钟
                            if (tripCto.StartTime.AddMinutes(3) < DateTime.Now)
                            {
                                //开始时间未超过三小时
                                if (tripCto.StartTime.AddHours(3) > DateTime.Now)
                                {
                                    //查询任务是否可用，点位可能属于多个任务，依次检查任务，只要定位和任务都相同即视为任务运输
                                    var tasks = await TaskRepository.GetListAsync(_ => _.StartTime < tripCto.StartTime && _.EndTime > input.RecordTime);
                                    // Candidate tasks must have started before the trip start and
                                    // must end after this report's time.
                                    if (tasks.Count != 0)
                                    {
                                        // Only the first task whose area contains the current
                                        // position produces a trip; the remaining tasks are not
                                        // checked.
                                        foreach (var task in tasks)
                                        {
                                            //如果位置符合任务
                                            if (DistanceHelper.IsInRange(task, input.Lng, input.Lat))
                                            {
                                                //创建存储路程，并存储
                                                var sto = this.ObjectMapper.Map<CreateUpdateTransporterTripDto, TransporterTrip>(new CreateUpdateTransporterTripDto
                                                {
                                                    TaskId = task.Id,
                                                    TruckId = truck.Id,
                                                    DeviceNo = truck.DeviceNo,
                                                    StartTime = tripCto.StartTime,
                                                    PointId = tripCto.PointId,
                                                    StartLng = tripCto.StartLng,
                                                    StartLat = tripCto.StartLat,
                                                    EndTime = input.RecordTime,
                                                    EndLng = input.Lng,
                                                    EndLat = input.Lat,
                                                    IsEnd = true
                                                });
                                                // The stored trip is marked IsEnd true. The cached
                                                // state object keeps its own IsEnd as it was.
                                                await TripRepository.InsertAsync(sto);

                                                //更新缓存
                                                tripCto.StartTime = DateTime.MinValue;
                                                // Clearing the start fields and PointId means the
                                                // next trip needs a new slow report inside a loading
                                                // point before another one can be written.
                                                tripCto.StartLat = default;
                                                tripCto.StartLng = default;
                                                tripCto.PointId = Guid.Empty;
                                                break;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        // The trip state is logged as JSON for every slow report, whether or not
                        // it changed.
                        Logger.LogInformation("[TripCto]:{0}", JsonSerializer.Serialize(tripCto));
                        // The state is written back on every slow report, with a 300-day expiry.
                        await this.CurrentTripCache.SetAsync(input.DeviceNo, tripCto, new DistributedCacheEntryOptions() { AbsoluteExpirationRelativeToNow = TimeSpan.FromDays(300) });
                    }
                    // Returning inside the using block still disposes the tenant scope.
                    return;
                }
            }
            catch (Exception e)
            {
                // The full exception text is logged, and the method then completes normally.
                Logger.LogError("异常：{0}", e.ToString());
            }
        }


        /// <summary>
        /// 上传位置信息
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public async virtual Task UploadAsync(List<CreateUpdateTransporterRecordDto> input)
        {
            try
            {
                // The first item's device number picks the truck for the whole batch. Every item
                // is then given that truck's Id, whatever its own DeviceNo is. An empty list makes
                // First throw, which ends in the log entry below.
                string deviceNo = input.First().DeviceNo;
                TransporterTruck? truck = await GetTruckAsync(deviceNo);
                if (truck == null)
                {
                    this.Logger.LogError("Truck with device number [{0}] not found.", deviceNo);
                    return;
                }
                using (this.CurrentTenant.Change(truck.TenantId))
                {
                    // On a cache miss, the batch path starts from a DTO holding only TruckId and
                    // CreationTime, unlike the single path, which maps the whole entity. The loop
                    // fills in the rest.
                    TransporterRecordDto? cto = await this.CurrentRecordCache.GetAsync(truck.Id);
                    if (cto == null)
                    {
                        cto = new TransporterRecordDto
                        {
                            TruckId = truck.Id,
                            CreationTime = DateTime.Now
                        };
                    }
                    TransporterDataDto? dataCto = await this.CurrentDataCache.GetAsync(truck.Id);
                    if (dataCto == null)
                    {
                        // A new track DTO gets only CreationTime and the batch device number; each
                        // item's fields are merged in below.
                        dataCto = new TransporterDataDto
                        {
                            CreationTime = DateTime.Now,
                            DeviceNo = deviceNo
                        };
                    }
                    // Items are handled in list order, and the cached DTOs build up across the
                    // loop. After the loop they hold the last item's readings and the last
                    // positive position seen. They are written to the cache once, after the loop.
                    foreach (var item in input)
                    {
                        item.TruckId = truck.Id;
                        var entity = this.ObjectMapper.Map<CreateUpdateTransporterRecordDto, TransporterRecord>(item);
                        // Each item is inserted on its own, so items already stored before a
                        // failure stay inserted when the catch below logs it.
                        entity = await this.RecordRepository.InsertAsync(entity);

                        cto.RecordTime = entity.RecordTime;
                        cto.DeviceNo = entity.DeviceNo;
                        if (entity.Lat > 0 && entity.Lng > 0)
                        {
                            cto.Lng = entity.Lng;
                            cto.Lat = entity.Lat;
                        }
                        cto.Speed = entity.Speed;
                        cto.Direction = entity.Direction;
                        cto.Temperature = entity.Temperature;
                        cto.Hdop = entity.Hdop;
                        cto.GpsState = entity.GpsState;

                        var dataEntity = new TransporterData(GuidGenerator.Create(), DateTime.Now, entity.RecordTime, entity.DeviceNo, entity.Lng, entity.Lat, entity.Speed, entity.Direction, entity.Temperature, entity.Hdop, entity.GpsState, entity.TaskId);
                        await this.DataRepository.InsertAsync(truck.Id, dataEntity);
                        // Same positive-coordinate rule as the single path, so zero positions
                        // never replace the cached track position.
                        if (entity.Lat > 0 && entity.Lng > 0)
                        {
                            dataCto.Lng = entity.Lng;
                            dataCto.Lat = entity.Lat;
                        }
                        dataCto.CreationTime = dataEntity.CreationTime;
                        dataCto.RecordTime = dataEntity.RecordTime;
                        dataCto.GpsState = dataEntity.GpsState;
                        dataCto.Hdop = dataEntity.Hdop;
                        dataCto.Direction = dataEntity.Direction;
                        dataCto.Speed = dataEntity.Speed;
                        dataCto.Accuracy = dataEntity.Accuracy;
                        dataCto.TaskId = dataEntity.TaskId;

                        // Trip state is read and written per slow item, so later items in the
                        // batch see the updates made by earlier ones.
                        if (entity.Speed < 10 && entity.Lat > 0 && entity.Lng > 0)
                        {
                            //查询缓存，如果没有缓存给默认值
                            var tripCto = await this.CurrentTripCache.GetAsync(deviceNo) ?? new TransporterTripDto
                            {
                                TruckId = truck.Id,
                                DeviceNo = deviceNo,
                                PointId = Guid.Empty,
                                IsEnd = false
                            };
                            //检查是否进入采料位置点位并更新状态
                            var points = await PointRepository.GetListAsync();
                            // Here the mapped entity's coordinates and time are used, where the
                            // single path reads the input DTO.
                            foreach (var point in points)
                            {
                                if (DistanceHelper.IsInRange(point, entity.Lng, entity.Lat))
                                {
                                    tripCto.PointId = point.Id;
                                    tripCto.StartTime = entity.RecordTime;
                                    tripCto.StartLng = entity.Lng;
                                    tripCto.StartLat = entity.Lat;
                                    break;
                                }
                            }

                            //如果点位不为空说明已经进入了采料点位
                            if (tripCto.PointId != Guid.Empty)
                            {
                                //开始时间超过三分钟
                                if (tripCto.StartTime.AddMinutes(3) < DateTime.Now)
                                {
                                    //开始时间未超过三小时
                                    if (tripCto.StartTime.AddHours(3) > DateTime.Now)
                                    {
                                        //查询任务是否可用，点位可能属于多个任务，依次检查任务，只要定位和任务都相同即视为任务运输
                                        var tasks = await TaskRepository.GetListAsync(_ => _.StartTime < tripCto.StartTime && _.EndTime > entity.RecordTime);
                                        // Candidate tasks must have started before the trip start
                                        // and end after this item's record time.
                                        if (tasks.Count != 0)
                                        {
                                            foreach (var task in tasks)
                                            {
                                                //如果位置符合任务
                                                if (DistanceHelper.IsInRange(task, entity.Lng, entity.Lat))
                                                {
                                                    //创建存储路程，并存储
                                                    var sto = this.ObjectMapper.Map<CreateUpdateTransporterTripDto, TransporterTrip>(new CreateUpdateTransporterTripDto
                                                    {
                                                        TaskId = task.Id,
                                                        TruckId = truck.Id,
                                                        DeviceNo = truck.DeviceNo,
                                                        StartTime = tripCto.StartTime,
                                                        PointId = tripCto.PointId,
                                                        StartLng = tripCto.StartLng,
                                                        StartLat = tripCto.StartLat,
                                                        EndTime = entity.RecordTime,
                                                        EndLng = entity.Lng,
                                                        EndLat = entity.Lat,
                                                        IsEnd = true
                                                    });
                                                    // The trip row is stored at once, inside the loop,
                                                    // not after it.
                                                    await TripRepository.InsertAsync(sto);

                                                    //更新缓存
                                                    tripCto.StartTime = DateTime.MinValue;
                                                    // The state is reset as in the single path, so one
                                                    // batch can produce more than one trip if the truck
                                                    // later enters another point.
                                                    tripCto.StartLat = default;
                                                    tripCto.StartLng = default;
                                                    tripCto.PointId = Guid.Empty;
                                                    break;
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                            // The state is logged for every slow item in the batch.
                            Logger.LogInformation("[TripCto]:{0}", JsonSerializer.Serialize(tripCto));
                            // The state is read with the first item's device number but written
                            // with this item's mapped DeviceNo. The two keys match only when the
                            // items share a device number.
                            await this.CurrentTripCache.SetAsync(entity.DeviceNo, tripCto, new DistributedCacheEntryOptions() { AbsoluteExpirationRelativeToNow = TimeSpan.FromDays(300) });
                        }
                    }
                    // The batch path uses a 300-day expiry for the record and track caches, where
                    // the single path uses 30 days.
                    await this.CurrentRecordCache.SetAsync(truck.Id, cto, new DistributedCacheEntryOptions() { AbsoluteExpirationRelativeToNow = TimeSpan.FromDays(300) });
                    await this.CurrentDataCache.SetAsync(truck.Id, dataCto, new DistributedCacheEntryOptions() { AbsoluteExpirationRelativeToNow = TimeSpan.FromDays(300) });

                    // The daily report check runs once per batch, after all items. It uses the
                    // server's current date, not the items' record times.
                    TransporterDialy? dialyCto = await this.TransporterDialyCache.GetAsync(truck.Id);
                    if (dialyCto == null || dialyCto.Day < DateTime.Today)
                    {
                        if (!await DialyRepository.AnyAsync(_ => _.TruckId == truck.Id && _.Day >= DateTime.Today))
                        {
                            dialyCto = new TransporterDialy(this.GuidGenerator.Create(), truck.TenantId, truck.Id, DateTime.Today);
                            dialyCto = await DialyRepository.InsertAsync(dialyCto);
                            // As in the single path, the cache is refreshed only when a new row is
                            // inserted.
                            await this.TransporterDialyCache.SetAsync(truck.Id, dialyCto, new DistributedCacheEntryOptions() { AbsoluteExpirationRelativeToNow = TimeSpan.FromHours(25) });
                        }
                    }
                    return;
                }
            }
            catch (Exception e)
            {
                // Any exception from the batch, including an empty list, is logged here and is not
                // rethrown.
                Logger.LogError("异常：{0}", e.ToString());
            }
        }
    }
}
