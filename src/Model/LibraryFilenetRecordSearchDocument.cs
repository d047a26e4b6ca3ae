/*
 * Search document for a record that adds author, type, collection link, category lists, string
 * metadata fields, digitization, archive type and a record URL to the node document fields.
 */
using System;

namespace GALREVAN.SLibrary.Business.Model
{
    public class LibraryFilenetRecordSearchDocument : LibraryNodeSearchDocument
    {
        /// <summary>
        /// Redeclaring Id hides the inherited Guid Id, so code that holds a
        /// LibraryNodeSearchDocument reference reads and writes a separate property.
        /// </summary>
        public Guid Id { get; set; }
        public string Author { get; set; }
        public string DocumentType { get; set; }
        public Guid? RecordCollectionId { get; set; }
        public string Description { get; set; }

        public string[] AllCategories { get; set; }
        public string[] AllCategoryNames { get; set; }
        public string MainCategory { get; set; }
        public string MainCategoryName { get; set; }

        //METADATA
        public string Publications { get; set; }
        public string PhysicalDescription { get; set; }
        public string Subject { get; set; }
        public string Grade { get; set; }
        public string DDCC { get; set; }
        public string Language { get; set; }
        public string PublicationInformation { get; set; }
        public string KeyWord { get; set; }
        public string ShortDescription { get; set; }
        public string Applications { get; set; }

        public string Variant { get; set; }
        /// <summary>
        /// Nullable, so an unknown digitization state stays distinct from false.
        /// </summary>
        public bool? IsDigitized { get; set; }
        public Guid? ArchiveTypeId { get; set; }
        public string ArchiveTypeName { get; set; }

        public string RecordUrl { get; set; }
    }
}
