/*
 * AudioIO: a stand-in for the AudioIO.dll playback device (the sound device's driver, not rebuilt here).
 * The project's build compiles it with the machine's C compiler into libAudioIO.so beside the exe and
 * beside the tests; Mono loads [DllImport("AudioIO.dll")] as libAudioIO.so from there.
 * It plays nothing: a playback advances m_nCurrentSmpls at the data's own sample rate on a thread of its
 * own, as a device consumes its buffers, and calls the start and end callbacks. Each call prints one line
 * on stderr, so that a run shows what reached the device.
 */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <time.h>

typedef void (*ProcStartEndCR)(void);

/* MainForm.PlayInfo, in its order, with natural alignment */
typedef struct {
    int32_t m_sampleRate;
    void *m_pData;
    int32_t m_type;
    int64_t m_nSmpls;
    int32_t m_nCh;
    int64_t m_stLoopSmpl;
    int64_t m_edLoopSmpl;
    int64_t m_nCurrentSmpls;
} PlayInfo;

static ProcStartEndCR s_procStart = NULL;
static ProcStartEndCR s_procEnd = NULL;
static float s_volume = 1.0f;
static pthread_mutex_t s_lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t s_cond = PTHREAD_COND_INITIALIZER;
static pthread_t s_thr;
static int s_isThr = 0;         /* a playback thread has been started and not yet joined */
static int s_isStop = 0;
static PlayInfo *s_pPlayInfo = NULL;
static int s_nStepSmpls = 0;

void AudioIOSetStartEndCallback(ProcStartEndCR procStart, ProcStartEndCR procEnd)
{
    s_procStart = procStart;
    s_procEnd = procEnd;
    fprintf(stderr, "AudioIO: callbacks set\n");
}

void AudioIOInit(void *hWnd)
{
    fprintf(stderr, "AudioIO: init\n");
}

static void *PlayThread(void *arg)
{
    PlayInfo *pInfo = arg;
    pthread_mutex_lock(&s_lock);
    while (!s_isStop && pInfo->m_nCurrentSmpls < pInfo->m_nSmpls) {
        /* one buffer of s_nStepSmpls frames takes its time at the data's own rate */
        struct timespec ts;
        int64_t ns = (int64_t)s_nStepSmpls * 1000000000 / (pInfo->m_sampleRate > 0 ? pInfo->m_sampleRate : 48000);
        clock_gettime(CLOCK_REALTIME, &ts);
        ts.tv_sec += (ts.tv_nsec + ns) / 1000000000;
        ts.tv_nsec = (ts.tv_nsec + ns) % 1000000000;
        if (pthread_cond_timedwait(&s_cond, &s_lock, &ts) != 0 && !s_isStop) {
            pInfo->m_nCurrentSmpls += s_nStepSmpls;
            if (pInfo->m_nCurrentSmpls > pInfo->m_nSmpls) {
                pInfo->m_nCurrentSmpls = pInfo->m_nSmpls;
            }
        }
    }
    s_pPlayInfo = NULL;
    pthread_mutex_unlock(&s_lock);
    fprintf(stderr, "AudioIO: end\n");
    if (s_procEnd != NULL) {
        s_procEnd();            /* the caller frees the PlayInfo here: it is not touched again */
    }
    return NULL;
}

static void StopAndJoin(void)
{
    if (s_isThr) {
        pthread_mutex_lock(&s_lock);
        s_isStop = 1;
        pthread_cond_broadcast(&s_cond);
        pthread_mutex_unlock(&s_lock);
        pthread_join(s_thr, NULL);
        s_isThr = 0;
    }
}

int AudioIOPlay(int sampleRate, int nSmpls, PlayInfo *pPlayInfo)
{
    StopAndJoin();
    fprintf(stderr, "AudioIO: play %d Hz, %d ch, type %d, %lld samples\n", pPlayInfo->m_sampleRate,
            pPlayInfo->m_nCh, pPlayInfo->m_type, (long long)pPlayInfo->m_nSmpls);
    s_pPlayInfo = pPlayInfo;
    s_nStepSmpls = nSmpls > 0 ? nSmpls : 1;
    s_isStop = 0;
    if (s_procStart != NULL) {
        s_procStart();
    }
    s_isThr = (pthread_create(&s_thr, NULL, PlayThread, pPlayInfo) == 0);
    return s_isThr;
}

void AudioIOStop(void)
{
    pthread_mutex_lock(&s_lock);
    if (s_pPlayInfo != NULL) {
        fprintf(stderr, "AudioIO: stop\n");
        s_isStop = 1;
        pthread_cond_broadcast(&s_cond);
    }
    pthread_mutex_unlock(&s_lock);
}

void AudioIOSetVolume(float lv)
{
    s_volume = lv;
    fprintf(stderr, "AudioIO: volume %.2f\n", s_volume);
}

void AudioIOTerm(void)
{
    StopAndJoin();
    fprintf(stderr, "AudioIO: term\n");
}
