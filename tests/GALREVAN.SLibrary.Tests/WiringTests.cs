/*
 * Checks that, for each service type the library's registration adds, the shared host resolves as
 * many non-null implementations as there are registrations of that type.
 */
using GALREVAN.SLibrary.Business;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace GALREVAN.SLibrary.Tests
{
    public class WiringTests
    {
        [Fact]
        public void Every_service_the_library_registers_resolves_in_the_host()
        {
            // This collection is never built; it only lists the descriptors to check against the
            // host.
            var registered = new ServiceCollection().RegisterLibrarySearchComponents(new ConfigurationBuilder().Build());
            using var scope = TestHost.Provider.CreateScope();

            foreach (var serviceType in registered.Select(x => x.ServiceType).Distinct())
            {
                var implementations = scope.ServiceProvider.GetServices(serviceType).ToList();
                Assert.Equal(registered.Count(x => x.ServiceType == serviceType), implementations.Count(x => x != null));
            }
        }
    }
}
