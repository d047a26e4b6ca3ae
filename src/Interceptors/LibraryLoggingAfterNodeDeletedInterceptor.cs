/*
 * Supplies the message logged after a node is deleted by overriding the base interceptor's message
 * builder: a node of type "filenet-record" gets a Vietnamese-language message and any other node
 * gets DeleteNode[name].
 */
using GALREVAN.FileManagement.LoggingPlugins;
using GALREVAN.Framework.Logging;
using GALREVAN.FileManagementService.Business;
using GALREVAN.FileManagementService.Entities;
using System;
using System.Text;

namespace GALREVAN.SLibrary.Business.Interceptors
{
    public class LibraryLoggingAfterNodeDeletedInterceptor : LoggingAfterNodeDeletedInterceptor
    {
        public LibraryLoggingAfterNodeDeletedInterceptor(ILoggingService loggingService) : base(loggingService)
        {
        }

        protected override string BuildLoggingMsg(NodeEntity deletedNode)
        {
            var builder = new StringBuilder();
            string loggingMsg = $"DeleteNode[{deletedNode.Name}]";
            // The type match is exact and case-sensitive; either message ends with a line break
            // from AppendLine.
            if (deletedNode.Type == "filenet-record")
            {
                loggingMsg = $"Xóa biên mục:[{deletedNode.Name}]";
            }

            builder.AppendLine(loggingMsg);
            return builder.ToString();
        }
    }
}
