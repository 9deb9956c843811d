/*
 * Holds the common envelope of API messages: lists of errors and warnings, a message id, an
 * optional parent message id and the operation.
 */
using System;
using System.Collections.Generic;

namespace Ellavan.Api.Core
{
    public class BaseMessage
    {
        public BaseMessage()
        {
            // Both lists start empty rather than null, so callers can add entries without checking
            // first.
            Errors = new List<ErrorMessage>();
            Warnings = new List<ErrorMessage>();
        }

        public virtual List<ErrorMessage> Errors { get; set; }
        public virtual List<ErrorMessage> Warnings { get; set; }
        public virtual Guid MessageId { get; set; }
        public virtual Guid? ParentMessageId { get; set; }
        public virtual RegisteredOperation Operation { get; set; }
    }

    public class ErrorMessage
    {
        public virtual string Code { get; set; }
        public virtual string VocabularyKey { get; set; }
        public virtual string Message { get; set; }
        public virtual string Type { get; set; }
    }

}
