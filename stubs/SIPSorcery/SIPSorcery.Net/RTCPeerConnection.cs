// Stand-in for the SIPSorcery.Net RTCPeerConnection. There is no network: the session description names
// its peer, and two peers of one process connect once the offerer applies the answer; audio sent on one
// arrives as RTP on the other.
using System.Collections.Concurrent;
using System.Net;
using System.Text.RegularExpressions;
using SIPSorceryMedia.Abstractions;

namespace SIPSorcery.Net;

public sealed class RTCPeerConnection(RTCConfiguration configuration)
{
    private static readonly ConcurrentDictionary<string, RTCPeerConnection> s_peers = new();
    private readonly string _id = Guid.NewGuid().ToString("N");
    private List<AudioFormat> _formats = [];
    private RTCPeerConnection? _remote;
    private ushort _sequence;

    public event Action<List<AudioFormat>>? OnAudioFormatsNegotiated;
    public event Action<IPEndPoint, SDPMediaTypesEnum, RTPPacket>? OnRtpPacketReceived;
    public event Action<RTCIceCandidate>? onicecandidate;
    public event Action<RTCPeerConnectionState>? onconnectionstatechange;

    public void addTrack(MediaStreamTrack track) => _formats = track.Formats;

    public RTCSessionDescriptionInit createOffer(object? options) => Describe(RTCSdpType.offer);

    public RTCSessionDescriptionInit createAnswer(object? options) => Describe(RTCSdpType.answer);

    public Task setLocalDescription(RTCSessionDescriptionInit init)
    {
        s_peers[_id] = this;
        return Task.CompletedTask;
    }

    public SetDescriptionResultEnum setRemoteDescription(RTCSessionDescriptionInit init)
    {
        var origin = Regex.Match(init.sdp, @"^o=- (\w+) ", RegexOptions.Multiline);
        if (!origin.Success) return SetDescriptionResultEnum.Error;
        if (init.type == RTCSdpType.answer && s_peers.TryGetValue(origin.Groups[1].Value, out var remote))
        {
            (_remote, remote._remote) = (remote, this);
            remote.Connected();
            Connected();
        }
        return SetDescriptionResultEnum.OK;
    }

    /// <summary>
    /// Candidates are ignored here, unlike SIPSorcery, which passes them to its ICE session.
    /// </summary>
    public void addIceCandidate(RTCIceCandidateInit candidate)
    {
    }

    public void SendAudio(uint durationRtpUnits, byte[] sample)
    {
        // The timestamp is the duration itself; SIPSorcery advances a running timestamp by it.
        var packet = new RTPPacket { Payload = sample, Header = new RTPHeader { SequenceNumber = _sequence++, Timestamp = durationRtpUnits } };
        _remote?.OnRtpPacketReceived?.Invoke(new IPEndPoint(IPAddress.Loopback, 9), SDPMediaTypesEnum.audio, packet);
    }

    public void close()
    {
        s_peers.TryRemove(_id, out _);
        _remote = null;
    }

    /// <summary>
    /// Always PCMU at 8 kHz, whatever track was added; SIPSorcery lists the added track's formats.
    /// </summary>
    private RTCSessionDescriptionInit Describe(RTCSdpType type) => new()
    {
        type = type,
        sdp = $"v=0\r\no=- {_id} 0 IN IP4 127.0.0.1\r\ns=-\r\nm=audio 9 RTP/AVP 0\r\na=rtpmap:0 PCMU/8000\r\n",
    };

    private void Connected()
    {
        OnAudioFormatsNegotiated?.Invoke(_formats);
        onconnectionstatechange?.Invoke(RTCPeerConnectionState.connected);
    }
}
