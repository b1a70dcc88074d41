using System;
using System.Collections.Generic;
using System.Linq;

namespace PelteTo.Media.Encode;

/// <summary>
/// Splits an Annex-B H.264/H.265 bytestream into access units. Non-slice NAL units are held and emitted together with the
/// next slice NAL as one length-prefixed access unit. Parameter sets (SPS/PPS/VPS) are cached and re-emitted before the
/// first slice of every keyframe. This keeps the stream decodable from any keyframe even if the encoder didn't re-send the parameter sets.
/// </summary>
public sealed class AnnexBParser
{
    /// <summary>
    /// Chosen once per parser; it decides how the NAL type is read from the header byte and which
    /// type ranges count as parameter sets and slices.
    /// </summary>
    private readonly bool _hevc;
    private readonly Action<byte[], bool> _onAccessUnit; // (accessUnit, isKeyframe)
    private byte[]? _vps, _sps, _pps;
    private readonly List<byte[]> _prefix = new();
    /// <summary>
    /// Starts at 1 MiB and only grows by doubling in Feed, so a single large NAL never forces
    /// repeated resizes.
    /// </summary>
    private byte[] _data = new byte[1 << 20];
    private int _dataLength;
    /// <summary>
    /// -1 until the first start code is seen; bytes before it are scanned but never emitted as a
    /// NAL.
    /// </summary>
    private int _nalStart = -1;            // offset of the first NAL currently being accumulated

    public AnnexBParser(bool hevc, Action<byte[] /*data with length prefixes*/, bool /*keyframe*/> onAccessUnit)
    {
        _hevc = hevc;
        _onAccessUnit = onAccessUnit;
    }

    public void Feed(byte[] bytes, int length)
    {
        // Doubling from the current size, e.g. 1 MiB holding 900 KiB plus a 300 KiB feed grows to
        // 2 MiB.
        if (_dataLength + length > _data.Length)
        {
            int newLen = _data.Length; while (newLen < _dataLength + length) newLen *= 2;
            Array.Resize(ref _data, newLen);
        }
        Buffer.BlockCopy(bytes, 0, _data, _dataLength, length);
        _dataLength += length;
        // Rescanning from the current NAL start lets a start code split across two feeds still be
        // found.
        int i = Math.Max(_nalStart, 0);
        while (i + 3 <= _dataLength)
        {
            bool sc3 = _data[i] == 0 && _data[i + 1] == 0 && _data[i + 2] == 1;
            // A four-byte start code also matches as a three-byte one at i+1; checking it here
            // keeps its leading zero out of the previous NAL.
            bool sc4 = i + 4 <= _dataLength && _data[i] == 0 && _data[i + 1] == 0 && _data[i + 2] == 0 && _data[i + 3] == 1;
            if (sc3 || sc4)
            {
                // The last NAL is never emitted here because its end is only known once the next
                // start code arrives.
                if (_nalStart >= 0 && i > _nalStart)
                    HandleNal(_data[_nalStart..i]);
                int scLen = sc4 ? 4 : 3;
                _nalStart = i + scLen;
                i += scLen;
            }
            else i++;
        }
        // Compact: drop the bytes of NALs we've fully emitted.
        if (_nalStart > 0)
        {
            // After compaction the pending NAL sits at offset 0, so the buffer holds only
            // unfinished data between feeds.
            Buffer.BlockCopy(_data, _nalStart, _data, 0, _dataLength - _nalStart);
            _dataLength -= _nalStart;
            _nalStart = 0;
        }
    }

    /// <summary>
    /// H.265 keeps a 6-bit type in bits 1..6 of the first header byte; H.264 keeps a 5-bit type in
    /// the low bits.
    /// </summary>
    private int NalType(byte[] nal) => _hevc ? (nal[0] >> 1) & 0x3F : nal[0] & 0x1F;

    private bool IsParameterSet(int type) => _hevc ? type is >= 32 and <= 34 : type is 7 or 8;
    private static bool IsSlice(int type, bool hevc)
        => hevc ? type is >= 0 and <= 31 : type is 1 or 5;
    private static bool IsKeyframeSlice(int type, bool hevc)
        => hevc ? type is >= 16 and <= 21 : type == 5;

    private void HandleNal(byte[] nal)
    {
        if (nal.Length == 0) return;
        // Trim trailing zero padding (e.g. the leading zero of a following 4-byte start code), which breaks strict decoders.
        int end = nal.Length;
        while (end > 1 && nal[end - 1] == 0) end--;
        if (end != nal.Length) nal = nal[..end];
        if (nal.Length == 0) return;
        int type = NalType(nal);
        // Only the latest parameter set of each kind is kept; each new one replaces the cached
        // copy and is sent only with keyframes.
        if (_hevc && type == 32) { _vps = nal; return; }
        if (_hevc && type == 33) { _sps = nal; return; }
        if (_hevc && type == 34) { _pps = nal; return; }
        if (!_hevc && type == 7) { _sps = nal; return; }
        if (!_hevc && type == 8) { _pps = nal; return; }
        if (IsSlice(type, _hevc))
        {
            Emit(nal);
        }
        else
        {
            // Held until the next slice and then emitted together with it; if no slice follows,
            // these stay buffered.
            _prefix.Add(nal); // SEI / AUD / etc. belong to the next frame
        }
    }

    private void Emit(byte[] slice)
    {
        // H.265 types 16..21 are IRAP pictures and H.264 type 5 is IDR, so decoding can start at
        // these units.
        bool keyframe = IsKeyframeSlice(NalType(slice), _hevc);
        var nals = new List<byte[]>();
        // Only the slice that begins a picture (first_mb_in_slice 0, first_slice_segment_in_pic_flag) takes them.
        if (keyframe && slice.Length > 2 && (slice[_hevc ? 2 : 1] & 0x80) != 0)
        {
            // The VPS only exists in H.265; for H.264 _vps stays null.
            if (_hevc && _vps != null) nals.Add(_vps);
            if (_sps != null) nals.Add(_sps);
            if (_pps != null) nals.Add(_pps);
        }
        foreach (var p in _prefix)
            if (!IsParameterSet(NalType(p))) nals.Add(p);
        _prefix.Clear();
        nals.Add(slice);
        // Each NAL gets a 4-byte big-endian length prefix, e.g. a 300-byte SPS becomes 00 00 01 2C
        // followed by the data.
        var data = new byte[nals.Sum(n => 4 + n.Length)];
        int o = 0;
        foreach (var n in nals)
        {
            data[o] = (byte)(n.Length >> 24); data[o + 1] = (byte)(n.Length >> 16);
            data[o + 2] = (byte)(n.Length >> 8); data[o + 3] = (byte)n.Length;
            Buffer.BlockCopy(n, 0, data, o + 4, n.Length);
            o += 4 + n.Length;
        }
        _onAccessUnit(data, keyframe);
    }
}
