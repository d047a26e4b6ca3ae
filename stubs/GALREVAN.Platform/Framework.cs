// Stand-in for the maker's platform (GALREVAN.Framework.*), which is not to be had:
// only the members the SLibrary project calls, overrides or reads.
using System.Globalization;
using System.Linq.Expressions;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using GALREVAN.Framework.Entities.Enums;
using GALREVAN.Framework.Entities.Metadata.Enums;

namespace GALREVAN.Framework.Entities.Enums
{
    /// <summary>
    /// Entity interfaces, metadata types, pagination and string, sort and mapping helpers, and an
    /// in-memory event log. Metadata lists are searched by field name, and the first match wins.
    /// AutoMap copies public properties of the same name whose type can be assigned, and gives
    /// default for a null source. ApplySorting first normalizes "+A,-B" through FormatSortInput,
    /// then chains OrderBy and ThenBy calls on properties found case-insensitively, skipping
    /// unknown names. LoggingService adds each event to a list under a lock and writes it to
    /// Serilog.
    /// </summary>
    public enum StatusEnum { Inactive = 0, Active = 1 }
}

namespace GALREVAN.Framework.Entities.Interfaces
{
    public interface IIdEntity { Guid Id { get; set; } }
    public interface IApplicationEntity { Guid ApplicationId { get; set; } }
    public interface ICodeEntity { string Code { get; set; } }
    public interface ISoftDelete { bool IsDeleted { get; set; } }
    public interface ITitleEntity { string Title { get; set; } }
    public interface IImageEntity { string ImageUrl { get; set; } }
    public interface ICompletePathEntity { string CompletePath { get; set; } }
    public interface IOrderEntity { int? Order { get; set; } }
    public interface IStatusObjectEntity { StatusEnum StatusObj { get; set; } }

    public interface IBaseEntity
    {
        Guid? CreatedByUserId { get; set; }
        Guid? LastModifiedByUserId { get; set; }
        DateTime? CreatedOnDate { get; set; }
        DateTime? LastModifiedOnDate { get; set; }
    }
}

namespace GALREVAN.Framework.Entities
{
    public class BaseEntity : Interfaces.IBaseEntity, Interfaces.IApplicationEntity
    {
        public Guid ApplicationId { get; set; }
        public Guid? CreatedByUserId { get; set; }
        public Guid? LastModifiedByUserId { get; set; }
        public DateTime? CreatedOnDate { get; set; }
        public DateTime? LastModifiedOnDate { get; set; }
    }
}

namespace GALREVAN.Framework.Entities.Metadata.Enums
{
    public enum MetafieldTypeEnum { Text, Char, Number, Datetime, Guid, Boolean, Select_option }
}

namespace GALREVAN.Framework.Entities.Metadata
{
    public class MetaKeyValue
    {
        public string Key { get; set; }
        public string Value { get; set; }
        public string Code { get; set; }
    }

    public class MetaField
    {
        public Guid Id { get; set; }
        public Guid? ParentId { get; set; }
        public string FieldName { get; set; }
        public string FieldValues { get; set; }
        public string FieldValueTexts { get; set; }
        public List<MetaKeyValue> FieldSelectionValues { get; set; }
        public MetafieldTypeEnum FieldType { get; set; }
        public string FieldValueType { get; set; }
        public string FieldDisplayName { get; set; }
        public string DisplayName { get; set; }
        public string Placeholder { get; set; }
        public string DefaultValue { get; set; }
        public string PrefixValue { get; set; }
        public string SuffixValue { get; set; }
        public string RelatedFieldNames { get; set; }
        public int SortOrder { get; set; }
        public bool AllowToModify { get; set; } = true;
        public bool AllowNulls { get; set; } = true;
        public bool AllowSearch { get; set; }
        public bool AllowToView { get; set; } = true;
        public bool IsMultipleLanguage { get; set; }
    }

    /// <summary>A metadata value of an order, line item or address.</summary>
    public class MetadataValue
    {
        public string FieldName { get; set; }
        public string FieldValues { get; set; }
        public string FieldValueTexts { get; set; }
        public MetafieldTypeEnum FieldType { get; set; }
    }

    /// <summary>A stored metadata row of a node.</summary>
    public class MetadataEntity
    {
        public Guid Id { get; set; }
        public Guid ApplicationId { get; set; }
        public Guid NodeId { get; set; }
        public string MetaFieldName { get; set; }
        public string StringValue { get; set; }
        public string FieldValueTexts { get; set; }
        public List<MetaKeyValue> FieldSelectionValues { get; set; }
        public MetafieldTypeEnum FieldType { get; set; }
        public int SortOrder { get; set; }
        public double? DoubleValue { get; set; }
        public DateTime? DateTimeValue { get; set; }
        public Guid? GuidValue { get; set; }
        public bool? BooleanValue { get; set; }
        public MetaField MetadataObj { get; set; }
    }

