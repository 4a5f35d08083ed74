/*
 * Names the audio formats a detection can report; Unknown, being zero, is the default value.
 */
namespace Calsafen
{
    enum DetectedAudioFormat
    {
        Unknown,
        Mp3,
        OggVorbis,
        IsoBaseMedia
    }
}
