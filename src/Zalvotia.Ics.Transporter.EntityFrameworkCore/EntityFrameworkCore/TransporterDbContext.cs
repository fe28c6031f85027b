/*
 * EF Core context exposing one set per transporter entity; Program.cs configures it for SQLite and
 * creates the schema with EnsureCreated.
 */
using Microsoft.EntityFrameworkCore;
using Zalvotia.Ics.Transporter.Infos;
using Zalvotia.Ics.Transporter.Records;

namespace Zalvotia.Ics.Transporter.EntityFrameworkCore;

/// <summary>
/// 运输模块数据库上下文
/// </summary>
public class TransporterDbContext(DbContextOptions<TransporterDbContext> options) : DbContext(options)
{
    public DbSet<TransporterTruck> TransporterTrucks => Set<TransporterTruck>();
    public DbSet<TransporterTask> TransporterTasks => Set<TransporterTask>();
    public DbSet<TransporterPoint> TransporterPoints => Set<TransporterPoint>();
    public DbSet<TransporterRecord> TransporterRecords => Set<TransporterRecord>();
    public DbSet<TransporterData> TransporterDatas => Set<TransporterData>();
    public DbSet<TransporterTrip> TransporterTrips => Set<TransporterTrip>();
    public DbSet<TransporterDialy> TransporterDialys => Set<TransporterDialy>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        base.OnModelCreating(modelBuilder);
        // Soft-deleted trucks are left out of every query on TransporterTrucks, including the
        // repository's device-number lookup and duplicate check, so a deleted truck's DeviceNo
        // counts as free; IgnoreQueryFilters is needed to see those trucks.
        modelBuilder.Entity<TransporterTruck>().HasQueryFilter(x => !x.IsDeleted);
    }
}
