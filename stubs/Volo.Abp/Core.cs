// Stand-in for ABP Framework (Volo.Abp), which the NuGet registry here does not serve:
// the core members that the Transporter module calls, each doing its real work in a small way.
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using AutoMapper;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Volo.Abp.Application.Services;
using Volo.Abp.Caching;
using Volo.Abp.DependencyInjection;

namespace Volo.Abp
{
    public class UserFriendlyException(string message, string? code = null, string? details = null, Exception? innerException = null, LogLevel logLevel = LogLevel.Warning)
        : Exception(message, innerException)
    {
        public string? Code { get; } = code;
        public string? Details { get; } = details;
        public LogLevel LogLevel { get; } = logLevel;
    }

    public interface ISoftDelete
    {
        bool IsDeleted { get; set; }
    }
}

namespace Volo.Abp.Content
{
    public interface IRemoteStreamContent
    {
    }
}

namespace System
{
    public static class AbpStringExtensions
    {
        public static bool IsNullOrWhiteSpace(this string? str) => string.IsNullOrWhiteSpace(str);
    }
}

namespace System.Linq
{
    public static class AbpQueryableExtensions
    {
        public static IQueryable<T> WhereIf<T>(this IQueryable<T> query, bool condition, Expression<Func<T, bool>> predicate)
            => condition ? query.Where(predicate) : query;
    }
}

namespace Volo.Abp.Caching
{
    public interface IDistributedCache<TCacheItem, TCacheKey> where TCacheItem : class
    {
        Task<TCacheItem?> GetAsync(TCacheKey key);
        Task SetAsync(TCacheKey key, TCacheItem value, DistributedCacheEntryOptions? options = null);
        Task RemoveAsync(TCacheKey key);
    }

    public class DistributedCache<TCacheItem, TCacheKey>(IDistributedCache cache) : IDistributedCache<TCacheItem, TCacheKey> where TCacheItem : class
    {
        /// <summary>
        /// Keys here have no tenant part, unlike ABP's default normalizer, which adds the current
        /// tenant to the keys of items not marked to ignore multi-tenancy.
        /// </summary>
        private static string Normalize(TCacheKey key) => $"{typeof(TCacheItem).FullName}:{key}";

        public async Task<TCacheItem?> GetAsync(TCacheKey key)
        {
            var bytes = await cache.GetAsync(Normalize(key));
            return bytes == null ? null : JsonSerializer.Deserialize<TCacheItem>(bytes);
        }

        public Task SetAsync(TCacheKey key, TCacheItem value, DistributedCacheEntryOptions? options = null)
            => cache.SetAsync(Normalize(key), JsonSerializer.SerializeToUtf8Bytes(value), options ?? new DistributedCacheEntryOptions());

        public Task RemoveAsync(TCacheKey key) => cache.RemoveAsync(Normalize(key));
    }
}

namespace Volo.Abp.Guids
{
    public interface IGuidGenerator
    {
        Guid Create();
    }

    public class SimpleGuidGenerator : IGuidGenerator, ITransientDependency
    {
        public Guid Create() => Guid.NewGuid();
    }
}

namespace Volo.Abp.Json
{
    public interface IJsonSerializer
    {
        string Serialize(object? obj);
    }

    public class SystemTextJsonSerializer : IJsonSerializer, ITransientDependency
    {
        public string Serialize(object? obj) => JsonSerializer.Serialize(obj);
    }
}

namespace Volo.Abp.MultiTenancy
{
    public interface ICurrentTenant
    {
        Guid? Id { get; }
        IDisposable Change(Guid? id);
    }

    public class CurrentTenant : ICurrentTenant, ITransientDependency
    {
        private static readonly AsyncLocal<Guid?> Current = new();

        public Guid? Id => Current.Value;

        public IDisposable Change(Guid? id)
        {
            var previous = new Restore(Current.Value);
            Current.Value = id;
            return previous;
        }

        private sealed class Restore(Guid? previous) : IDisposable
        {
            public void Dispose() => Current.Value = previous;
        }
    }
}

namespace Volo.Abp.ObjectMapping
{
    public interface IObjectMapper
    {
        TDestination Map<TSource, TDestination>(TSource source);
        TDestination Map<TSource, TDestination>(TSource source, TDestination destination);
    }

    public class AutoMapperObjectMapper(IMapper mapper) : IObjectMapper, ITransientDependency
    {
        public TDestination Map<TSource, TDestination>(TSource source) => mapper.Map<TSource, TDestination>(source);

        public TDestination Map<TSource, TDestination>(TSource source, TDestination destination) => mapper.Map(source, destination);
    }
}

namespace Volo.Abp.Authorization
{
    public class AbpAuthorizationException(string message) : Exception(message);
}

namespace Volo.Abp.Authorization.Permissions
{
    public interface IPermissionChecker
    {
        Task<bool> IsGrantedAsync(string name);
    }

    // Sign-in is not rebuilt: grants the names listed under GrantedPermissions in the configuration.
    public class ConfigurationPermissionChecker(IConfiguration configuration) : IPermissionChecker, ITransientDependency
    {
        public Task<bool> IsGrantedAsync(string name)
            => Task.FromResult(configuration.GetSection("GrantedPermissions").GetChildren().Any(x => x.Value == name));
    }
}

namespace Volo.Abp.DependencyInjection
{
    public interface ITransientDependency
    {
    }

    public interface IAbpLazyServiceProvider : IServiceProvider
    {
        T LazyGetRequiredService<T>() where T : notnull;
    }

    public class AbpLazyServiceProvider(IServiceProvider serviceProvider) : IAbpLazyServiceProvider
    {
        public object? GetService(Type serviceType) => serviceProvider.GetService(serviceType);

        /// <summary>
        /// Resolves anew on every call, unlike ABP's lazy provider, which keeps the first instance
        /// resolved for each type.
        /// </summary>
        public T LazyGetRequiredService<T>() where T : notnull => this.GetRequiredService<T>();
    }

    public static class AbpServiceCollectionExtensions
    {
        // Registers every ITransientDependency class for itself and its interfaces, as ABP's conventions do.
        public static IServiceCollection AddAbp(this IServiceCollection services, params Assembly[] assemblies)
        {
            services.AddSingleton(typeof(IDistributedCache<,>), typeof(DistributedCache<,>));
            var types = assemblies.Append(typeof(ITransientDependency).Assembly).SelectMany(x => x.GetTypes())
                .Where(x => x is { IsClass: true, IsAbstract: false, IsGenericTypeDefinition: false } && typeof(ITransientDependency).IsAssignableFrom(x));
            foreach (var type in types)
            {
                foreach (var serviceType in type.GetInterfaces().Append(type))
                {
                    services.AddTransient(serviceType, sp =>
                    {
                        var service = ActivatorUtilities.CreateInstance(sp, type);
                        if (service is ApplicationService applicationService)
                        {
                            applicationService.LazyServiceProvider = new AbpLazyServiceProvider(sp);
                        }
                        return service;
                    });
                }
            }
            return services;
        }
    }
}
