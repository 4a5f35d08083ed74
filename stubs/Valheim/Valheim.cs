// Plain stand-in for the game's own assembly (assembly_valheim): the music manager, the start menu's panels and
// the game's stored settings, with only what the plug-in reads and what a host needs to play the game's part.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Audio;

public class MusicMan : MonoBehaviour
{
    public static MusicMan instance;

    /// <summary>The source the game plays its music on.</summary>
    public AudioSource m_musicSource;

    private void Awake()
    {
        instance = this;
        m_musicSource = gameObject.AddComponent<AudioSource>();
        m_musicSource.outputAudioMixerGroup = new AudioMixerGroup { name = "Music" };
        m_musicSource.loop = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartMusic(string name)
    {
        StartMusic(AudioClip.Create(name, 44100 * 180, 2, 44100, false));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartMusic(AudioClip clip)
    {
        m_musicSource.clip = clip;
        m_musicSource.Play();
    }
}

public class FejdStartup : MonoBehaviour
{
    public static FejdStartup instance;

    /// <summary>The start menu's panels, closed until the host opens one.</summary>
    public GameObject m_startGamePanel, m_selectCharacterPanel, m_newCharacterPanel, m_characterSelectScreen, m_serverListPanel,
        m_createWorldPanel, m_worldListPanel, m_settingsPopup, m_settingsPanel, m_creditsPanel, m_manageSavesMenu;

    private void Awake()
    {
        instance = this;
        foreach (var field in typeof(FejdStartup).GetFields())
        {
            if (field.FieldType != typeof(GameObject)) { continue; }
            var panel = new GameObject(field.Name);
            panel.SetActive(false);
            field.SetValue(this, panel);
        }
    }
}

public static class PlatformPrefs
{
    private static readonly Dictionary<string, float> Floats = new Dictionary<string, float>();

    public static float GetFloat(string key, float defaultValue)
    {
        float value;
        return Floats.TryGetValue(key, out value) ? value : defaultValue;
    }

    public static void SetFloat(string key, float value) { Floats[key] = value; }
}
