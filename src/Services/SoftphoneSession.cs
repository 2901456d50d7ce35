/*
 * Runs one voice call: it joins a room over a SignalR hub, then keeps one WebRTC peer connection
 * per other participant and relays offers, answers and ICE candidates through the hub. StartAsync
 * must finish Join and InitAudio before it builds the peers, because EnsurePeerAsync reads the
 * shared AudioEncoder; peerJoined and signal messages wait until it has. Microphone PCM is
 * collected into 20 ms frames, optionally gated, Opus-encoded once and sent to every peer. Each
 * peer's RTP audio is decoded by that peer's own encoder under _audioGate into that peer's mono
 * NAudio buffer, and the speaker plays the mix of those buffers. Status and peer-list events are
 * always marshalled to the WPF dispatcher, so handlers run on the UI thread.
 */
namespace Valnetix.Desktop.Services;

using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.AspNetCore.SignalR.Client;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using SIPSorcery.Media;
using SIPSorcery.Net;
using SIPSorceryMedia.Abstractions;

/// <summary>
/// SoftphoneSession - использует SIPSorcery.Media.AudioEncoder для корректного кодирования
/// </summary>
public sealed class SoftphoneSession : IAsyncDisposable
{
    private readonly System.Windows.Threading.Dispatcher _dispatcher;
    private HubConnection? _hub;
    /// <summary>
    /// Keyed by the remote participant id; the hub callbacks, the microphone thread and
    /// StopInternalAsync all touch it, so it is a concurrent dictionary.
    /// </summary>
    private readonly ConcurrentDictionary<string, MeshPeer> _peers = new();
    private AudioEncoder? _audioEncoder;
    /// <summary>
    /// Starts as the encoder's first Opus format, and is overwritten by the first format negotiated
    /// with whichever peer finished last, so every peer shares one send format.
    /// </summary>
    private AudioFormat? _sendFormat;
    private WaveInEvent? _mic;
    private WaveOutEvent? _speaker;
    /// <summary>Mixes the peers' playback buffers for the speaker.</summary>
    private MixingSampleProvider? _mixer;
    /// <summary>
    /// Completed once StartAsync has handled the Join answer (the id, InitAudio and the peers), so
    /// that peerJoined and signal messages arriving earlier wait for it before they touch _peers.
    /// </summary>
    private TaskCompletionSource _joined = new();
    /// <summary>
    /// Serialises every use of _audioEncoder, the peers' decoders and _micPending across the
    /// capture thread, the RTP receive callbacks and teardown, so a frame never runs on an encoder
    /// that is being disposed.
    /// </summary>
    private readonly object _audioGate = new();
    private string? _selfId;
    /// <summary>The ICE servers of the Join answer, used for every peer, also those who join later.</summary>
    private List<RTCIceServer> _iceServers = [];
    private bool _muted;
    private bool _deafened;
    private bool _noiseSuppression;
    private bool _disposed;
    private uint _audioTimestamp;

    public event Action<string>? StatusChanged;
    public event Action<IReadOnlyList<string>>? PeersChanged;
    public event Action? Ended;

    private const int SampleRate = 48000;
    /// <summary>
    /// 960 samples at 48000 Hz make one 20 ms Opus frame.
    /// </summary>
    private const int FrameSamples = 960;
    /// <summary>
    /// RMS level relative to full scale (1.0 = 32768), below which a frame is silenced.
    /// </summary>
    private const double NoiseGateThreshold = 0.035;
    /// <summary>
    /// Holds captured samples until a full frame exists, because capture buffers need not be
    /// multiples of 960 samples.
    /// </summary>
    private readonly List<short> _micPending = new(FrameSamples);

    /// <summary>Status, peer-list and Ended events are raised through this dispatcher.</summary>
    public SoftphoneSession(System.Windows.Threading.Dispatcher dispatcher) => _dispatcher = dispatcher;

    /// <summary>
    /// True only after Join has returned an id, not just when the hub transport is up.
    /// </summary>
    public bool IsConnected => _hub is { State: HubConnectionState.Connected } && !string.IsNullOrEmpty(_selfId);
    public bool Muted => _muted;
    public bool Deafened => _deafened;
    public bool NoiseSuppressionEnabled => _noiseSuppression;

