/*
 * Supplies the message logged after a node is saved by overriding the base interceptor's message
 * builder, telling a create from an edit and using a Vietnamese-language message for nodes of type
 * "filenet-record".
 */
using GALREVAN.FileManagement.LoggingPlugins;
using GALREVAN.Framework.Logging;
using GALREVAN.FileManagementService.Business;
using GALREVAN.FileManagementService.Entities;
using System.Text;

namespace GALREVAN.SLibrary.Business.Interceptors
{
    public class LibraryLoggingAfterNodeSavedInterceptor : LoggingAfterNodeSavedInterceptor
    {
        public LibraryLoggingAfterNodeSavedInterceptor(ILoggingService loggingService) : base(loggingService)
        {
        }

        protected override string BuildLoggingMsg(NodeEntity oldEntity, NodeEntity newEntity)
        {
            var builder = new StringBuilder();
            // A null old entity marks a create, so a new node named X logs CreateNode[X] and an
            // edited one logs ModifyNode[X].
            string loggingMsg = oldEntity == null ? $"CreateNode[{newEntity.Name}]" : $"ModifyNode[{newEntity.Name}]";
            if (newEntity.Type == "filenet-record")
            {
                loggingMsg = oldEntity == null ? $"Thêm mới biên mục: [{newEntity.Name}]" : $"Sửa biên mục: [{newEntity.Name}]";
            }

            // Append adds no trailing line break, unlike the delete message.
            builder.Append(loggingMsg);
            return builder.ToString();
        }
    }
}
