// Stand-in for ABP Framework (Volo.Abp), which the NuGet registry here does not serve:
// entities, repositories, entity change events and the EF Core repository base that the Transporter module calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Entities.Events;
using Volo.Abp.EventBus;

namespace Volo.Abp.Domain.Entities
{
    public abstract class Entity<TKey>
    {
        public virtual TKey Id { get; protected set; } = default!;

        protected Entity()
        {
        }

        protected Entity(TKey id)
        {
            Id = id;
        }
    }

    public class EntityNotFoundException(Type entityType, object? id)
        : Exception($"There is no such an entity. Entity type: {entityType.FullName}, id: {id}");
}

namespace Volo.Abp.Domain.Entities.Events
{
    public class EntityChangedEventData<TEntity>(TEntity entity)
    {
        public TEntity Entity { get; } = entity;
    }
}

namespace Volo.Abp.EventBus
{
    public interface ILocalEventHandler<in TEvent>
    {
        Task HandleEventAsync(TEvent eventData);
    }
}

namespace Volo.Abp.Domain.Repositories
{
    public interface IAsyncQueryableExecuter
    {
        Task<List<T>> ToListAsync<T>(IQueryable<T> queryable);
        Task<T?> FirstOrDefaultAsync<T>(IQueryable<T> queryable);
        Task<int> CountAsync<T>(IQueryable<T> queryable);
    }

    public interface IReadOnlyRepository<TEntity, TKey> where TEntity : Entity<TKey>
    {
        IAsyncQueryableExecuter AsyncExecuter { get; }
        Task<IQueryable<TEntity>> GetQueryableAsync();
        Task<IQueryable<TEntity>> WithDetailsAsync();
        Task<List<TEntity>> GetListAsync();
        Task<List<TEntity>> GetListAsync(Expression<Func<TEntity, bool>> predicate);
        Task<TEntity> GetAsync(TKey id);
        Task<bool> AnyAsync(Expression<Func<TEntity, bool>> predicate);
    }

    public interface IRepository<TEntity, TKey> : IReadOnlyRepository<TEntity, TKey> where TEntity : Entity<TKey>
    {
        Task<TEntity> InsertAsync(TEntity entity);
        Task<TEntity> UpdateAsync(TEntity entity);
        Task DeleteAsync(TKey id);
    }
}

namespace Volo.Abp.Domain.Repositories.EntityFrameworkCore
{
    public class EfCoreAsyncQueryableExecuter : IAsyncQueryableExecuter, ITransientDependency
    {
        public Task<List<T>> ToListAsync<T>(IQueryable<T> queryable) => EntityFrameworkQueryableExtensions.ToListAsync(queryable);

        public Task<T?> FirstOrDefaultAsync<T>(IQueryable<T> queryable) => EntityFrameworkQueryableExtensions.FirstOrDefaultAsync(queryable);

        public Task<int> CountAsync<T>(IQueryable<T> queryable) => EntityFrameworkQueryableExtensions.CountAsync(queryable);
    }

    // Saves each change at once; before saving it, publishes EntityChangedEventData to the local event handlers.
    public abstract class EfCoreRepository<TDbContext, TEntity, TKey>(IServiceProvider serviceProvider) : IRepository<TEntity, TKey>, ITransientDependency
        where TDbContext : DbContext
        where TEntity : Entity<TKey>
    {
        protected TDbContext DbContext { get; } = serviceProvider.GetRequiredService<TDbContext>();

        public IAsyncQueryableExecuter AsyncExecuter { get; } = serviceProvider.GetRequiredService<IAsyncQueryableExecuter>();

        /// <summary>
        /// This stub applies no ISoftDelete filter, so entities already marked deleted still come
        /// back from these queries, from both GetListAsync overloads and from GetAsync, while ABP
        /// hides them by default through its data filters.
        /// </summary>
        public Task<IQueryable<TEntity>> GetQueryableAsync() => Task.FromResult<IQueryable<TEntity>>(DbContext.Set<TEntity>());

        public virtual Task<IQueryable<TEntity>> WithDetailsAsync() => GetQueryableAsync();

        public Task<List<TEntity>> GetListAsync() => DbContext.Set<TEntity>().ToListAsync();

        public Task<List<TEntity>> GetListAsync(Expression<Func<TEntity, bool>> predicate) => DbContext.Set<TEntity>().Where(predicate).ToListAsync();

        /// <summary>
        /// This stub finds the entity by primary key with FindAsync and loads no related details,
        /// while ABP's GetAsync includes details by default through WithDetailsAsync.
        /// </summary>
        public async Task<TEntity> GetAsync(TKey id)
            => await DbContext.Set<TEntity>().FindAsync(id) ?? throw new EntityNotFoundException(typeof(TEntity), id);

        public Task<bool> AnyAsync(Expression<Func<TEntity, bool>> predicate) => DbContext.Set<TEntity>().AnyAsync(predicate);

        public async Task<TEntity> InsertAsync(TEntity entity)
        {
            await SaveAsync(entity, EntityState.Added);
            return entity;
        }

        public async Task<TEntity> UpdateAsync(TEntity entity)
        {
            await SaveAsync(entity, EntityState.Modified);
            return entity;
        }

        // An ISoftDelete entity is marked deleted, not removed.
        public async Task DeleteAsync(TKey id)
        {
            var entity = await DbContext.Set<TEntity>().FindAsync(id);
            if (entity is ISoftDelete softDelete)
            {
                softDelete.IsDeleted = true;
                await SaveAsync(entity, EntityState.Modified);
            }
            else if (entity != null)
            {
                await SaveAsync(entity, EntityState.Deleted);
            }
        }

        // A change that a handler refuses leaves the context, so no later save in the scope stores it.
        protected async Task SaveAsync(TEntity entity, EntityState state)
        {
            try
            {
                foreach (var handler in serviceProvider.GetServices<ILocalEventHandler<EntityChangedEventData<TEntity>>>())
                {
                    await handler.HandleEventAsync(new EntityChangedEventData<TEntity>(entity));
                }
            }
            catch
            {
                DbContext.Entry(entity).State = EntityState.Detached;
                throw;
            }
            DbContext.Entry(entity).State = state;
            await DbContext.SaveChangesAsync();
        }
    }
}
