/*
 * Plays audio clips by spawning a short-lived GameObject for each sound under one lazily created
 * MusicManager object. PlaySound hands off to OneSounder.Create, which parents the new object to
 * MusicManager.Ins and attaches a fresh AudioSource. Start then runs a coroutine that waits,
 * plays, stops after the set length and destroys the object.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class MusicManager : MonoBehaviour
{

    private MusicManager()
    {

    }

    #region 音效引擎
    private static volatile MusicManager _instance = null;
    private static readonly object obj = new object();
    /// <summary>
    /// Double-checked locking: the outer null test skips the lock once an instance exists, and the
    /// inner test stops two threads from both building one.
    /// </summary>
    public static MusicManager Ins
    {
        get
        {
            if (null == _instance)
            {
                lock (obj)
                {
                    if (null == _instance)
                    {
                        BuildIns();
                    }
                }
            }
            return _instance;
        }
    }

    public static void BuildIns()
    {
        GameObject go = new GameObject("MusicManager");
        go.SetParentForce(GameMain.Ins.transform);
        _instance = go.AddComponent<MusicManager>();
    }

    /// <summary>
    /// Lets an existing component become the instance, replacing whatever Ins would otherwise build
    /// or has already built.
    /// </summary>
    public static void BuildIns(MusicManager musicManager)
    {
        _instance = musicManager;
    }

    #endregion



    public OneSounder PlaySound(AudioClip clip, float length, bool loop)
    {
        return OneSounder.Create(clip, length, loop);
    }
}

public class OneSounder : MonoBehaviour
{
    public AudioClip clip;
    public float length;
    public float startDelyTime;
    public bool loop;
    public AudioSource audioSource;

    public static OneSounder Create(AudioClip clip, float length, bool loop)
    {
        if (clip == null)
        {
            return null;
        }
        // A non-positive length falls back to the clip's own duration: length 0 with a 3.2 s clip
        // plays for 3.2 s. A null clip yields null and creates nothing.
        if (length <= 0)
        {
            length = clip.length;
        }
        GameObject go = new GameObject("sound_"+clip.name);
        go.SetParentForce(MusicManager.Ins.transform);
        OneSounder os= go.AddComponent<OneSounder>();
        os.InitData(clip, length,loop);
        return os;
    }

    public void InitData(AudioClip _clip, float _length, bool _loop)
    {
        if (_clip != null)
        {
            clip = _clip;
        }
        if (_length > 0)
        {
            length = _length;
        }
        loop = _loop;
        if (this.audioSource != null)
        {
            Destroy(this.audioSource);
        }
        audioSource = gameObject.AddComponent<AudioSource>();
        audioSource.clip = clip;
        audioSource.loop = loop;
        audioSource.playOnAwake = false;
    }
    
    void Start()
    {
        StartCoroutine(Play());
    }

    
    /// <summary>
    /// Looping still ends at length, because the source is stopped and the whole object destroyed
    /// once length seconds pass. A caller can set startDelyTime right after Create returns, since
    /// Start has not run yet.
    /// </summary>
    IEnumerator Play()
    {
        if (startDelyTime!=0)
        {
            yield return new WaitForSeconds(startDelyTime);
        }
        audioSource.Play();
        yield return new WaitForSeconds(length);
        audioSource.Stop();
        Destroy(this.gameObject);
    }
}
