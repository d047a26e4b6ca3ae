using Elasticsearch.StandIn;
using GALREVAN.Framework.Business;
using GALREVAN.Platform.StandIn;
using GALREVAN.SLibrary.Business;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace GALREVAN.SLibrary.Tests
{
    /// <summary>The host's part, once for all tests: the Elasticsearch stand-in, the platform stand-in, the library, Hangfire.</summary>
    public static class TestHost
    {
        /// <summary>
        /// Lazy's default mode runs this factory only once, even when tests touch the host in
        /// parallel; the configuration is kept in the tuple so keys can be added after the provider
        /// is built.
        /// </summary>
        private static readonly Lazy<(ElasticsearchStandIn Server, IConfigurationRoot Configuration, ServiceProvider Provider)> Host = new(() =>
        {
            var server = ElasticsearchStandIn.StartOnFreePort();
            var configuration = new ConfigurationBuilder().AddInMemoryCollection().Build();
            var provider = new ServiceCollection()
                .AddPlatformStandIn(configuration)
                .RegisterLibrarySearchComponents(configuration)
                .BuildServiceProvider();
            provider.StartHangfire();
            return (server, configuration, provider);
        });

        public static IServiceProvider Provider => Host.Value.Provider;

        public static string ElasticsearchUrl => Host.Value.Server.Url;

        /// <summary>A new application with its own index.</summary>
        public static (Guid AppId, RequestUser Actor) NewApplication()
        {
            var appId = Guid.NewGuid();
            // Written into the configuration root the provider was built from, so code reading it
            // after this call sees the new application.
            Host.Value.Configuration[$"ElasticSearch:Applications:{appId}:Url"] = Host.Value.Server.Url;
            // The N format gives 32 hex digits without hyphens.
            Host.Value.Configuration[$"ElasticSearch:Applications:{appId}:IndexName"] = $"library-{appId:N}";
            return (appId, new RequestUser { ApplicationId = appId, UserId = Guid.NewGuid(), UserName = "librarian" });
        }

        public static T Get<T>(this IServiceScope scope) => scope.ServiceProvider.GetRequiredService<T>();

        /// <summary>Waits until Hangfire has no job enqueued or processing.</summary>
        public static Task WaitForJobs() => WaitFor(() =>
        {
            var monitoring = Hangfire.JobStorage.Current.GetMonitoringApi();
            // Only the "default" queue's enqueued jobs are counted, plus processing jobs.
            return Task.FromResult(monitoring.EnqueuedCount("default") + monitoring.ProcessingCount());
        }, pending => pending == 0);

        public static async Task<T> WaitFor<T>(Func<Task<T>> read, Func<T, bool> done)
        {
            // On timeout the last value is returned without an exception, so callers must check it
            // themselves.
            var until = DateTime.UtcNow.AddSeconds(20);
            var value = await read();
            while (!done(value) && DateTime.UtcNow < until)
            {
                await Task.Delay(100);
                value = await read();
            }
            return value;
        }
    }
}
