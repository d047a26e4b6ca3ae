/*
 * Tests the library's IMetadataFactory in both directions. Typed meta fields become metadata rows
 * with parsed values, or raise an ArgumentException. Stored rows merge back into a meta class
 * template sorted by SortOrder. The static Book meta class supplies field types and order for both
 * directions and must stay unchanged between tests.
 */
using GALREVAN.FileManagementService.Business.ModelFactories.Metadata;
using GALREVAN.Framework.Entities.Metadata;
using GALREVAN.Framework.Entities.Metadata.Enums;
using GALREVAN.Metadata.Business;
using GALREVAN.SLibrary.Business;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace GALREVAN.SLibrary.Tests
{
    public class MetadataFactoryTests
    {
        /// <summary>
        /// The sort orders 3, 2, 2 and 1 include a tie, which shows how equal SortOrder values are
        /// ordered.
        /// </summary>
        private static readonly MetaClass Book = new()
        {
            Code = "book",
            MetaFields = new List<MetaField>
            {
                new() { FieldName = "Price", FieldType = MetafieldTypeEnum.Number, SortOrder = 3 },
                new() { FieldName = "AddedOn", FieldType = MetafieldTypeEnum.Datetime, SortOrder = 2 },
                new() { FieldName = "ShelfId", FieldType = MetafieldTypeEnum.Guid, SortOrder = 2 },
                new() { FieldName = "Digitized", FieldType = MetafieldTypeEnum.Boolean, SortOrder = 1 },
            }
        };

        private static IMetadataFactory Factory(IServiceScope scope) => scope.Get<IMetadataFactory>();

        [Fact]
        public void Meta_fields_become_typed_metadata_rows()
        {
            using var scope = TestHost.Provider.CreateScope();
            var factory = Factory(scope);
            var shelf = Guid.NewGuid();
            // The copies carry no FieldType, so their typing must come from Book, matched by field
            // name.
            var fields = Book.MetaFields.Select(x => new MetaField { Id = x.Id, FieldName = x.FieldName, SortOrder = x.SortOrder }).ToList();
            // A comma decimal and a day/month/year date, which parse to 12.5 and 15 November 2026.
            fields[0].FieldValues = "12,5";
            fields[1].FieldValues = "15/11/2026";
            fields[2].FieldValues = shelf.ToString();
            fields[3].FieldValues = "true";
            fields.Add(new MetaField { FieldName = "Note", FieldValues = "kept as it is" });
            // Six fields go in; the empty one produces no row, which leaves five rows.
            fields.Add(new MetaField { FieldName = "Empty", FieldValues = "" });

            var rows = factory.Create(Guid.NewGuid(), Guid.NewGuid(), Book, fields);

            Assert.IsType<LibraryMetadataFactory>(factory);
            Assert.Equal(5, rows.Count);
            Assert.Equal(12.5, rows.Single(x => x.MetaFieldName == "Price").DoubleValue);
            Assert.Equal(new DateTime(2026, 11, 15), rows.Single(x => x.MetaFieldName == "AddedOn").DateTimeValue);
            Assert.Equal(shelf, rows.Single(x => x.MetaFieldName == "ShelfId").GuidValue);
            Assert.True(rows.Single(x => x.MetaFieldName == "Digitized").BooleanValue);
            // Typed rows hold only the parsed value, while a field unknown to Book keeps the whole
            // field in MetadataObj.
            Assert.Null(rows.Single(x => x.MetaFieldName == "Price").MetadataObj);
            Assert.Equal("kept as it is", rows.Single(x => x.MetaFieldName == "Note").MetadataObj.FieldValues);
        }

        [Theory]
        [InlineData("Price", "abc", "FieldValue must be numeric.")]
        [InlineData("AddedOn", "not a date", "FieldValue must be datetime.")]
        [InlineData("ShelfId", "42", "FieldValue must be guid.")]
        [InlineData("Digitized", "maybe", "FieldValue must be boolean.")]
        public void A_value_of_the_wrong_type_is_refused(string fieldName, string value, string message)
        {
            using var scope = TestHost.Provider.CreateScope();
            var field = new MetaField { FieldName = fieldName, FieldValues = value };

            // Book types the field by name, and a value that fails to parse raises the message
            // given for that case.
            var error = Assert.Throws<ArgumentException>(() => Factory(scope).Create(Guid.NewGuid(), Guid.NewGuid(), Book, new[] { field }));

            Assert.Equal(message, error.Message);
        }

        [Fact]
        public async Task Rows_are_merged_back_into_the_meta_class_template_in_order()
        {
            using var scope = TestHost.Provider.CreateScope();
            var (appId, _) = TestHost.NewApplication();
            scope.Get<InMemoryMetaClassRepository>().Save(appId, Book);
            // Price has both a stored value and a text; Extra is not in Book and has SortOrder 0.
            var rows = new List<MetadataEntity>
            {
                new() { MetaFieldName = "Price", StringValue = "12.5", FieldValueTexts = "12,5" },
                new() { MetaFieldName = "Extra", StringValue = "x", SortOrder = 0 },
            };

            var fields = await Factory(scope).Create(appId, "book", rows);

            // Results are sorted by SortOrder: Extra 0, Digitized 1, AddedOn and ShelfId 2 in
            // their template order, then Price 3.
            Assert.Equal(new[] { "Extra", "Digitized", "AddedOn", "ShelfId", "Price" }, fields.Select(x => x.FieldName));
            Assert.Equal("12.5", fields.Single(x => x.FieldName == "Price").FieldValues);
            Assert.Equal("12,5", fields.Single(x => x.FieldName == "Price").FieldValueTexts);
            // The merge leaves the shared Book template without values.
            Assert.Empty(Book.MetaFields.Where(x => x.FieldValues != null));
            // For an unknown meta class code, only the rows' own fields come back.
            Assert.Equal(new[] { "Extra" }, (await Factory(scope).Create(appId, "unknown", rows.Skip(1))).Select(x => x.FieldName));
        }
    }
}
