/*
 * Builds catalogue test data: a "filenet-record" node with its bibliographic fields in
 * MetadataContentObj and its collection and archive type in MetadataObj, and "variant" copy nodes
 * linked to a record through ParentId. SaveRecordWithCopies saves one record and then two copies
 * of it.
 */
using GALREVAN.FileManagementService.Business;
using GALREVAN.FileManagementService.Entities;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Entities.Metadata;

namespace GALREVAN.SLibrary.Tests
{
    /// <summary>Catalogue records and copies as a cataloguer enters them.</summary>
    public static class Catalogue
    {
        /// <summary>
        /// Both ids are made once per test run, so every record from Record shares this collection
        /// and archive type, and tests can compare against them.
        /// </summary>
        public static readonly Guid Collection = Guid.NewGuid();
        public static readonly Guid ArchiveType = Guid.NewGuid();

        public static MetaField Field(string name, string value, string texts = null) => new() { Id = Guid.NewGuid(), FieldName = name, FieldValues = value, FieldValueTexts = texts };

        /// <summary>
        /// Code takes six hex digits of a new Guid, such as "REC-3f9a1c". The extra collection's
        /// selection code drops spaces, so "Giáo trình" becomes "Giáotrình".
        /// </summary>
        public static NodeEntity Record(string title = "Lập trình C#", string extraCollection = "Giáo trình") => new()
        {
            Id = Guid.NewGuid(),
            Type = "filenet-record",
            Name = title,
            Code = "REC-" + Guid.NewGuid().ToString("N")[..6],
            MetadataContentObj = new List<MetaField>
            {
                Field("245a", title), Field("245b", "cơ bản và nâng cao"), Field("100a", "Nguyễn Văn An"),
                Field("082a", "005.13"), Field("082b", "NG-L"), Field("260a", "Hà Nội"), Field("260b", "Giáo dục"),
                Field("260c", "2024"), Field("520a", "Giáo trình lập trình"), Field("041a", "vie"), Field("650a", "Tin học"),
                Field("653", "C#"), Field("910d", "20/11/2026"),
            },
            MetadataObj = new List<MetaField>
            {
                new() { FieldName = "RecordCollectionId", FieldValues = Collection.ToString(), FieldSelectionValues = new() { new() { Key = "Tin học", Code = "TH", Value = Collection.ToString() } } },
                new() { FieldName = "RecordCollectionExtraId", FieldValues = extraCollection, FieldValueTexts = extraCollection, FieldSelectionValues = new() { new() { Key = extraCollection, Code = extraCollection.Replace(" ", "") } } },
                Field("ArchiveTypeId", ArchiveType.ToString(), "Mua"),
            }
        };

        /// <summary>
        /// The registration becomes both Code and 852j, and status goes into 9520 as text, "true"
        /// unless given.
        /// </summary>
        public static NodeEntity Copy(NodeEntity record, string registration, string status = "true") => new()
        {
            Id = Guid.NewGuid(),
            ParentId = record.Id,
            Type = "variant",
            Name = record.Name,
            Code = registration,
            MetadataContentObj = new List<MetaField> { Field("852j", registration), Field("852b", "Kho A"), Field("082a", "005.13"), Field("082b", "NG-L") },
            MetadataObj = new List<MetaField> { Field("952b", "K1"), Field("952y", "Sách"), Field("9520", status), Field("952d", "15/11/2026") }
        };

        /// <summary>
        /// The record is saved alone first, then both copies, which point at it, in one call.
        /// </summary>
        public static async Task<(NodeEntity Record, NodeEntity First, NodeEntity Second)> SaveRecordWithCopies(INodeService nodes, Guid appId, RequestUser actor)
        {
            var record = Record();
            var first = Copy(record, "DKCB-" + Guid.NewGuid().ToString("N")[..6]);
            var second = Copy(record, "DKCB-" + Guid.NewGuid().ToString("N")[..6]);
            await nodes.SaveAsync(appId, record, false, false, actor);
            await nodes.SaveAsync(appId, new[] { first, second }, false, actor);
            return (record, first, second);
        }
    }
}
