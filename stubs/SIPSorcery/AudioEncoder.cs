/*
 * Stand-in for SIPSorcery's audio codec types (the SIPSorcery package is not served here): only
 * what SoftphoneSession calls. AudioFormat describes one codec as the SDP carries it, and
 * AudioEncoder hands the Opus work on to Concentus. One Opus format is offered: 48000 Hz, two
 * channels, 20 ms (960-sample) frames; samples are interleaved by channel both ways.
 */
using Concentus;
using Concentus.Enums;

namespace SIPSorceryMedia.Abstractions
{
    public enum AudioCodecsEnum
    {
        OPUS,
    }

    /// <summary>One audio codec as the SDP names it: payload id, clock rate and channel count.</summary>
    public readonly struct AudioFormat
    {
        public AudioFormat(AudioCodecsEnum codec, int formatID, int clockRate, int channelCount)
        {
            Codec = codec;
            FormatID = formatID;
            ClockRate = clockRate;
            ChannelCount = channelCount;
        }

        public AudioCodecsEnum Codec { get; }
        public int FormatID { get; }
        public int ClockRate { get; }
        public int ChannelCount { get; }

        /// <summary>Same codec, rate and channels; the payload id may differ between the sides.</summary>
        public bool Matches(AudioFormat other) =>
            Codec == other.Codec && ClockRate == other.ClockRate && ChannelCount == other.ChannelCount;
    }
}

namespace SIPSorcery.Media
{
    using SIPSorceryMedia.Abstractions;

    public sealed class AudioEncoder : IDisposable
    {
        private const int OpusPayloadId = 111;
        /// <summary>120 ms at 48000 Hz, the longest frame an Opus packet may carry.</summary>
        private const int MaxFrameSamples = 5760;
        private IOpusEncoder? _encoder;
        private IOpusDecoder? _decoder;

        /// <summary>This stand-in carries no linear (PCM) formats, whatever includeLinearFormats says.</summary>
        public AudioEncoder(bool includeLinearFormats, bool includeOpus)
        {
            if (includeOpus)
                SupportedFormats.Add(new AudioFormat(AudioCodecsEnum.OPUS, OpusPayloadId, 48000, 2));
        }

        public List<AudioFormat> SupportedFormats { get; } = new();

        /// <summary>Encodes one frame of interleaved samples into one Opus packet.</summary>
        public byte[] EncodeAudio(short[] pcm, AudioFormat format)
        {
            _encoder ??= OpusCodecFactory.CreateEncoder(format.ClockRate, format.ChannelCount, OpusApplication.OPUS_APPLICATION_VOIP);
            var packet = new byte[4000];
            var length = _encoder.Encode(pcm, pcm.Length / format.ChannelCount, packet, packet.Length);
            return packet[..length];
        }

        /// <summary>Decodes one Opus packet into interleaved samples.</summary>
        public short[] DecodeAudio(byte[] payload, AudioFormat format)
        {
            _decoder ??= OpusCodecFactory.CreateDecoder(format.ClockRate, format.ChannelCount);
            var pcm = new short[MaxFrameSamples * format.ChannelCount];
            var samples = _decoder.Decode(payload, pcm, MaxFrameSamples, false);
            return pcm[..(samples * format.ChannelCount)];
        }

        public void Dispose()
        {
            _encoder?.Dispose();
            _decoder?.Dispose();
            _encoder = null;
            _decoder = null;
        }
    }
}
