/*
 * Declares one method that takes a file path to save through a dialog.
 */
namespace AlviVik.Helpers
{
    public interface ISaveDialog
    {
        void SaveFileWithDialog(string filePath);
    }
}
