// Stand-in for the PCLStorage package (not served here): real folders on disk; local storage is the app's private folder.
using System;
using System.IO;
using System.Threading.Tasks;

namespace PCLStorage
{
    public enum CreationCollisionOption { OpenIfExists = 3 }

    public interface IFolder
    {
        string Path { get; }
        Task<IFolder> CreateFolderAsync(string desiredName, CreationCollisionOption option);
        Task<IFolder> GetFolderAsync(string name);
    }

    public class FileSystem
    {
        public static FileSystem Current { get; } = new FileSystem();

        // The app's private folder (Personal on Android) is HOME; on .NET here Personal is ~/Documents, so UserProfile.
        public IFolder LocalStorage => new Folder(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile, Environment.SpecialFolderOption.DoNotVerify));

        public async Task<IFolder> GetFolderFromPathAsync(string path) => new Folder(path);
    }

    class Folder : IFolder
    {
        public Folder(string path) { Path = path; }

        public string Path { get; }

        public async Task<IFolder> CreateFolderAsync(string desiredName, CreationCollisionOption option) =>
            new Folder(Directory.CreateDirectory(System.IO.Path.Combine(Path, desiredName)).FullName);

        public async Task<IFolder> GetFolderAsync(string name)
        {
            var path = System.IO.Path.Combine(Path, name);
            if (!Directory.Exists(path))
                throw new DirectoryNotFoundException(path);
            return new Folder(path);
        }
    }
}
