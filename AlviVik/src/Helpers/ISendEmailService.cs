/*
 * Declares one method for composing a mail from recipients, subject, attachment path and body,
 * with an optional bool callback.
 */
using System;

namespace AlviVik.Helpers
{
    public interface ISendEmailService
    {
        void ComposeMail(string[] recipients, string subject, string attachmentPath, string messagebody, Action<bool> completed = null);
    }
}
