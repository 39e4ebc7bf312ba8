// ISoundProvider on Android: plays a sound from the app's assets with the media player.
using System.Threading.Tasks;
using Android.Media;
using AlviVik.Helpers;

namespace AlviVik.Droid
{
    public class SoundProvider_Android : ISoundProvider
    {
        public Task PlayAudioFileAsync(string filename)
        {
            var player = new MediaPlayer();
            using (var fd = Android.App.Application.Context.Assets.OpenFd(filename))
                player.SetDataSource(fd);
            player.Prepare();
            player.Start();
            return Task.CompletedTask;
        }
    }
}
