/*
 * Opens an email composer with recipients, subject, body text and one file attachment. The file is
 * handed over as a FileProvider content URI rather than a raw path, and the intent is started from
 * the application context instead of from an activity.
 */
using Android.App;
using Android.Content;
using Android.OS;
using Android.Net;
using Android.Runtime;
using Android.Support.V4.Content;
using Android.Views;
using Android.Widget;
using Java.IO;
using AlviVik.Helpers;
using System;

namespace AlviVik.Droid
{
    public class SendEmailService : ISendEmailService
    {
        public void ComposeMail(string[] recipients, string subject, string attachmentPath, string messagebody, Action<bool> completed = null)
        {
            var intent = new Intent(Intent.ActionSend);
            File file = new File(attachmentPath);
            // The authority string must match a FileProvider declared in the app manifest whose
            // paths cover this file, otherwise GetUriForFile throws.
            Android.Net.Uri uri = FileProvider.GetUriForFile(Application.Context.ApplicationContext, "com.EVNOTRA.LORVOFEN.myfileprovider", file);


            intent.PutExtra(Android.Content.Intent.ExtraEmail, recipients);
            intent.PutExtra(Android.Content.Intent.ExtraSubject, subject);
            intent.PutExtra(Android.Content.Intent.ExtraText, messagebody);
            intent.PutExtra(Android.Content.Intent.ExtraStream, uri);
            // The message/rfc822 type restricts the apps that can handle the send to email
            // clients.
            intent.SetType("message/rfc822");
            // Lets the receiving app read the provider URI. The activity is started from the
            // application context, which Android allows only in a new task.
            intent.SetFlags(ActivityFlags.GrantReadUriPermission | ActivityFlags.NewTask);
            // The intent is started directly with no chooser, so the system decides whether to
            // show an app picker.
            Application.Context.StartActivity(intent);
        }
    }
}
