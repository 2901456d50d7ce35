/*
 * Stand-in for SIPSorcery's WebRTC peer connection (the SIPSorcery package is not served here):
 * only what SoftphoneSession calls. It is not a WebRTC stack: no ICE checks, STUN/TURN or
 * DTLS-SRTP. It is a plain direct transport between peers that can reach each other, as on a LAN.
 * The SDP carries the audio formats and the answer keeps those both sides have. Setting the local
 * description opens one UDP socket and raises a host candidate for each local IPv4 address; the
 * peer's candidates give the addresses to send to, and each gets an empty probe datagram as soon
 * as it is known and the socket is open. The first datagram from the peer, probe or audio, fixes
 * the one address used from then on. Each encoded frame travels as one datagram, and each datagram
 * received but a probe is raised as audio. ICE servers are accepted and ignored.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using SIPSorceryMedia.Abstractions;

namespace SIPSorcery.Net;

public enum SDPMediaTypesEnum
{
    audio,
}

public enum MediaStreamStatusEnum
{
    SendRecv,
}

public enum RTCSdpType
{
    offer,
    answer,
}

public enum RTCSignalingState
{
    stable,
    have_local_offer,
    have_remote_offer,
}

public enum RTCPeerConnectionState
{
    connecting,
    connected,
    failed,
    closed,
}

public enum SetDescriptionResultEnum
{
    OK,
    /// <summary>The SDP has no audio media line this stand-in can read.</summary>
    NoAudioMedia,
}

public sealed class RTCIceServer
{
    public string? urls { get; set; }
    public string? username { get; set; }
    public string? credential { get; set; }
}

public sealed class RTCConfiguration
{
    public List<RTCIceServer>? iceServers { get; set; }
}

public sealed class RTCSessionDescriptionInit
{
    public RTCSdpType type { get; set; }
    public string sdp { get; set; } = "";
}

public sealed class RTCIceCandidate
{
    public string candidate { get; init; } = "";
    public string sdpMid { get; init; } = "0";
    public ushort sdpMLineIndex { get; init; }
}

public sealed class RTCIceCandidateInit
{
    public string? candidate { get; set; }
    public string? sdpMid { get; set; }
    public ushort sdpMLineIndex { get; set; }
}

public sealed class MediaStreamTrack(List<AudioFormat> formats, MediaStreamStatusEnum status)
{
    public List<AudioFormat> Formats { get; } = formats;
    public MediaStreamStatusEnum Status { get; } = status;
}

public sealed class RTPPacket(byte[] payload)
{
    public byte[] Payload { get; } = payload;
}

public sealed class RTCPeerConnection
{
    private readonly List<AudioFormat> _localFormats = new();
    /// <summary>The peer's host candidates; every frame goes to each until a datagram comes from the peer.</summary>
    private readonly List<IPEndPoint> _remoteEndPoints = new();
    private readonly object _gate = new();
    private RTCSessionDescriptionInit? _local;
    private RTCSessionDescriptionInit? _remote;
    private UdpClient? _socket;
    private IPEndPoint? _answered;
    private RTCPeerConnectionState _state = RTCPeerConnectionState.connecting;

    /// <summary>ICE servers are kept only to honour the constructor: nothing is sent to them.</summary>
    public RTCPeerConnection(RTCConfiguration? configuration) { }

    public RTCSignalingState signalingState { get; private set; } = RTCSignalingState.stable;

    public event Action<List<AudioFormat>>? OnAudioFormatsNegotiated;
    public event Action<RTCIceCandidate>? onicecandidate;
    public event Action? onnegotiationneeded;
    public event Action<RTCPeerConnectionState>? onconnectionstatechange;
    public event Action<IPEndPoint, SDPMediaTypesEnum, RTPPacket>? OnRtpPacketReceived;

    public void addTrack(MediaStreamTrack track)
    {
        _localFormats.AddRange(track.Formats);
        onnegotiationneeded?.Invoke();
    }

    public RTCSessionDescriptionInit createOffer() =>
        new() { type = RTCSdpType.offer, sdp = WriteSdp(_localFormats) };

    /// <summary>Answers with the local formats that the remote offer also carries.</summary>
    public RTCSessionDescriptionInit createAnswer() =>
        new() { type = RTCSdpType.answer, sdp = WriteSdp(CommonFormats()) };

    public Task setLocalDescription(RTCSessionDescriptionInit description)
    {
        _local = description;
        signalingState = description.type == RTCSdpType.offer ? RTCSignalingState.have_local_offer : RTCSignalingState.stable;
        OpenSocket();
        RaiseNegotiated();
        return Task.CompletedTask;
    }

    public SetDescriptionResultEnum setRemoteDescription(RTCSessionDescriptionInit description)
    {
        if (ReadSdp(description.sdp) is null)
            return SetDescriptionResultEnum.NoAudioMedia;
        _remote = description;
        signalingState = description.type == RTCSdpType.offer ? RTCSignalingState.have_remote_offer : RTCSignalingState.stable;
        RaiseNegotiated();
        return SetDescriptionResultEnum.OK;
    }

    /// <summary>Reads "candidate:… udp … ADDRESS PORT typ host", records the address and probes it.</summary>
    public void addIceCandidate(RTCIceCandidateInit candidate)
    {
        var parts = (candidate.candidate ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 6 || !IPAddress.TryParse(parts[4], out var address) || !int.TryParse(parts[5], out var port))
            return;
        var endPoint = new IPEndPoint(address, port);
        lock (_gate)
            _remoteEndPoints.Add(endPoint);
        Probe(_socket, endPoint);
        SetState(RTCPeerConnectionState.connected);
    }

    /// <summary>Sends one encoded frame as one datagram; the duration is not needed on this transport.</summary>
    public void SendAudio(uint durationRtpUnits, byte[] sample)
    {
        var socket = _socket;
        if (socket is null)
            return;
        IPEndPoint[] targets;
        lock (_gate)
            targets = _answered is not null ? [_answered] : _remoteEndPoints.ToArray();
        foreach (var target in targets)
        {
            try { socket.Send(sample, sample.Length, target); } catch (SocketException) { }
        }
    }

    public void Close(string reason)
    {
        var socket = _socket;
        _socket = null;
        socket?.Dispose();
        SetState(RTCPeerConnectionState.closed);
    }

    private void OpenSocket()
    {
        if (_socket is not null)
            return;
        _socket = new UdpClient(new IPEndPoint(IPAddress.Any, 0));
        var port = ((IPEndPoint)_socket.Client.LocalEndPoint!).Port;
        _ = ReceiveLoopAsync(_socket);
        lock (_gate)
        {
            foreach (var endPoint in _remoteEndPoints)
                Probe(_socket, endPoint);
        }

        var addresses = NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up)
            .SelectMany(n => n.GetIPProperties().UnicastAddresses)
            .Select(a => a.Address)
            .Where(a => a.AddressFamily == AddressFamily.InterNetwork);
        var foundation = 1;
        foreach (var address in addresses)
        {
            onicecandidate?.Invoke(new RTCIceCandidate
            {
                candidate = $"candidate:{foundation++} 1 udp 2130706431 {address} {port} typ host",
            });
        }
    }

    private async Task ReceiveLoopAsync(UdpClient socket)
    {
        while (true)
        {
            UdpReceiveResult received;
            try
            {
                received = await socket.ReceiveAsync();
            }
            catch (ObjectDisposedException) { return; }
            catch (SocketException) when (_socket == socket) { continue; }
            catch (SocketException) { return; }

            lock (_gate)
                _answered ??= received.RemoteEndPoint;
            if (received.Buffer.Length > 0)
                OnRtpPacketReceived?.Invoke(received.RemoteEndPoint, SDPMediaTypesEnum.audio, new RTPPacket(received.Buffer));
        }
    }

    /// <summary>
    /// An empty datagram, so that the peer learns an address of this side even while it sends no
    /// audio; nothing is sent before the socket is open.
    /// </summary>
    private static void Probe(UdpClient? socket, IPEndPoint target)
    {
        try { socket?.Send([], 0, target); } catch (SocketException) { }
    }

    private void RaiseNegotiated()
    {
        if (_local is null || _remote is null)
            return;
        OnAudioFormatsNegotiated?.Invoke(CommonFormats());
    }

    private List<AudioFormat> CommonFormats()
    {
        var remote = _remote is null ? null : ReadSdp(_remote.sdp);
        return remote is null ? [] : _localFormats.Where(l => remote.Any(l.Matches)).ToList();
    }

    private void SetState(RTCPeerConnectionState state)
    {
        if (_state == state)
            return;
        _state = state;
        onconnectionstatechange?.Invoke(state);
    }

    /// <summary>One audio media line with an rtpmap attribute per format.</summary>
    private static string WriteSdp(List<AudioFormat> formats)
    {
        var sdp = new StringBuilder();
        sdp.Append("v=0\r\no=- 0 0 IN IP4 0.0.0.0\r\ns=-\r\nt=0 0\r\n");
        sdp.Append("m=audio 9 UDP/AVP ").Append(string.Join(' ', formats.Select(f => f.FormatID))).Append("\r\n");
        foreach (var f in formats)
            sdp.Append($"a=rtpmap:{f.FormatID} {f.Codec}/{f.ClockRate}/{f.ChannelCount}\r\n");
        sdp.Append("a=sendrecv\r\n");
        return sdp.ToString();
    }

    /// <summary>The formats of the audio media line, or null when there is none.</summary>
    private static List<AudioFormat>? ReadSdp(string sdp)
    {
        var lines = sdp.Split('\n', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        if (!lines.Any(l => l.StartsWith("m=audio ", StringComparison.Ordinal)))
            return null;
        var formats = new List<AudioFormat>();
        foreach (var line in lines.Where(l => l.StartsWith("a=rtpmap:", StringComparison.Ordinal)))
        {
            // a=rtpmap:111 OPUS/48000/2
            var parts = line["a=rtpmap:".Length..].Split(' ', '/');
            if (parts.Length >= 3 && int.TryParse(parts[0], out var id) &&
                Enum.TryParse<AudioCodecsEnum>(parts[1], ignoreCase: true, out var codec) &&
                int.TryParse(parts[2], out var rate))
            {
                var channels = parts.Length > 3 && int.TryParse(parts[3], out var c) ? c : 1;
                formats.Add(new AudioFormat(codec, id, rate, channels));
            }
        }
        return formats;
    }
}