    public interface IMetadataContentObjs { List<MetadataValue> MetadataContentObjs { get; set; } }
    public interface IMetadataObjs { List<MetadataValue> MetadataObjs { get; set; } }

    public static class MetadataValueExtensions
    {
        public static string GetFieldValue(this List<MetadataValue> values, string fieldName)
            => values?.FirstOrDefault(x => x.FieldName == fieldName)?.FieldValues;

        public static string GetFieldValueTexts(this List<MetadataValue> values, string fieldName)
        {
            var value = values?.FirstOrDefault(x => x.FieldName == fieldName);
            return string.IsNullOrEmpty(value?.FieldValueTexts) ? value?.FieldValues : value.FieldValueTexts;
        }

        public static void SetMetadataValue(this List<MetadataValue> values, string fieldName, string fieldValues, string fieldValueTexts, MetafieldTypeEnum fieldType)
        {
            var value = values.FirstOrDefault(x => x.FieldName == fieldName);
            if (value == null)
            {
                values.Add(value = new MetadataValue { FieldName = fieldName });
            }
            value.FieldValues = fieldValues;
            value.FieldValueTexts = fieldValueTexts;
            value.FieldType = fieldType;
        }
    }
}

namespace GALREVAN.Framework.Common
{
    public class PaginationRequest
    {
        public int? CurrentPage { get; set; } = 1;
        public int? PageSize { get; set; } = 20;
    }

    public class Pagination<T>
    {
        public Pagination() { }

        public Pagination(IEnumerable<T> content, int totalRecords, int currentPage, int pageSize)
        {
            Content = content;
            NumberOfRecords = content?.Count() ?? 0;
            TotalRecords = totalRecords;
            CurrentPage = currentPage;
            PageSize = pageSize;
            TotalPages = pageSize > 0 ? (int)Math.Ceiling((double)totalRecords / pageSize) : 0;
        }

        public int CurrentPage { get; set; }
        public int PageSize { get; set; }
        public int TotalPages { get; set; }
        public int TotalRecords { get; set; }
        public int NumberOfRecords { get; set; }
        public IEnumerable<T> Content { get; set; }
    }

    public static class AutoMapperUtils
    {
        /// <summary>Copies the public properties of the same name and a compatible type (values are kept as they are).</summary>
        public static TDestination AutoMap<TSource, TDestination>(TSource source) where TDestination : new()
        {
            if (source == null) return default;
            var destination = new TDestination();
            foreach (var target in typeof(TDestination).GetProperties().Where(p => p.CanWrite && p.GetIndexParameters().Length == 0))
            {
                var from = source.GetType().GetProperty(target.Name, BindingFlags.Public | BindingFlags.Instance);
                if (from != null && from.CanRead && from.GetIndexParameters().Length == 0 && target.PropertyType.IsAssignableFrom(from.PropertyType))
                {
                    target.SetValue(destination, from.GetValue(source));
                }
            }
            return destination;
        }

        public static List<TDestination> AutoMap<TSource, TDestination>(IEnumerable<TSource> source) where TDestination : new()
            => source?.Select(AutoMap<TSource, TDestination>).ToList() ?? new List<TDestination>();
    }

    public static class Utils
    {
        public static string StripHTML(string input)
            => string.IsNullOrEmpty(input) ? input : Regex.Replace(input, "<.*?>", string.Empty);

        public static string RemoveVietnameseSign(string input)
        {
            if (string.IsNullOrEmpty(input)) return input;
            var normalized = input.Replace('đ', 'd').Replace('Đ', 'D').Normalize(NormalizationForm.FormD);
            var builder = new StringBuilder();
            foreach (var c in normalized.Where(c => CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark))
            {
                builder.Append(c);
            }
            return builder.ToString().Normalize(NormalizationForm.FormC);
        }
    }

    public static class QueryUtils
    {
        /// <summary>Turns "A desc, B" or "-A,+B" into "-A,+B".</summary>
        public static string FormatSortInput(this string sort)
        {
            if (string.IsNullOrWhiteSpace(sort)) return sort;
            var parts = sort.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(part =>
            {
                var words = part.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                var name = words[0].TrimStart('+', '-');
                var descending = words[0].StartsWith('-') || (words.Length > 1 && words[1].Equals("desc", StringComparison.OrdinalIgnoreCase));
                return (descending ? "-" : "+") + name;
            });
            return string.Join(',', parts);
        }

