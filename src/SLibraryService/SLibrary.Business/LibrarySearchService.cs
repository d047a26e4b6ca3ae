using GALREVAN.SearchService.Business;
using Microsoft.Extensions.Logging;

namespace GALREVAN.SLibrary.Business
{
    public class LibrarySearchService : ESSearchService, ILibrarySearchService
    {
        private readonly IElasticSearchSettingResolver _searchSettingResolver;
        public LibrarySearchService(IElasticSearchSettingResolver searchServiceSettingsResolver,
    ILogger<ESSearchService> logger) : base(searchServiceSettingsResolver, logger)
        {
            sizeAggs = 999; // Large aggregation size for Library
            this._searchSettingResolver = searchServiceSettingsResolver;
        }
    }
}
