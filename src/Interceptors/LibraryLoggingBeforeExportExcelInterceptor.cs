/*
 * Logs an Excel export of a library record without holding up the request: Intercept queues a
 * Hangfire background job, and that job writes the tracking event with the record's name in the
 * detail text.
 */
using System;
using System.Threading.Tasks;
using Hangfire;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Logging;
using GALREVAN.Framework.Logging.Models.Enums;
using GALREVAN.FileManagementService.Entities;

namespace GALREVAN.SLibrary.Business.Interceptors
{
    public class LibraryLoggingBeforeExportExcelInterceptor : ILoggingBeforeExportExcelNodeInterceptor
    {
        public int Order { get; set; } = 2;
        private readonly ILoggingService _loggingService;

        public LibraryLoggingBeforeExportExcelInterceptor(ILoggingService loggingService)
        {
            _loggingService = loggingService;
        }

        public Task Intercept(Guid applicationId, NodeEntity nodeEntity, RequestUser actor)
        {
            // Hangfire serializes this method call and its arguments, so the node and actor must
            // be serializable, and InterceptJob must stay public for the worker to invoke it; the
            // caller returns at once.
            BackgroundJob.Enqueue(() => InterceptJob(applicationId, nodeEntity, actor));
            return Task.CompletedTask;
        }

        public async Task InterceptJob(Guid applicationId, NodeEntity nodeEntity, RequestUser actor)
        {
            string eventDetail = $"Xuất excel chi tiết biên mục: {nodeEntity.Name}";
            // The event is filed under the fixed "Library" category, with the node's Id as the
            // entity key.
            await _loggingService.TrackEventAsync(applicationId, actor, "Library", ActionEvent.ExportExcel, nameof(NodeEntity), nodeEntity.Id.ToString(), eventDetail);
        }
    }
}
