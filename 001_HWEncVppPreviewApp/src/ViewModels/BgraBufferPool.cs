/*
 * Hands out BGRA byte arrays of width×height×4 bytes for Y4M frames through disposable leases, and
 * keeps a limited number and size of them for reuse. Rent checks the header and drops all idle
 * arrays when the frame format changes. It then pops an idle array or allocates a new one, and
 * arrays past the limits are handed out but never pooled. A generation counter decides which
 * returned arrays may go back to the idle stack. A separate retirement epoch lets a caller have
 * Rent refused once Retire or Dispose ran after the caller read it.
 */
using HWEncVppPreview.Core;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Threading;

namespace HWEncVppPreview.App.ViewModels;

// BGRAを毎回確保せず、同寸法かつ寸法・色空間の補助情報が同じ場合だけ再利用する。
internal sealed class BgraBufferPool : IDisposable
{
    private readonly int _maximumBuffers;
    private readonly long _maximumBytes;
    private readonly object _sync = new();
    private readonly Stack<byte[]> _idle = new();
    private Format? _format;
    /// <summary>
    /// _buffers and _bytes count every pooled array, idle or leased; arrays allocated beyond the
    /// limits are never counted.
    /// </summary>
    private int _buffers;
    private long _bytes;
    /// <summary>
    /// Bumped whenever idle arrays are dropped; arrays leased under an older generation are not
    /// pushed back onto the idle stack.
    /// </summary>
    private long _generation;
    private long _retirementEpoch;
    private bool _disposed;

    public BgraBufferPool(int maximumBuffers = 2, long maximumBytes = 256 * 1024 * 1024)
    {
        _maximumBuffers = maximumBuffers;
        _maximumBytes = maximumBytes;
    }

    /// <summary>
    /// Leased is derived as pooled arrays minus idle ones, so unpooled leases never appear in it.
    /// </summary>
    internal State Capture()
    {
        lock (_sync)
            return new State(_buffers, _buffers - _idle.Count, _idle.Count, _bytes);
    }

    // 取得した値をRentに渡すと、確保前に入力変更後の世代かを照合して棄却できる。
    internal long RetirementEpoch
    {
        get
        {
            lock (_sync)
                return _retirementEpoch;
        }
    }

    internal Lease Rent(Y4mHeader header, long? retirementEpoch = null)
    {
        ArgumentNullException.ThrowIfNull(header);
        // Width is widened to long first so the product cannot overflow; 1920×1080 gives 2,073,600
        // pixels and an 8,294,400-byte array.
        long pixels = (long)header.Width * header.Height;
        if (header.Width <= 0 || header.Height <= 0 || pixels > int.MaxValue / 4)
            throw new ArgumentException("BGRA画像の寸法が不正です。", nameof(header));
        long length = checked(pixels * 4);
        lock (_sync)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (retirementEpoch is { } expected && expected != _retirementEpoch)
                throw new OperationCanceledException("入力変更前の変換を確保前に棄却しました。");
            // 解像度・ビット深度・表示に効く色空間語彙の組み合わせが変わったら待機中のバッファを破棄し、新しいFormatを保持する。
            Format format = Format.From(header);
            // The first Rent after construction or Retire sees a null format and runs RetireCore,
            // which then only bumps the generation because nothing is idle.
            if (_format != format)
            {
                RetireCore();
                _format = format;
            }
            bool pooled;
            byte[] buffer;
            if (_idle.TryPop(out var reused))
            {
                buffer = reused;
                pooled = true;
            }
            else
            {
                // The byte test subtracts instead of adding so it cannot overflow; with the
                // defaults two 1080p arrays are pooled and a third concurrent lease gets an
                // unpooled array.
                pooled = _buffers < _maximumBuffers
                    && length <= _maximumBytes
                    && _bytes <= _maximumBytes - length;
                buffer = new byte[(int)length];
                if (pooled)
                {
                    _buffers++;
                    _bytes += length;
                }
            }
            return new Lease(this, buffer, _generation, pooled);
        }
    }

    internal void Retire()
    {
        lock (_sync)
            if (!_disposed)
            {
                _retirementEpoch++;
                RetireCore();
                _format = null;
            }
    }

    private void RetireCore()
    {
        _generation++;
        while (_idle.TryPop(out var buffer))
        {
            _buffers--;
            _bytes -= buffer.Length;
        }
    }

    private void Return(byte[] buffer, long generation, bool pooled)
    {
        if (!pooled)
            return;
        lock (_sync)
        {
            // A lease from before a retire or dispose removes its array from the counts instead of
            // making it idle again.
            if (_disposed || generation != _generation)
            {
                _buffers--;
                _bytes -= buffer.Length;
            }
            else
            {
                _idle.Push(buffer);
            }
        }
    }

    public void Dispose()
    {
        lock (_sync)
        {
            if (_disposed)
                return;
            _disposed = true;
            _retirementEpoch++;
            RetireCore();
            _format = null;
        }
    }

    private readonly record struct Format(
        int Width,
        int Height,
        int BitDepth,
        Y4mChroma Chroma,
        string Tag,
        string Matrix,
        string Range,
        string Primaries,
        string Transfer,
        string Location)
    {
        internal static Format From(Y4mHeader header) => new(
            header.Width,
            header.Height,
            header.BitDepth,
            header.Chroma,
            header.ColorSpaceTag,
            header.ColorMatrix,
            header.ColorRange,
            header.ColorPrimaries,
            header.Transfer,
            header.ChromaLocation);
    }

    internal sealed record State(int Buffers, int Leased, int Idle, long Bytes);

    internal sealed class Lease : IDisposable
    {
        private readonly BgraBufferPool _owner;
        private readonly long _generation;
        private readonly bool _pooled;
        private byte[]? _buffer;

        public Lease(BgraBufferPool owner, byte[] buffer, long generation, bool pooled)
        {
            _owner = owner;
            _generation = generation;
            _pooled = pooled;
            _buffer = buffer;
        }

        internal bool IsReusable => _pooled;

        internal byte[] Buffer => Volatile.Read(ref _buffer)
            ?? throw new ObjectDisposedException(nameof(Lease));

        public void Dispose()
        {
            // Exchange makes Dispose hand the array back at most once, even when called repeatedly
            // or from two threads; Buffer throws afterwards.
            if (Interlocked.Exchange(ref _buffer, null) is { } buffer)
                _owner.Return(buffer, _generation, _pooled);
        }
    }
}
