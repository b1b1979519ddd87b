using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Plays the menu and tier music and the transition sound effects. One instance lives across scene
/// loads; a copy in a later scene removes itself.
/// </summary>
public class AudioManager : MonoBehaviour
{
    public static AudioManager Instance { get; private set; }

    [Header("Sources")]
    [SerializeField] private AudioSource musicSource;
    [SerializeField] private AudioSource sfxSource;

    [Header("Music")]
    [SerializeField] private AudioClip menuMusic;
    [SerializeField] private AudioClip flowMusic;
    [SerializeField] private AudioClip grindMusic;
    [SerializeField] private AudioClip crunchMusic;

    void Awake()
    {
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }
        Instance = this;
        DontDestroyOnLoad(gameObject);
    }

    void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }

    /// <summary>
    /// Loops clip on the music source, or the menu music when clip is null. The clip already
    /// playing is left alone unless forceRestart.
    /// </summary>
    public void PlayMenuMusic(AudioClip clip, bool forceRestart)
    {
        PlayMusic(clip != null ? clip : menuMusic, forceRestart);
    }

    public void SwitchToTier(MicrogameBase.DifficultyTier tier)
    {
        switch (tier)
        {
            case MicrogameBase.DifficultyTier.Flow: PlayMusic(flowMusic, false); break;
            case MicrogameBase.DifficultyTier.Grind: PlayMusic(grindMusic, false); break;
            case MicrogameBase.DifficultyTier.Crunch: PlayMusic(crunchMusic, false); break;
        }
    }

    private void PlayMusic(AudioClip clip, bool forceRestart)
    {
        if (musicSource == null || clip == null) return;
        if (!forceRestart && musicSource.clip == clip && musicSource.isPlaying) return;
        musicSource.clip = clip;
        musicSource.loop = true;
        musicSource.Play();
    }

    /// <summary>
    /// Picks one of clips at random and plays it after delay seconds of game time: at position when
    /// spatial, otherwise on the effects source.
    /// </summary>
    public void PlayTransitionSFX(List<AudioClip> clips, float delay, bool spatial, Vector3 position)
    {
        if (clips == null || clips.Count == 0) return;
        AudioClip clip = clips[Random.Range(0, clips.Count)];
        if (clip == null) return;
        StartCoroutine(PlaySFXAfterDelay(clip, delay, spatial, position));
    }

    private IEnumerator PlaySFXAfterDelay(AudioClip clip, float delay, bool spatial, Vector3 position)
    {
        float acc = 0f;
        while (acc < delay)
        {
            acc += Time.deltaTime;
            yield return null;
        }

        if (spatial) AudioSource.PlayClipAtPoint(clip, position);
        else if (sfxSource != null)
        {
            sfxSource.clip = clip;
            sfxSource.loop = false;
            sfxSource.Play();
        }
    }
}
