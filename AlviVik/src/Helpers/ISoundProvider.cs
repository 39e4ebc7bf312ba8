using System.Threading.Tasks;

namespace AlviVik.Helpers
{
    /// <summary>
    /// Playback returns a Task, so callers may await it or let it run.
    /// </summary>
    public interface ISoundProvider
    {
        /// <summary>
        /// Plays an audio file provided
        /// </summary>
        /// <param name="filename">Filename of the sound to play - Ex: "testsound.wav"</param>
        Task PlayAudioFileAsync(string filename);
    }
}