        /// <summary>Orders by the "+A,-B" property names; names the type lacks are skipped.</summary>
        public static IQueryable<T> ApplySorting<T>(this IQueryable<T> source, string sortExpression)
        {
            if (string.IsNullOrWhiteSpace(sortExpression)) return source;
            var ordered = false;
            foreach (var part in sortExpression.FormatSortInput().Split(','))
            {
                var property = typeof(T).GetProperty(part[1..], BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                if (property == null) continue;
                var parameter = Expression.Parameter(typeof(T), "x");
                var lambda = Expression.Lambda(Expression.Property(parameter, property), parameter);
                var method = (ordered ? "ThenBy" : "OrderBy") + (part[0] == '-' ? "Descending" : "");
                source = (IQueryable<T>)source.Provider.CreateQuery(Expression.Call(typeof(Queryable), method,
                    new[] { typeof(T), property.PropertyType }, source.Expression, Expression.Quote(lambda)));
                ordered = true;
            }
            return source;
        }
    }
}

namespace GALREVAN.Framework.Common.Extensions
{
    public static class StringExtensions
    {
        public static double? ToDoubleValues(this string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return null;
            return double.TryParse(value.Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var result) ? result : null;
        }

        public static bool? ToBoolValues(this string value)
        {
            switch (value?.Trim().ToLowerInvariant())
            {
                case "true": case "1": return true;
                case "false": case "0": return false;
                default: return null;
            }
        }

        public static Guid? Parse(this string value) => Guid.TryParse(value, out var result) ? result : null;
    }
}

namespace GALREVAN.Framework.Business
{
    public class RequestUser
    {
        public Guid ApplicationId { get; set; }
        public Guid UserId { get; set; }
        public string UserName { get; set; }
    }
}

namespace GALREVAN.Framework.ElasticSearch
{
    public static class ElasticUtils
    {
        /// <summary>A property name as a field name: trimmed, with no dots or spaces; the case is kept.</summary>
        public static string BuildKey(string key) => key.Trim().Replace('.', '_').Replace(' ', '_');
    }
}

namespace GALREVAN.Framework.ElasticSearch.Configs
{
    /// <summary>Where an application's documents are kept.</summary>
    public class ElasticSearchConfig
    {
        public string Url { get; set; }
        public string IndexName { get; set; }
    }
}

namespace GALREVAN.Framework.BackgroundProcesses.ImportExport
{
    public static class ExcelHepler
    {
        public static string GetFieldValue(List<Entities.Metadata.MetadataValue> values, string fieldName)
            => Entities.Metadata.MetadataValueExtensions.GetFieldValue(values, fieldName);
    }
}

namespace GALREVAN.Framework.Logging.Models.Enums
{
    public enum ActionEvent { CreateNode, ModifyNode, DeleteNode, ExportExcel }
}

namespace GALREVAN.Framework.Logging
{
    using GALREVAN.Framework.Business;
    using GALREVAN.Framework.Logging.Models.Enums;

    public interface ILoggingService
    {
        Task TrackEventAsync(Guid applicationId, RequestUser actor, string module, ActionEvent actionEvent, string objectType, string objectId, string eventDetail);
    }

    public record TrackedEvent(Guid ApplicationId, Guid? UserId, string Module, ActionEvent ActionEvent, string ObjectType, string ObjectId, string EventDetail);

    /// <summary>Keeps each event in memory and writes it to the log.</summary>
    public class LoggingService : ILoggingService
    {
        private readonly Serilog.ILogger _logger;
        private readonly List<TrackedEvent> _events = new();

        public LoggingService(Serilog.ILogger logger) => _logger = logger;

        public IReadOnlyList<TrackedEvent> Events { get { lock (_events) return _events.ToList(); } }

        public Task TrackEventAsync(Guid applicationId, RequestUser actor, string module, ActionEvent actionEvent, string objectType, string objectId, string eventDetail)
        {
            lock (_events) _events.Add(new TrackedEvent(applicationId, actor?.UserId, module, actionEvent, objectType, objectId, eventDetail));
            _logger.Information("{Module} {ActionEvent} {ObjectType} {ObjectId}: {EventDetail}", module, actionEvent, objectType, objectId, eventDetail);
            return Task.CompletedTask;
        }
    }

    public interface ILoggingBeforeExportExcelNodeInterceptor
    {
        int Order { get; set; }
        Task Intercept(Guid applicationId, FileManagementService.Entities.NodeEntity nodeEntity, RequestUser actor);
    }
}
