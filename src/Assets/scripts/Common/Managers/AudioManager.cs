/*
 * Loads audio clips from Resources and plays them as named tracks with fades and gapless loops.
 * AudioManager keeps clips by resource path and one AdvancedAudioSource per track, each on its own
 * child "Track" object keyed by clip name in PlayingDic. A looping track alternates two
 * AudioSources scheduled on the DSP clock so each pass starts exactly where the previous one ends,
 * and it can align its start with another track. A track faded to zero, or a non-looping track
 * that finishes, removes itself from PlayingDic and destroys its object.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Assertions;
using System;

/// <summary>
/// Loop points are passed in milliseconds and stored in seconds; for example SetLoop(2000, 10000)
/// gives LoopStart 2, LoopEnd 10 and LoopTime 8.
/// </summary>
public class AdvancedAudioClip
{
    // メンバー
    private AudioClip instance;
    private float loopStart;
    private float loopEnd;
    private bool hasLoop;
    /// <summary>
    /// Set by SetClip; AudioManager.LoadAudio checks it to fill placeholders created by GetAudio.
    /// </summary>
    public bool isSet;

    // コンストラクター
    public AdvancedAudioClip(AudioClip clip=null)
    {
        if (clip != null) {     
            SetClip(clip);
        }
    }

    // メソッド
    public void SetClip(AudioClip clip)
    {
        instance = clip;
        // Loop points set earlier, for example on a GetAudio placeholder, are kept; otherwise the
        // whole clip becomes the loop.
        if (!hasLoop) {
            this.SetLoop(0, clip.length*1000);
        }
        isSet = true;
    }

    public void SetLoop(float loopStart, float loopEnd)
    {
        this.loopStart = loopStart/1000;
        // An end at or before the start means the loop runs to the clip's end; this reads
        // instance.length, so a clip must already be set.
        if (loopEnd <= loopStart) {
            loopEnd = instance.length*1000;
        }
        this.loopEnd = loopEnd/1000;
        hasLoop = true;
    }

    // プロパティ
    public AudioClip Instance {
        get { return instance; }
    }

    public float LoopStart {
        get { return loopStart; }
    }

    public float LoopEnd {
        get { return loopEnd; }
    }

    public float LoopTime {
        get { return loopEnd - loopStart; }
    }

    /// <summary>
    /// The clip asset's name, used as the PlayingDic key, which need not equal the resource path
    /// used as the key in AudioManager.audios.
    /// </summary>
    public string id {
        get { return Instance.name; }
    }
}

public class AdvancedAudioSource : MonoBehaviour
{
    private string id;
    
    // Regist AdvancedAudioSource instace into AudioManager.playingDic to live objects while playing
    //   * first play: initializing source and coroutines
    //   * after play done: remove source and object itself
    private float firstPlayTime = -1.0f;
    /// <summary>
    /// DSP time in seconds of the next loop boundary; LoopHandler adds LoopTime to it each time it
    /// schedules a pass.
    /// </summary>
    private float nextLoopTime = -1.0f;
    private float PRELOAD_TIME = 1.0f;
    private AdvancedAudioClip clip;

    // For sync playing
    private AdvancedAudioSource syncSource;
    /// <summary>
    /// Boundary that a follower track copies as its own nextLoopTime in Fade; updated only after
    /// the previously sounding source has stopped.
    /// </summary>
    private float nearestLoopTime;
    private float volume;

    // Source instances of playing tracks
    private AudioSource source;
    private AudioSource loopSource;

    public string Id {
        get { return this.id; }
        set { this.id = value; }
    }

    public bool Loop  {get; set;}

    public AdvancedAudioClip Clip {
        get { return clip; }
        // Both sources get the clip so either one can take the next pass; needs Awake to have
        // created them.
        set { 
            clip = value;
            source.clip = value.Instance;
            loopSource.clip = value.Instance;
        }
    }

    public bool IsPlaying {
        get { return source.isPlaying || loopSource.isPlaying; }
    }

    public float Volume {
        get { return volume; }
        set {
            volume = value;
            source.volume = value;
            loopSource.volume = value;
        }
    }

    // -- Lifecycle --
    void Awake()
    {
        // Existing AudioSources are destroyed so source and loopSource are the only ones this
        // track drives.
        CleanSources();
        source = gameObject.AddComponent<AudioSource>();
        source.playOnAwake = false;
        loopSource = gameObject.AddComponent<AudioSource>();
        loopSource.playOnAwake = false;
        
        Loop = false;
    }

    void FixedUpdate()
    {
        LoopHandler();
    }

    // -- Private methods --
    private void CleanSources()
    {
        AudioSource[] soruces = this.gameObject.GetComponents<AudioSource>();
        foreach(AudioSource s in soruces){
            Destroy(s);
        }
    }

    private void LoopHandler() {
        if (!Loop) {
            return;
        }
        // GetTime returns -1 while neither source is playing, so nothing is scheduled before the
        // track plays.
        if (GetTime()<0) {
            return;
        }
        // Example: LoopTime 0.5 s gives a preload of 0.4 s; any LoopTime of 1.25 s or more gives
        // the full 1 s.
        float preloadTime = Mathf.Min(clip.LoopTime*0.8f, PRELOAD_TIME);
        if ((float)AudioSettings.dspTime + preloadTime > nextLoopTime) {
            // Switch playnig source
            AudioSource active = source.isPlaying ? loopSource : source;
            AudioSource deactive = source.isPlaying ? source : loopSource;

            // active used loop
            active.time = clip.LoopStart;
            // With nextLoopTime 100, LoopStart 2 and LoopTime 8 the idle source plays clip seconds
            // 2 to 10 from DSP 100 to 108, and nextLoopTime becomes 108.
            active.PlayScheduled(nextLoopTime);
            active.SetScheduledEndTime(nextLoopTime + clip.LoopTime);
            nextLoopTime += clip.LoopTime;

            // Get nearest loop time to udjust sync start
            StartCoroutine(OnStopped(()=>{
                nearestLoopTime = nextLoopTime;
            }, deactive));
        }
    }

    private IEnumerator OnStopped(Action callback, AudioSource target)
    {
        // Yields at least one fixed step before the first check.
        do {
            yield return new WaitForFixedUpdate();
        } while (target.isPlaying);
        callback.Invoke();
    }

    private void RemoveResources()
    {
        // Removing the Id first lets the next GetSource for this clip create a fresh track.
        SingletonMonoBehaviour<AudioManager>.Instance.PlayingDic.Remove(Id);
        GameObject.Destroy(this.gameObject);
    }

    // -- Callbacks from iTween --
    private void VolumeUpdater(float toVolume) {
        Volume = toVolume;
    }

    private void OnFadeEnd()
    {
        // Only a fade that ends at silence ends the track.
        if (volume == 0) {
            Stop();
            iTween.Stop(source.gameObject);
            RemoveResources();
        }
    }

    // -- Public methods --
    public void OnPlayEnd(Action callback)
    {
        // Use coroutune beacouse monobehaviours can not register lambda as reciever of AudioSource.onEnded event
        StartCoroutine(OnPlayEndHandler(callback));
    }

    private IEnumerator OnPlayEndHandler(Action callback)
    {
        bool isPlayed;
        // isPlayed is resampled every step, so the loop ends only when a step that saw the track
        // playing is followed by one where it has stopped.
        do {
            isPlayed = IsPlaying;
            yield return new WaitForFixedUpdate();
        } while (!isPlayed || IsPlaying);
        callback.Invoke();
    }

    public float GetTime() {
        if (source.isPlaying) {
            return source.time;
        } else if (loopSource.isPlaying) {
            return loopSource.time;
        } else {
            return -1;
        }
    }

    public void Play(float volume=1f)
    {
        Fade(volume, 0);
    }
    
    public void Stop()
    {
        source.Stop();
        loopSource.Stop();
    }

    public IEnumerator SyncFade(float volume, float duration, AdvancedAudioSource syncSource) {
        if (syncSource == null) {
            yield break;
        }
        this.syncSource = syncSource;
        // The sync track gets 5 s of DSP time to start; otherwise this track is removed without
        // playing.
        float timeout = (float)AudioSettings.dspTime + 5.0f;
        while (true) {
            if ((float)AudioSettings.dspTime > timeout) {
                RemoveResources();
                yield break;
            }
            if (this.syncSource.GetTime() >= 0) {
                break;
            }
            yield return new WaitForFixedUpdate();
        }
        Fade(volume, duration);
    }

    public void Fade(float volume, float duration)
    {
        // Stays 0 for a track already playing, so fades on it start at once.
        float deltaDelay = 0.0f;

        // First fade process
        if (!IsPlaying) {
            // Play after init loop
            deltaDelay = 0.2f;
            if (Loop) {
                float currentTime = (float)AudioSettings.dspTime;
                firstPlayTime = currentTime + deltaDelay;
                if (syncSource && (syncSource.firstPlayTime >= 0)) {
                    // Loop sync
                    float diff = syncSource.firstPlayTime - currentTime;
                    if (diff > 0) {
                        // firstPlay not played
                        if (diff > deltaDelay) {
                            source.time = 0;
                            firstPlayTime += diff - deltaDelay;
                        } else {
                            source.time = deltaDelay - diff;
                        }
                    } else {
                        //firstPlay playing
                        source.time = deltaDelay + syncSource.GetTime();
                    }
                    // play start by nearest loop time
                    nextLoopTime = syncSource.nearestLoopTime;
                } else {
                    // single and leader for sync loop
                    source.time = 0;
                    // The first pass runs from 0 to LoopEnd, so starting at DSP 50 with LoopEnd 10
                    // puts the first boundary at 60.
                    nextLoopTime = firstPlayTime + clip.LoopEnd;
                }
                source.PlayScheduled(firstPlayTime);
                source.SetScheduledEndTime(nextLoopTime);
                nearestLoopTime = nextLoopTime;
            } else {
                source.PlayDelayed(deltaDelay);
                OnPlayEnd(()=>
                {
                    SingletonMonoBehaviour<AudioManager>.Instance.PlayingDic.Remove(Id);
                    GameObject.Destroy(source.gameObject);
                });
            }
        }

        // Fade
        iTween.Stop(source.gameObject);
        // Time is converted from milliseconds, and the delay matches the 0.2 s first-play delay so
        // volume changes begin with the sound.
        if (duration > 0) {
            iTween.ValueTo(source.gameObject, iTween.Hash(
                "from", this.volume, 
                "to", volume, 
                "time", duration/1000, 
                "delay", deltaDelay, 
                "onupdatetarget", gameObject,
                "onupdate", "VolumeUpdater",
                "oncompletetarget", gameObject, 
                "oncomplete", "OnFadeEnd",
                "easeType", iTween.EaseType.easeOutSine
            ));
        } else {
            Volume = volume;
            if (this.volume == 0) {
                Stop();
                RemoveResources();
            }
        }       
    }

    public void PlayOneShot(AdvancedAudioClip clip, float volume)
    {
        source.PlayOneShot(clip.Instance, volume);
    }
}

public class AudioManager : SingletonMonoBehaviour<AudioManager>
{
    // Contents
    // key - filename (without extension)
    public Dictionary<string, AdvancedAudioClip> audios = new Dictionary<string, AdvancedAudioClip>();

    // Playing
    // key - filename (without extension)
    private Dictionary<string, AdvancedAudioSource> playingDic;

    // AudioSource for SE.
    private AdvancedAudioSource seSource;

    public void SetAudio(string id, AdvancedAudioClip clip) {
        audios[id] = clip;
    }

    public AdvancedAudioClip LoadAudio(string id) {
        AdvancedAudioClip clip;
        audios.TryGetValue(id, out clip);
        // A missing entry, or a placeholder without a clip, is loaded from Resources at path id.
        if (clip == null) {
            clip = new AdvancedAudioClip((AudioClip)Resources.Load(id, typeof(AudioClip)));
            SetAudio(id, clip);
            audios.TryGetValue(id, out clip);
        }
        else if (!clip.isSet) {
            clip.SetClip((AudioClip)Resources.Load(id, typeof(AudioClip)));
        }
        return clip;
    }

    public AdvancedAudioClip GetAudio(string id) {
        AdvancedAudioClip clip;
        audios.TryGetValue(id, out clip);
        // Returns a placeholder without loading, so loop points can be set before LoadAudio
        // supplies the clip.
        if (clip == null) {
            clip = new AdvancedAudioClip();
            SetAudio(id, clip);
            audios.TryGetValue(id, out clip);
        }
        return clip;
    }

    public Dictionary<string, AdvancedAudioSource> PlayingDic
    {
        get { return playingDic; }
    }

    private AdvancedAudioSource GetSource(string id) {
        AdvancedAudioSource source = null;
        PlayingDic.TryGetValue(id, out source);

        if (source == null)
        {
            var go = new GameObject("Track");
            source = go.AddComponent<AdvancedAudioSource>();
            source.Id = id;
            PlayingDic[id] = source;
            go.transform.SetParent(transform);
        }
        if (!source.IsPlaying)
        {
            // An idle track is muted so a following fade starts from silence.
            source.Volume = 0; // Skip audio trace in ambigous states
        }
        return source;
    }

    // -- Public methods --
    public void FadeOutAll(float duration)
    {
        // Iterates a copy because a zero-duration fade removes tracks from PlayingDic during the
        // loop.
        List<AdvancedAudioSource> sources = new List<AdvancedAudioSource>(PlayingDic.Values);
        foreach(AdvancedAudioSource audio in sources){ 
            audio.Fade(0, duration);
        }
    }

    public void FadeBGM(string filename, float duration, float volume, bool loop=true, string filenameSync=null) {
        AdvancedAudioClip clip = LoadAudio(filename);
        // Keyed by clip name, so a repeated call for a playing clip retargets its fade instead of
        // starting a second copy.
        AdvancedAudioSource source = GetSource(clip.id);
        source.Clip = clip;
        source.Loop = loop;
        AdvancedAudioSource srcSync = null;
        if (filenameSync != null && filenameSync != "") {
            AdvancedAudioClip clipSync = LoadAudio(filenameSync);
            srcSync = GetSource(clipSync.id);
            StartCoroutine(source.SyncFade(volume, duration, srcSync));
        } else {
            source.Fade(volume, duration);
        }
    }

    public void PlaySE(string filename, float volume = 1.0f) {   
        AdvancedAudioClip clip = LoadAudio(filename);
        this.seSource.PlayOneShot(clip, volume);

        // 本来はCallbackを渡す場所だが、ないとエラーになってしまう
        this.seSource.OnPlayEnd(()=>{});
    }

    // -- Lifecycle --
    void Awake()
    {
        base.Awake();
        base.name = "AudioManager"; // MonoSingleton override Awake to decide DontDestroyOnLoad

        playingDic = new Dictionary<string, AdvancedAudioSource>();
        // The SE player lives on the manager's own object with Loop false, so it never schedules
        // loop passes.
        seSource = gameObject.AddComponent<AdvancedAudioSource>();
    }

    // Start is called before the first frame update
    void Start()
    {
    }

    // Update is called once per frame
    void Update()
    {
        
    }
}