    /// <summary>Joins the room of the link and connects to everyone already in it.</summary>
    public async Task StartAsync(SoftphoneJoinInfo join, CancellationToken ct = default)
    {
        // Stopping first lets StartAsync be called again on a live session; mute, deafen and gate
        // flags are not reset and carry over.
        ObjectDisposedException.ThrowIf(_disposed, this);
        await StopInternalAsync();

        var hubUrl = SoftphoneJoinInfo.HubUrlFromShare(join.ShareUrl);
        _hub = new HubConnectionBuilder()
            .WithUrl(hubUrl)
            .WithAutomaticReconnect()
            .Build();

        // Handlers are registered before the hub starts, so no message sent right after connecting
        // is missed; async ones are fire-and-forget so the hub's receive loop is not blocked.
        _joined = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        _hub.On<JsonElement>("peerJoined", info =>
        {
            _ = OnPeerJoinedAsync(info);
        });
        _hub.On<string>("peerLeft", id => OnPeerLeft(id));
        _hub.On<string, JsonElement>("signal", (fromId, payload) =>
        {
            _ = OnSignalAsync(fromId, payload);
        });
        // Eviction stops the session without waiting and raises Ended at once, so Ended can arrive
        // before teardown finishes.
        _hub.On<JsonElement>("removedFromRoom", payload =>
        {
            RaiseStatus("Отключены от комнаты");
            _ = StopInternalAsync();
            RaiseEnded();
        });

        RaiseStatus("Подключение…");
        await _hub.StartAsync(ct);

        // A fresh presenceToken is made on each join, and the payload always reports unmuted,
        // whatever Muted is.
        var joinPayload = new
        {
            slug = join.Slug,
            name = join.DisplayName,
            presenceToken = Guid.NewGuid().ToString("N"),
            ownerToken = join.OwnerToken,
            callJoinToken = join.CallJoinToken,
            captchaTicket = (string?)null,
            resumeToken = (string?)null,
            protocolVersion = 1,
            muted = false,
        };

        var joinResponse = await _hub.InvokeAsync<object>("Join", joinPayload, ct);
        // The response is serialised and parsed again so it can be read as JSON whatever runtime
        // type the client produced.
        using var doc = JsonDocument.Parse(JsonSerializer.Serialize(joinResponse));
        var root = doc.RootElement;

        _selfId = root.GetProperty("id").GetString()
            ?? throw new InvalidOperationException("Join не вернул id.");

        // An admitted value that is missing counts as admitted; only an explicit false aborts the
        // start.
        if (root.TryGetProperty("admitted", out var admitted) && admitted.ValueKind == JsonValueKind.False)
            throw new InvalidOperationException("Не удалось войти в комнату (ожидание допуска или неверный токен).");

        // A missing mode counts as mesh; any other mode throws, since only direct peer-to-peer
        // calls are handled.
        var mode = root.TryGetProperty("mode", out var modeEl) ? modeEl.GetString() : "mesh";
        if (!string.Equals(mode, "mesh", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Native softphone сейчас работает только в mesh-комнатах.");

        _iceServers = ParseIceServers(root);

        // Must run before any EnsurePeerAsync call, which dereferences _audioEncoder to choose the
        // track formats.
        InitAudio();

        if (root.TryGetProperty("peers", out var peersEl) && peersEl.ValueKind == JsonValueKind.Array)
        {
            foreach (var p in peersEl.EnumerateArray())
            {
                var existingPeerId = p.GetProperty("id").GetString();
                // Both sides compare ids with the same ordinal rule, so exactly one of each pair
                // gets polite = true; e.g. self "a1" against peer "b7" gives -1, so this side is
                // polite.
                bool polite = string.CompareOrdinal(_selfId, existingPeerId) < 0;
                await EnsurePeerAsync(p, _iceServers, polite);
            }
        }

        _joined.TrySetResult();

        RaiseStatus("В звонке");
        RaisePeers();
    }

    /// <summary>Stops or resumes sending the microphone and tells the room.</summary>
    public async Task SetMutedAsync(bool muted)
    {
        // The flag is set before the hub call, so OnMicData stops sending at once even if the
        // server call fails or the hub is down.
        _muted = muted;
        if (_hub is { State: HubConnectionState.Connected })
            await _hub.InvokeAsync("SetMute", muted);
        RaiseStatus(muted ? "Микрофон выкл" : "В звонке");
    }

    public void SetDeafened(bool deafened)
    {
        _deafened = deafened;
        // Muting the output device stops what is already buffered; the RTP handler also drops
        // packets while deafened, so the buffer does not fill meanwhile.
        if (_speaker != null)
            _speaker.Volume = deafened ? 0f : 1f;
        RaiseStatus(deafened ? "Звук выкл" : "В звонке");
    }

    public void SetNoiseSuppression(bool enabled)
    {
        // Read per frame in OnMicData, so the change applies from the next 20 ms frame.
        _noiseSuppression = enabled;
        RaiseStatus(enabled ? "Шумодав вкл" : "Шумодав выкл");
    }

    /// <summary>Tells the room whether the screen is shared.</summary>
    public async Task SetScreenSharingAsync(bool sharing)
    {
        // Only reports the flag to the hub; no video is sent by this class.
        if (_hub is { State: HubConnectionState.Connected })
            await _hub.InvokeAsync("SetScreen", sharing);
        RaiseStatus(sharing ? "Демонстрация экрана" : "В звонке");
    }

    /// <summary>Leaves the room, closes every peer and raises Ended.</summary>
    public async Task StopAsync()
    {
        await StopInternalAsync();
        RaiseEnded();
    }

    /// <summary>
    /// Shared teardown for StopAsync, restart and DisposeAsync; it does not raise Ended itself, and
    /// each step is guarded so one failure does not stop the rest.
    /// </summary>
    private async Task StopInternalAsync()
    {
        foreach (var id in _peers.Keys.ToList())
            ClosePeer(id);

        if (_hub != null)
        {
            // Leave is attempted before disposing, and failures are swallowed because the
            // connection may already be gone.
            try { await _hub.InvokeAsync("Leave"); } catch { }
            try { await _hub.DisposeAsync(); } catch { }
            _hub = null;
        }

        if (_mic != null)
        {
            try { _mic.StopRecording(); } catch { }
            // The handler is detached so a late capture callback cannot reach a disposed encoder.
            _mic.DataAvailable -= OnMicData;
            _mic.Dispose();
            _mic = null;
        }

        // Clearing the encoder and pending samples under the lock makes a running OnMicData frame
        // finish first; later callbacks see a null encoder and return.
        lock (_audioGate)
        {
            _audioEncoder?.Dispose();
            _audioEncoder = null;
            _sendFormat = null;
            _micPending.Clear();
        }

        _speaker?.Stop();
        _speaker?.Dispose();
        _speaker = null;
        _mixer = null;
        _selfId = null;
    }

    private void InitAudio()
    {
        // This encoder serves the microphone only; each peer decodes with an encoder of its own.
        _audioEncoder = new AudioEncoder(false, true);
        _sendFormat = _audioEncoder.SupportedFormats.First(f => f.Codec == AudioCodecsEnum.OPUS);

        // Playback is fixed at 48 kHz 16-bit mono; ReadFully keeps the speaker playing silence
        // while no peer has an input in the mix.
        _mixer = new MixingSampleProvider(WaveFormat.CreateIeeeFloatWaveFormat(SampleRate, 1)) { ReadFully = true };
        _speaker = new WaveOutEvent();
        _speaker.Init(_mixer.ToWaveProvider16());
        _speaker.Play();

        try
        {
            _mic = new WaveInEvent
            {
                WaveFormat = new WaveFormat(SampleRate, 16, 1),
                BufferMilliseconds = 20,
            };
            _mic.DataAvailable += OnMicData;
            _mic.StartRecording();
        }
        catch (Exception ex)
        {
            // A capture failure is reported but not thrown, so the call goes on receive-only with
            // playback still running.
            RaiseStatus("Микрофон: " + ex.Message);
            _mic = null;
        }
    }

    /// <summary>
    /// Обработка микрофонного потока - использует SIPSorcery.Media.AudioEncoder для корректного Opus кодирования
    /// </summary>
    private void OnMicData(object? sender, WaveInEventArgs e)
    {
        // Muted audio is dropped before buffering, so unmuting never sends stale samples.
        if (_muted || _disposed || _audioEncoder == null || _sendFormat == null)
            return;
        if (e.BytesRecorded < 2)
            return;
        
        try
        {
            var samples = e.BytesRecorded / 2;
            
            lock (_audioGate)
            {
                for (int i = 0; i < samples; i++)
                {
                    // Assembles little-endian 16-bit samples; bytes 0x34, 0x12 give 0x1234.
                    short pcmSample = (short)(e.Buffer[i * 2] | (e.Buffer[i * 2 + 1] << 8));
                    _micPending.Add(pcmSample);
                }
                
                // Обрабатываем полные фреймы 960 samples
                while (_micPending.Count >= FrameSamples)
                {
                    var frame = new short[FrameSamples];
                    _micPending.CopyTo(0, frame, 0, FrameSamples);
                    // Consumed samples are removed from the front and any remainder waits for the
                    // next callback; e.g. 1000 buffered samples send one frame and keep 40.
                    _micPending.RemoveRange(0, FrameSamples);
                    
                    if (_noiseSuppression)
                        ApplyNoiseGate(frame);
                    
                    var format = _sendFormat.Value;

                    // Opus обычно кодируется монофонически; если формат моно, используем сэмплы как есть
                    short[] toEncode = frame;
                    // For multichannel formats each mono sample is repeated per channel, so 960
                    // samples become 1920 interleaved shorts for stereo.
                    if (format.ChannelCount >= 2)
                    {
                        toEncode = new short[FrameSamples * format.ChannelCount];
                        for (int s = 0; s < FrameSamples; s++)
                        {
                            for (int ch = 0; ch < format.ChannelCount; ch++)
                            {
                                toEncode[s * format.ChannelCount + ch] = frame[s];
                            }
                        }
                    }
                    
                    // Each frame is encoded once and the same bytes go to every peer.
                    var encodedAudio = _audioEncoder.EncodeAudio(toEncode, format);
                    
                    if (encodedAudio != null && encodedAudio.Length > 0)
                    {
                        // Advances by one frame of samples per encoded frame; nothing else in the
                        // class reads this value.
                        _audioTimestamp += FrameSamples;
                        
                        foreach (var peer in _peers.Values)
                        {
                            try
                            {
                                // Отправляем через SendAudio метод RTPSession
                                peer.Pc.SendAudio(FrameSamples, encodedAudio);
                            }
                            catch { }
                        }
                    }
                }
            }
        }
        catch { }
    }

    /// <summary>
    /// Silences the whole frame when its RMS is under the threshold; e.g. samples all ±1000 give
    /// 1000/32768 ≈ 0.0305 &lt; 0.035, so the frame becomes zeros, while louder frames pass
    /// unchanged.
    /// </summary>
    private static void ApplyNoiseGate(short[] pcm)
    {
        if (pcm.Length == 0) return;
        double sum = 0;
        for (int i = 0; i < pcm.Length; i++)
        {
            double n = pcm[i] / 32768.0;
            sum += n * n;
        }
        double rms = Math.Sqrt(sum / pcm.Length);
        if (rms >= NoiseGateThreshold)
            return;
        Array.Clear(pcm);
    }

    private async Task OnPeerJoinedAsync(JsonElement info)
    {
        try
        {
            await _joined.Task;
            var polite = string.CompareOrdinal(_selfId, info.GetProperty("id").GetString()) < 0;
            await EnsurePeerAsync(info, _iceServers, polite);
            RaisePeers();
        }
        catch (Exception ex)
        {
            RaiseStatus("Ошибка peer: " + ex.Message);
        }
    }

    /// <summary>
    /// Closing is a no-op for unknown ids, but the peer list is raised in any case.
    /// </summary>
    private void OnPeerLeft(string id)
    {
        ClosePeer(id);
        RaisePeers();
    }

    /// <summary>
    /// Creates the connection for one participant and starts an offer right away, so both sides may
    /// offer at once; OnSignalAsync resolves that collision with the polite flag.
    /// </summary>
    private async Task EnsurePeerAsync(JsonElement info, List<RTCIceServer> ice, bool polite)
    {
        var id = info.GetProperty("id").GetString()!;
        // Blank ids and the session's own id never get a connection.
        if (string.IsNullOrWhiteSpace(id) || id == _selfId)
            return;
        if (_peers.ContainsKey(id))
            return;

        var name = info.TryGetProperty("name", out var n) ? n.GetString() ?? "Участник" : "Участник";
        var pc = new RTCPeerConnection(new RTCConfiguration { iceServers = ice });
        var peer = new MeshPeer(id, name, pc, polite);
        
        // TryAdd settles a race between peerJoined and an early signal for the same id; the loser
        // closes its unused connection.
        if (!_peers.TryAdd(id, peer))
        {
            pc.Close("dup");
            return;
        }

        _mixer?.AddMixerInput(peer.MixerInput);

        // Offers Opus only, and falls back to every supported format only if the encoder lists no
        // Opus.
        var audioFormats = _audioEncoder!.SupportedFormats.Where(f => f.Codec == AudioCodecsEnum.OPUS).ToList();
        if (audioFormats.Count == 0)
            audioFormats = _audioEncoder.SupportedFormats;

        var audioTrack = new MediaStreamTrack(audioFormats, MediaStreamStatusEnum.SendRecv);
        pc.addTrack(audioTrack);

        // The negotiated format is stored per peer for decoding that peer's packets and also
        // replaces the shared send format.
        pc.OnAudioFormatsNegotiated += negotiated =>
        {
            if (negotiated.Count == 0)
                return;
            peer.AudioFormat = negotiated[0];
            _sendFormat = negotiated[0];
        };
        pc.onicecandidate += c =>
        {
            if (c is null || _hub is null)
                return;
            // Sends the same candidate shape that OnSignalAsync's candidate branch reads.
            _ = _hub.InvokeAsync("Signal", id, new { candidate = new { candidate = c.candidate, sdpMid = c.sdpMid, sdpMLineIndex = c.sdpMLineIndex } });
        };
        // Renegotiation uses the same offer path, and the MakingOffer flag stops it overlapping an
        // offer that is in flight.
        pc.onnegotiationneeded += () => { _ = NegotiateAsync(peer); };
        pc.onconnectionstatechange += s =>
        {
            if (s is RTCPeerConnectionState.failed or RTCPeerConnectionState.closed)
                RaiseStatus($"{name}: {s}");
        };
        pc.OnRtpPacketReceived += (_, media, pkt) =>
        {
            // Packets are dropped while deafened or after teardown has cleared the mixer or
            // encoder.
            if (_deafened || media != SDPMediaTypesEnum.audio || _mixer == null || _audioEncoder == null)
                return;
            try
            {
                var payload = pkt.Payload;
                if (payload.Length == 0)
                    return;

                // Falls back to the shared send format for packets that arrive before this peer's
                // negotiation is reported.
                var format = peer.AudioFormat ?? _sendFormat;
                if (format == null)
                    return;

                short[] pcm;
                lock (_audioGate)
                {
                    pcm = peer.Decoder.DecodeAudio(payload, format.Value);
                }

                if (pcm == null || pcm.Length == 0)
                    return;

                // NAudio playback buffer is mono - downmix stereo/multichannel frames
                var mono = ToPlaybackMono(pcm, format.Value.ChannelCount);
                var bytes = new byte[mono.Length * 2];
                Buffer.BlockCopy(mono, 0, bytes, 0, bytes.Length);
                peer.Playback.AddSamples(bytes, 0, bytes.Length);
            }
            catch { }
        };
        
        await NegotiateAsync(peer);
    }

    /// <summary>
    /// Averages interleaved channels into mono only when the per-channel length is a standard Opus
    /// frame size and the total is not already such a size; e.g. 1920 stereo samples become 960,
    /// while 960 stereo samples are returned unchanged.
    /// </summary>
    private static short[] ToPlaybackMono(short[] pcm, int channels)
    {
        if (pcm.Length == 0 || channels <= 1)
            return pcm;
        // Input that does not split evenly into channels is passed through as is.
        if (pcm.Length % channels != 0)
            return pcm; // already mono or mismatch

        var frames = pcm.Length / channels;
        if (frames is not (120 or 240 or 480 or 960 or 1920 or 2880)) // 2.5–60ms per channel
            return pcm;
        // Opus decode output is already mono in many NAudio pipelines
        if (pcm.Length is 120 or 240 or 480 or 960)
            return pcm;

        var mono = new short[frames];
        for (int i = 0; i < frames; i++)
        {
            int sum = 0;
            for (int ch = 0; ch < channels; ch++)
                sum += pcm[i * channels + ch];
            // Integer division truncates toward zero; e.g. samples 3 and 4 give 3.
            mono[i] = (short)(sum / channels);
        }
        return mono;
    }

    private async Task NegotiateAsync(MeshPeer peer)
    {
        // MakingOffer lets only one offer per peer be in flight, and lets OnSignalAsync detect
        // collisions while it is set.
        if (_hub is null || peer.MakingOffer)
            return;
        try
        {
            peer.MakingOffer = true;
            var offer = peer.Pc.createOffer();
            await peer.Pc.setLocalDescription(offer);
            await _hub.InvokeAsync("Signal", peer.Id, new
            {
                description = new { type = offer.type.ToString().ToLowerInvariant(), sdp = offer.sdp }
            });
        }
        catch (Exception ex)
        {
            RaiseStatus("Negotiate: " + ex.Message);
        }
        finally
        {
            // Cleared in finally, so a failed offer does not block later negotiation.
            peer.MakingOffer = false;
        }
    }

    private async Task OnSignalAsync(string fromId, JsonElement data)
    {
        await _joined.Task;
        // Signals from an unknown sender create a peer with a placeholder name, since a signal can
        // arrive before peerJoined.
        if (!_peers.TryGetValue(fromId, out var peer))
        {
            var dummy = JsonSerializer.SerializeToElement(new { id = fromId, name = "Участник" });
            await EnsurePeerAsync(dummy,
                _iceServers,
                string.CompareOrdinal(_selfId, fromId) < 0);
            // The lookup is repeated because EnsurePeerAsync adds nothing for a blank or own id.
            if (!_peers.TryGetValue(fromId, out peer))
                return;
        }

        try
        {
            if (data.TryGetProperty("description", out var desc))
            {
                var type = desc.GetProperty("type").GetString() ?? "";
                var sdp = desc.GetProperty("sdp").GetString() ?? "";
                var init = new RTCSessionDescriptionInit
                {
                    type = type.Equals("offer", StringComparison.OrdinalIgnoreCase)
                        ? RTCSdpType.offer
                        : RTCSdpType.answer,
                    sdp = sdp,
                };

                // A collision is an incoming offer while this side is making an offer or is not in
                // the stable state.
                bool offerCollision =
                    init.type == RTCSdpType.offer &&
                    (peer.MakingOffer || peer.Pc.signalingState != RTCSignalingState.stable);

                // The impolite side ignores a colliding offer and keeps its own; the polite side
                // applies the remote offer and answers it.
                if (!peer.Polite && offerCollision)
                    return;

                var remote = peer.Pc.setRemoteDescription(init);
                if (remote != SetDescriptionResultEnum.OK)
                    throw new InvalidOperationException(remote.ToString());

                if (init.type == RTCSdpType.offer)
                {
                    var answer = peer.Pc.createAnswer();
                    await peer.Pc.setLocalDescription(answer);
                    await _hub!.InvokeAsync("Signal", peer.Id, new
                    {
                        description = new { type = "answer", sdp = answer.sdp }
                    });
                }
            }
            else if (data.TryGetProperty("candidate", out var cand))
            {
                ushort? mLine = null;
                if (cand.TryGetProperty("sdpMLineIndex", out var mEl) && mEl.ValueKind == JsonValueKind.Number)
                    mLine = mEl.GetUInt16();

                var init = new RTCIceCandidateInit
                {
                    candidate = cand.TryGetProperty("candidate", out var c) ? c.GetString() : cand.GetString(),
                    sdpMid = cand.TryGetProperty("sdpMid", out var m) ? m.GetString() : null,
                    sdpMLineIndex = mLine ?? 0,
                };
                peer.Pc.addIceCandidate(init);
            }
        }
        catch (Exception ex)
        {
            RaiseStatus("Signal: " + ex.Message);
        }
    }

    private void ClosePeer(string id)
    {
        // TryRemove makes closing idempotent; it does not raise the peer list, so callers must do
        // that.
        if (!_peers.TryRemove(id, out var peer))
            return;
        try { peer.Pc.Close("left"); } catch { }
        _mixer?.RemoveMixerInput(peer.MixerInput);
        lock (_audioGate)
            peer.Decoder.Dispose();
    }

    private static List<RTCIceServer> ParseIceServers(JsonElement root)
    {
        var list = new List<RTCIceServer>();
        if (root.TryGetProperty("iceServers", out var arr) && arr.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in arr.EnumerateArray())
            {
                var urlsStr = item.TryGetProperty("urls", out var urls)
                    ? urls.ValueKind == JsonValueKind.Array
                        ? string.Join(",", urls.EnumerateArray().Select(x => x.GetString()))
                        : urls.GetString()
                    : null;
                if (string.IsNullOrWhiteSpace(urlsStr))
                    continue;
                list.Add(new RTCIceServer
                {
                    urls = urlsStr,
                    username = item.TryGetProperty("username", out var u) ? u.GetString() : null,
                    credential = item.TryGetProperty("credential", out var p) ? p.GetString() : null,
                });
            }
        }
        // With no usable entries, one public STUN server is used so ICE still has a server to
        // gather from.
        if (list.Count == 0)
            list.Add(new RTCIceServer { urls = "stun:stun.cloudflare.com:3478" });
        return list;
    }

    private void RaiseStatus(string text) =>
        _dispatcher.BeginInvoke(() => StatusChanged?.Invoke(text));

    private void RaisePeers()
    {
        // Names are snapshotted and sorted on the calling thread before dispatch, so the UI gets a
        // fixed list.
        var names = _peers.Values.Select(p => p.Name).OrderBy(x => x).ToList();
        _dispatcher.BeginInvoke(() => PeersChanged?.Invoke(names));
    }

    private void RaiseEnded() => _dispatcher.BeginInvoke(() => Ended?.Invoke());

    public async ValueTask DisposeAsync()
    {
        if (_disposed)
            return;
        // The flag is set before teardown so OnMicData returns at once and later StartAsync calls
        // throw.
        _disposed = true;
        await StopInternalAsync();
    }

    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// Per-participant state: Polite decides who yields in an offer collision, MakingOffer tracks
    /// an offer in flight, and AudioFormat holds the format negotiated for decoding. Decoder keeps
    /// the Opus state of this peer's stream alone, and Playback, capped at 2 s, is this peer's
    /// input of the mixer; when full, new data is dropped rather than blocking the RTP thread.
    /// </summary>
    private sealed class MeshPeer
    {
        public MeshPeer(string id, string name, RTCPeerConnection pc, bool polite)
        {
            Id = id;
            Name = name;
            Pc = pc;
            Polite = polite;
            MixerInput = Playback.ToSampleProvider();
        }

        public string Id { get; }
        public string Name { get; }
        public RTCPeerConnection Pc { get; }
        public bool Polite { get; }
        public bool MakingOffer { get; set; }
        public AudioFormat? AudioFormat { get; set; }
        public AudioEncoder Decoder { get; } = new(false, true);
        public BufferedWaveProvider Playback { get; } = new(new WaveFormat(SampleRate, 16, 1))
        {
            DiscardOnBufferOverflow = true,
            BufferDuration = TimeSpan.FromSeconds(2),
        };
        public ISampleProvider MixerInput { get; }
    }
}
