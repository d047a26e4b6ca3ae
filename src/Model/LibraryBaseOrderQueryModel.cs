/*
 * Order query filter that extends the base order query with a keyword, a date window, and
 * string-keyed property and metadata maps.
 */
using System;
using System.Collections.Generic;
using GALREVAN.OrderService.Business;
using GALREVAN.OrderService.Entities;

namespace GALREVAN.SLibrary.Business.Model
{
    public class LibraryBaseOrderQueryModel : BaseOrderQueryModel
    {
        public string Keyword { get; set; }

        /// <summary>
        /// Dates default to a 1983 to 2083 window.
        /// </summary>
        public DateTime DateFrom { get; set; } = new DateTime(1983, 1, 1);
        public DateTime DateTo { get; set; } = new DateTime(2083, 1, 1);
        public Dictionary<string, string> Property { get; set; }
        public Dictionary<string, string> Metadata { get; set; }
    }
}
