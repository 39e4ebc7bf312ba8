/*
 * Copies a file into a fixed subfolder of external storage under its own file name, creating the
 * folder when needed, and reports the result through Xamarin.Forms alerts on the current main
 * page. If a file of that name is already there, the user is asked first, and declining ends the
 * call with no copy and no success alert.
 */
using System;
using System.IO;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using PCLStorage;
using AlviVik.Helpers;
using Xamarin.Forms;

namespace AlviVik.Droid
{
    /// <summary>
    /// Copies a generated text file into EVNOTRA/LORVOFEN on external storage, asking before
    /// overwriting an existing file of the same name.
    /// </summary>
    public class SaveDialog_Android : ISaveDialog
    {
        /// <summary>
        /// Being async void, the caller cannot await completion, and exceptions from the folder or
        /// copy calls are not passed back to it.
        /// </summary>
        public async void SaveFileWithDialog(string filePath)
        {
            IFolder root = await FileSystem.Current.GetFolderFromPathAsync(global::Android.OS.Environment.ExternalStorageDirectory.AbsolutePath);
            // OpenIfExists makes repeated saves reuse the folder rather than fail on a name
            // collision.
            IFolder folder = await root.CreateFolderAsync("EVNOTRA/LORVOFEN", CreationCollisionOption.OpenIfExists);
            // Only the source's file name is kept, so "/data/app/report.txt" is written as
            // "report.txt" inside the target folder.
            string pathToFile = Path.Combine(folder.Path, Path.GetFileName(filePath));

            if (File.Exists(pathToFile))
            {
                if (await Application.Current.MainPage.DisplayAlert("Warning", "Text file already exists in destination folder, do you want to overwrite it?", "Yes", "No"))
                {
                    // The overwrite flag is needed here because File.Copy throws when the
                    // destination exists and overwriting is not allowed.
                    File.Copy(filePath, pathToFile, true);
                }
                else
                {
                    return;
                }
            }
            else
            {
                File.Copy(filePath, pathToFile);
            }

            await Application.Current.MainPage.DisplayAlert("Success!", "File was saved to the EVNOTRA folder in external storage, please access it with a computer or File Explorer app.", "Ok");
        }
    }
}
