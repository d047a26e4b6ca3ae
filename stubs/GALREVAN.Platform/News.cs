// Stand-in for the maker's platform news and portal parts (GALREVAN.NewsMng.*, GALREVAN.Portal.*,
// GALREVAN.ProjectManagement.*), which are not to be had.
using System.Collections.Concurrent;
using System.Net;

namespace GALREVAN.NewsMng.Business
{
    /// <summary>
    /// Article-category relations, HTML stripping and portal enums. The in-memory repository has
    /// nothing added to it here, so a lookup returns a new empty list.
    /// </summary>
    public class ArticleCategoryRelation
    {
        public Guid ArticleId { get; set; }
        public Guid CategoryId { get; set; }
    }

    public interface IArticleCategoryRelationRepository
    {
        Task<List<ArticleCategoryRelation>> GetByArticleAsync(Guid applicationId, Guid articleId);
    }

    public class InMemoryArticleCategoryRelationRepository : IArticleCategoryRelationRepository
    {
        private readonly ConcurrentDictionary<(Guid, Guid), List<ArticleCategoryRelation>> _relations = new();

        public Task<List<ArticleCategoryRelation>> GetByArticleAsync(Guid applicationId, Guid articleId)
            => Task.FromResult(_relations.TryGetValue((applicationId, articleId), out var relations) ? relations.ToList() : new List<ArticleCategoryRelation>());
    }
}

namespace GALREVAN.NewsMng.Business.Helpers
{
    public static class NewsHelper
    {
        public static string StripHtml(string input)
            => string.IsNullOrEmpty(input) ? input : WebUtility.HtmlDecode(Framework.Common.Utils.StripHTML(input)).Trim();
    }
}

namespace GALREVAN.Portal.Common
{
    public class Author
    {
        public Guid? UserId { get; set; }
        public string Name { get; set; }
    }
}

namespace GALREVAN.Portal.Common.Enums.Articles
{
    public enum ArticleContentType { Normal = 0, Video = 1, Image = 2, Audio = 3 }
}

namespace GALREVAN.ProjectManagement.Entities.Enums
{
    public enum PriorityEnums { Low = 0, Normal = 1, High = 2 }
}
