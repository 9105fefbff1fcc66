/*
 * Plays other players' voice. Each Update drains incoming Steam P2P packets, skips muted senders,
 * and turns each packet's 16-bit PCM into float samples queued per sender. A looping streaming
 * AudioClip on that sender's own AudioSource pulls the samples out as the audio engine asks for
 * them. The first instance survives scene loads, and any later copy destroys itself.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using Steamworks;
using UnityEngine;

public class VoiceManager : MonoBehaviour
{
    // --- SINGLETON ---
    public static VoiceManager Instance { get; private set; }

    private const int VOICE_SAMPLE_RATE = 24000;

    // --- STATE ---
    private Dictionary<ulong, ConcurrentQueue<float>> playerVoiceBuffers = new Dictionary<ulong, ConcurrentQueue<float>>();
    private HashSet<ulong> mutedPlayers = new HashSet<ulong>();

    private void Awake()
    {
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }
        Instance = this;
        DontDestroyOnLoad(gameObject);
    }

    private void Update()
    {
        // Plays the voice data that VoiceController sent from the other players.
        while (SteamNetworking.IsP2PPacketAvailable())
        {
            P2Packet? packet = SteamNetworking.ReadP2PPacket();
            if (!packet.HasValue) break;

            // Packets from muted players are still read, so they are discarded rather than left
            // waiting in the queue.
            if (mutedPlayers.Contains(packet.Value.SteamId)) continue;
            PlayVoiceData(packet.Value.SteamId, packet.Value.Data);
        }
    }

    public void SetPlayerMuted(ulong steamId, bool isMuted)
    {
        if (isMuted) mutedPlayers.Add(steamId);
        else mutedPlayers.Remove(steamId);
        Debug.Log($"[VOICE] Player {steamId} muted set to: {isMuted}");
    }

    // --- Private Helper Methods ---

    private void PlayVoiceData(ulong steamId, byte[] voiceData)
    {
        var decompressed = new MemoryStream();
        SteamUser.DecompressVoice(new MemoryStream(voiceData), voiceData.Length, decompressed);
        byte[] pcm = decompressed.ToArray();

        // 16-bit mono PCM to samples
        float[] samples = new float[pcm.Length / 2];
        for (int i = 0; i < samples.Length; i++)
        {
            samples[i] = System.BitConverter.ToInt16(pcm, i * 2) / 32768f;
        }

        ConcurrentQueue<float> buffer = GetVoiceBuffer(steamId);
        foreach (float sample in samples) buffer.Enqueue(sample);
    }

    private ConcurrentQueue<float> GetVoiceBuffer(ulong steamId)
    {
        if (!playerVoiceBuffers.TryGetValue(steamId, out ConcurrentQueue<float> buffer))
        {
            AudioSource source = gameObject.AddComponent<AudioSource>();
            // Each sender's source plays through the voice mixer group, so its level follows that
            // group.
            source.outputAudioMixerGroup = SettingsManager.Instance.VoiceMixerGroup;
            // One streaming clip per player plays their queued voice in order, and silence while none is queued.
            buffer = playerVoiceBuffers[steamId] = new ConcurrentQueue<float>();
            // Each clip holds one second of mono audio at 24 kHz. The callback fills each
            // requested block from the queue and pads with zeros when the queue runs dry, so a
            // 480-sample packet fills 480 slots and the rest stay silent.
            source.clip = AudioClip.Create($"Voice_{steamId}", VOICE_SAMPLE_RATE, 1, VOICE_SAMPLE_RATE, true,
                data => { for (int i = 0; i < data.Length; i++) data[i] = buffer.TryDequeue(out float sample) ? sample : 0f; });
            source.loop = true;
            source.Play();
        }
        return buffer;
    }
}
