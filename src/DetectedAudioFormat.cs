using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

namespace Calsafen
{
    enum DetectedAudioFormat
    {
        /// <summary>
        /// Declared first, so zero and default values mean Unknown.
        /// </summary>
        Unknown,
        Mp3,
        OggVorbis,
        IsoBaseMedia
    }
}
