/*
 * Decodes a video file into numbered BGRA frames that can be fetched in any order. Open builds a
 * frame index, either from the MP4 table of contents or by reading every sample with the Source
 * Reader. It then starts Media Foundation, decodes frame 0 and measures how far the reader's
 * timestamps are shifted from the index. GetFrame runs under one lock and serves each request from
 * the cached last frame, from the held tail picture, by reading forward, or by seeking to a
 * keyframe and then reading forward. All of these paths share the reader, the next-frame counter,
 * the last-frame cache and the short-end state, and Dispose tears them down once.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Cine.Core.Diagnostics;
using Cine.Core.Dicom;
using Cine.Core.Imaging;

namespace Cine.Core.Generic
{
    /// <summary>
    /// 動画ファイルをコマの並びとして読む。索引は MP4 の目次から作り、
    /// 読めなければ Media Foundation の Source Reader で全サンプルを読んで作る
    /// （<c>SourceReaderIndex</c>）。コマは Source Reader で RGB32 に復号する（<c>MfRead</c>）。
    /// <para/>末尾が目次より短い動画では、届いた最後のコマを出し続け
    /// （<see cref="Cine.Core.Diagnostics.DataStructureSnapshot.GenericShortFrames"/>）、
    /// ログに出す。
    /// </summary>
    public sealed class MediaFileFrameSource : GenericFrameSourceBase
    {
        // 順方向で読み捨ててよいコマ数：これより離れていたらキーフレームへ飛ぶ
        private const int ForwardReadLimit = 12;

        private readonly string _path;
        private readonly VideoIndex _index;
        private readonly string _codec;
        private readonly long _fileSize;
        private readonly int _declaredWidth;
        private readonly int _declaredHeight;

        private readonly object _gate = new();
        /// <summary>
        /// Current Source Reader. It is null before Start, after CloseReader and after Dispose, and
        /// ReadForwardTo reopens it on demand.
        /// </summary>
        private IMFSourceReader _reader;
        private bool _mfStarted;
        private bool _disposed;
        private int _width;
        private int _height;
        private int _stride;
        /// <summary>
        /// Reader timestamp of the first sample minus the index's first PTS, in 100 ns units.
        /// SeekNear adds it to index times and Land subtracts it from reader times.
        /// </summary>
        private long _offsetHns;
        /// <summary>
        /// Frame number that the next sample returned by ReadRaw is taken to be. Frames are
        /// numbered by arrival order, not by timestamp, so this is only correct after a reopen or a
        /// successful seek.
        /// </summary>
        private int _nextIndex;
        /// <summary>
        /// Set by ReadRaw on the end flag, on an error, on a failed read, or when the empty-read
        /// guard runs out. Cleared by OpenReader and SetPosition.
        /// </summary>
        private bool _endOfStream;
        private PixelFrame _last;
        /// <summary>
        /// Frame number of _last. A value of -1 means no frame is cached.
        /// </summary>
        private int _lastIndex = -1;
        // 末尾が目次より短い動画へのそなえ：
        // 届かなかった最初のコマ番号 _shortFrom 以降は、最後に届いた絵 _tail を出し続ける。
        private PixelFrame _tail;
        /// <summary>
        /// int.MaxValue means no short end has been found yet, so the index &gt;= _shortFrom test
        /// in GetFrame never matches.
        /// </summary>
        private int _shortFrom = int.MaxValue;
        /// <summary>
        /// Number of index frames the stream never delivered. It is reported through ShortFrames
        /// and Snapshot.
        /// </summary>
        private int _shortFrames;

        /// <summary>
        /// Only stores values and does not open the reader; Open calls Start afterwards. A null
        /// info leaves both declared sizes at 0, which makes Crop keep the decoder's sizes.
        /// </summary>
        private MediaFileFrameSource(string path, VideoIndex index, MediaInfo info)
        {
            _path = path;
            _index = index;
            _codec = info?.Codec;
            _declaredWidth = info?.Width ?? 0;
            _declaredHeight = info?.Height ?? 0;
            _fileSize = FileSize(path);
        }

        /// <summary>開く。素材が開けなければそう言う例外を投げる（部分的に開かない）。</summary>
        public static MediaFileFrameSource Open(string path)
        {
            // The steps run in this order: index, frame-count check, construction, Start. A
            // zero-frame index is rejected before Media Foundation is started, so nothing has to
            // be released in that case.
            VideoIndex index = null;
            // MP4 は目次から索引を作る
            if (Path.GetExtension(path).Equals(".mp4", StringComparison.OrdinalIgnoreCase))
            {
                index = Mp4Index.TryRead(path);
            }
            // 目次が読めなければ Source Reader で全サンプルを読んで索引を作る
            if (index == null)
            {
                GenericLog.Write("動画の索引：目次が読めない形のため、Source Reader で全サンプルを読む");
                index = SourceReaderIndex.Build(path, CancellationToken.None);
            }
            if (index.FrameCount == 0)
            {
                throw new InvalidDataException("動画のコマが見つかりませんでした。");
            }
            var source = new MediaFileFrameSource(path, index, MediaHeaderProbe.Probe(path));
            try
            {
                source.Start();
            }
            catch
            {
                // Releases whatever Start got to, the reader and the MFStartup, before rethrowing,
                // so a half-opened source never escapes.
                source.Dispose();
                throw;
            }
            // The offset is divided by 10000 to turn 100 ns units into milliseconds.
            GenericLog.Write($"動画を開いた：{source.OutputWidth}x{source.OutputHeight}" +
                $"（型 {source._width}x{source._height}）・" +
                $"{index.FrameCount} コマ・索引 {index.Source}（同じ時刻 {index.DuplicateTimes} 組・" +
                $"キーフレーム {index.KeyIndices.Length}）・時刻のずれ {source._offsetHns / 10000.0:0.###} ms");
            return source;
        }

        /// <summary>
        /// 表示サイズ：型の大きさが宣言より少しだけ大きいときは宣言の大きさへ切り詰める
        /// （復号側のパディングだけを落とす）。
        /// </summary>
        private int OutputWidth => Crop(_width, _declaredWidth);
        private int OutputHeight => Crop(_height, _declaredHeight);
        /// <summary>
        /// Crop accepts the declared size only when it is positive, not larger than the type size
        /// and less than 16 smaller. For example, a 1088-row type with 1080 declared gives 1080
        /// (difference 8). A 1104-row type with 1080 declared keeps 1104 (difference 24).
        /// </summary>
        private static int Crop(int typeSize, int declared)
        {
            // 宣言に合わせてよいのは「16 画素より少ない差」だけ
            if (declared <= 0 || declared > typeSize || typeSize - declared >= 16)
            {
                return typeSize;
            }
            return declared;
        }

        public override int FrameCount => _index.FrameCount;
        /// <summary>
        /// Frames per second is FrameCount * 1000 / DurationMs, so 300 frames over 10000 ms gives
        /// 30. A zero or negative duration falls back to FrameRate.Default.
        /// </summary>
        public override FrameRate Rate => new(
            _index.DurationMs > 0 ? _index.FrameCount * 1000.0 / _index.DurationMs : FrameRate.Default,
            "動画ファイルのコマの時刻");
        public override string Description => $"動画 {_index.FrameCount} コマ";
        public override string Kind => "video";
        public override double DurationMs => _index.DurationMs;
        public override string IndexSource => _index.Source;
        public override int ShortFrames => _shortFrames;
        public VideoIndex Index => _index;

        public override DataStructureSnapshot Snapshot
        {
            get
            {
                // The container is the extension without its dot, in upper case, so ".mp4" becomes
                // "MP4". FrameTimeMs is the mean frame time: 10000 ms over 300 frames gives
                // 33.333.
                return new DataStructureSnapshot
                {
                    GenericContainer = Path.GetExtension(_path).TrimStart('.').ToUpperInvariant(),
                    GenericCodec = SafeCodec(_codec),
                    GenericIndexSource = _index.Source,
                    GenericShortFrames = _shortFrames,
                    GenericDurationMs = Math.Round(_index.DurationMs, 1),
                    Columns = OutputWidth,
                    Rows = OutputHeight,
                    NumberOfFrames = _index.FrameCount,
                    FrameTimeMs = _index.FrameCount > 0
                        ? Math.Round(_index.DurationMs / _index.FrameCount, 3)
                        : null,
                    FileSizeBytes = _fileSize,
                };
            }
        }

        public override double? ElapsedMs(int index) => _index.ElapsedMs(index);

        /// <summary>
        /// Takes at most the first eight entries of KeyIndices and puts 0 in front when it is not
        /// already first. The result therefore holds up to nine entries and always starts with
        /// frame 0.
        /// </summary>
        public override IReadOnlyList<int> RepresentativeCandidates()
        {
            var list = new List<int>();
            foreach (int k in _index.KeyIndices)
            {
                list.Add(k);
                if (list.Count >= 8)
                {
                    break;
                }
            }
            if (list.Count == 0 || list[0] != 0)
            {
                list.Insert(0, 0);
            }
            return list;
        }

        public override int KeyFrameAtOrBefore(int index)
        {
            if (_index.FrameCount <= 0)
            {
                return 0;
            }
            // Out-of-range indexes are clamped instead of rejected. When there are no frames, or
            // no keyframe at or before the index, the result is 0.
            int clamped = Math.Clamp(index, 0, _index.FrameCount - 1);
            int key = _index.KeyAtOrBefore(clamped);
            return key >= 0 ? key : 0;
        }

        public override PixelFrame GetFrame(int index)
        {
            CheckIndex(index);
            lock (_gate)
            {
                ObjectDisposedException.ThrowIf(_disposed, this);
                // A repeated request for the same frame is served from the cache without touching
                // the reader.
                if (index == _lastIndex && _last != null)
                {
                    return Copy(_last);
                }
                // Frames at or past the first undelivered frame can never be decoded, so they get
                // the last picture that arrived.
                if (index >= _shortFrom && _tail != null)
                {
                    // 届かないコマ：最後の絵を出し続ける
                    return Copy(_tail);
                }
                // 少し先までは順方向に読む。離れていても、index のキーフレームが
                // 読む位置より前なら飛んでも得をしないので順方向に読む
                if (_reader == null || _endOfStream
                    || index < _nextIndex
                    || (index - _nextIndex > ForwardReadLimit
                        && _index.KeyAtOrBefore(index) >= _nextIndex))
                {
                    SeekNear(index);
                }
                return ReadForwardTo(index);
            }
        }

        // ----- 枠組 -----

        private void Start()
        {
            // _mfStarted is set straight after a successful MFStartup, so Dispose still calls
            // MFShutdown if a later step of Start throws.
            MfRead.Check(MfRead.MFStartup(MfRead.MF_VERSION, MfRead.MFSTARTUP_FULL), "MFStartup");
            _mfStarted = true;
            OpenReader();
            if (!ReadRaw(out long ts, out IntPtr sample))
            {
                throw new InvalidDataException("動画の最初のコマを解けませんでした。");
            }
            try
            {
                // If the index says frame 0 is at 66666 and the reader reports 0, the offset is
                // -66666. Keeping sample 0 means a first GetFrame(0) is served from the cache.
                _offsetHns = ts - _index.PtsHns[0];
                Keep(sample, 0);
            }
            finally
            {
                Marshal.Release(sample);
            }
            // Set after Keep because OpenReader left it at 0 and sample 0 has now been consumed.
            _nextIndex = 1;
        }

        private void OpenReader()
        {
            // Closing first lets OpenReader also act as a rewind to the start of the file, which
            // SeekNear and ReadForwardTo rely on.
            CloseReader();
            MfRead.Check(MfRead.MFCreateAttributes(out IntPtr attrs, 1), "属性を作る");
            try
            {
                // RGB32 で受け取れるよう、Source Reader の映像変換を許す
                var a = MfRead.Com<IMFAttributes>(attrs);
                a.SetUINT32(MfRead.MF_SOURCE_READER_ENABLE_VIDEO_PROCESSING, 1);
                int hr = MfRead.MFCreateSourceReaderFromURL(_path, attrs, out IntPtr pr);
                Marshal.ReleaseComObject(a);
                MfRead.Check(hr, "動画を開く");
                _reader = MfRead.Com<IMFSourceReader>(pr);
                Marshal.Release(pr);
            }
            finally
            {
                Marshal.Release(attrs);
            }

            // まず全部外してから、映像「だけ」を選ぶ
            _reader.SetStreamSelection(MfRead.ALL_STREAMS, false);
            MfRead.Check(_reader.SetStreamSelection(MfRead.FIRST_VIDEO, true), "映像を選ぶ");
            MfRead.Check(MfRead.MFCreateMediaType(out IntPtr t), "型を作る");
            try
            {
                var a = MfRead.Com<IMFAttributes>(t);
                a.SetGUID(MfRead.MF_MT_MAJOR_TYPE, MfRead.MFMediaType_Video);
                a.SetGUID(MfRead.MF_MT_SUBTYPE, MfRead.MFVideoFormat_RGB32);
                // Asks for video in RGB32 on the first video stream. The video-processing
                // attribute set above is what lets the reader convert to it.
                int hr = _reader.SetCurrentMediaType(MfRead.FIRST_VIDEO, IntPtr.Zero, t);
                Marshal.ReleaseComObject(a);
                MfRead.Check(hr, "RGB32 で受け取る指定");
            }
            finally
            {
                Marshal.Release(t);
            }
            // Reads the size and stride the reader actually settled on. ToFrame depends on these
            // values.
            UpdateType();
            _endOfStream = false;
            _nextIndex = 0;
        }

        private void CloseReader()
        {
            if (_reader != null)
            {
                Marshal.ReleaseComObject(_reader);
                _reader = null;
            }
        }

        /// <summary>
        /// Keeps the previous width, height and stride when the current type cannot be read.
        /// </summary>
        private void UpdateType()
        {
            if (_reader == null)
            {
                return;
            }
            if (_reader.GetCurrentMediaType(MfRead.FIRST_VIDEO, out IntPtr t) < 0)
            {
                return;
            }
            try
            {
                var a = MfRead.Com<IMFAttributes>(t);
                if (a.GetUINT64(MfRead.MF_MT_FRAME_SIZE, out ulong size) >= 0)
                {
                    // MF_MT_FRAME_SIZE packs the width into the high 32 bits and the height into
                    // the low 32 bits. For example, 1920x1080 is (1920 << 32) | 1080.
                    _width = (int)(size >> 32);
                    _height = (int)(size & 0xFFFFFFFF);
                }
                // The uint-to-int cast turns a bottom-up stride stored as a negative value back
                // into a negative int. A missing stride, or a stride of 0, falls back to four
                // bytes per pixel.
                _stride = a.GetUINT32(MfRead.MF_MT_DEFAULT_STRIDE, out uint s) >= 0
                    ? (int)s
                    : _width * 4;
                if (_stride == 0)
                {
                    _stride = _width * 4;
                }
                Marshal.ReleaseComObject(a);
            }
            finally
            {
                Marshal.Release(t);
            }
        }

        /// <summary>返すサンプルは呼び出し側が Release する。</summary>
        private bool ReadRaw(out long ts, out IntPtr sample)
        {
            ts = 0;
            sample = IntPtr.Zero;
            if (_reader == null || _endOfStream)
            {
                return false;
            }
            // Up to 1000 reads that yield no sample are tolerated. After that the stream is
            // treated as ended.
            for (int guard = 0; guard < 1000; guard++)
            {
                int hr = _reader.ReadSample(MfRead.FIRST_VIDEO, 0,
                    out _, out uint flags, out long t, out IntPtr s);
                if (hr < 0)
                {
                    GenericLog.Write($"動画の読み取りで失敗（HRESULT=0x{hr:X8}・{_nextIndex} コマ目）");
                    _endOfStream = true;
                    return false;
                }
                // The type is refreshed before the sample is returned, so Keep converts it with
                // the new size.
                if ((flags & MfRead.FLAG_CURRENT_MEDIA_TYPE_CHANGED) != 0)
                {
                    UpdateType();
                }
                if ((flags & MfRead.FLAG_ERROR) != 0)
                {
                    if (s != IntPtr.Zero)
                    {
                        Marshal.Release(s);
                    }
                    GenericLog.Write($"動画の読み取りで失敗（流れの誤り・{_nextIndex} コマ目）");
                    _endOfStream = true;
                    return false;
                }
                // The end flag can come together with a final sample. That sample is still
                // returned, and the next call returns false.
                if ((flags & MfRead.FLAG_END_OF_STREAM) != 0)
                {
                    _endOfStream = true;
                }
                if (s != IntPtr.Zero)
                {
                    ts = t;
                    sample = s;
                    return true;
                }
                // 何も出ない読みが続く：終了を待つ
                if (_endOfStream)
                {
                    return false;
                }
            }
            _endOfStream = true;
            return false;
        }

        private void Keep(IntPtr pSample, int index)
        {
            // The caller still owns pSample and releases it. Keep only wraps it.
            var sample = MfRead.Com<IMFSample>(pSample);
            IntPtr pBuffer = IntPtr.Zero;
            try
            {
                MfRead.Check(sample.ConvertToContiguousBuffer(out pBuffer), "絵の入れ物を受け取る");
                var buffer = MfRead.Com<IMFMediaBuffer>(pBuffer);
                try
                {
                    MfRead.Check(buffer.Lock(out IntPtr data, out _, out int length), "絵の入れ物を開く");
                    try
                    {
                        // The cache changes only when the conversion succeeds. A failed Check or
                        // ToFrame throws and leaves the previous frame in place.
                        _last = ToFrame(data, length);
                        _lastIndex = index;
                    }
                    finally
                    {
                        buffer.Unlock();
                    }
                }
                finally
                {
                    Marshal.ReleaseComObject(buffer);
                }
            }
            finally
            {
                if (pBuffer != IntPtr.Zero)
                {
                    Marshal.Release(pBuffer);
                }
                Marshal.ReleaseComObject(sample);
            }
        }

        /// <summary>
        /// RGB32 の絵を BGRA のコマへ詰める。
        /// 行の刻みが負なら上下を入れ替える。色はそのまま。
        /// </summary>
        private PixelFrame ToFrame(IntPtr data, int length)
        {
            if (_width <= 0 || _height <= 0)
            {
                throw new InvalidDataException($"動画の大きさが分かりません（{_width}x{_height}）。");
            }
            int stride = Math.Abs(_stride);
            int need = _width * 4;
            // The stride must cover one row of width * 4 bytes, and the last row must end inside
            // the buffer. For 1920x1080 with stride 7680 that needs 7680 * 1079 + 7680 = 8294400
            // bytes. The long cast keeps the product from overflowing.
            if (stride < need || (long)stride * (_height - 1) + need > length)
            {
                throw new InvalidDataException(
                    $"動画の絵の大きさが型と合いません（{_width}x{_height}・行 {_stride}・入れ物 {length} バイト）。");
            }
            int ow = OutputWidth;
            int oh = OutputHeight;
            int row = ow * 4;
            var frame = new PixelFrame(ow, oh);
            // Only the first ow * 4 bytes of the first oh rows are copied, which is where the crop
            // happens. With a negative stride, output row 0 comes from source row _height - 1;
            // with a height of 1088 that is row 1087.
            for (int y = 0; y < oh; y++)
            {
                int src = _stride >= 0 ? y : _height - 1 - y;
                Marshal.Copy(IntPtr.Add(data, src * stride), frame.Bgra, y * row, row);
            }
            // アルファは不透明にそろえる
            var dst = frame.Bgra;
            // Byte 3 of each 4-byte pixel is the alpha position. The fourth byte of RGB32 is not
            // an alpha value, so it is overwritten.
            for (int i = 3; i < dst.Length; i += 4)
            {
                dst[i] = 255;
            }
            return frame;
        }

        /// <summary>
        /// index 以前のキーフレームへ飛ぶ。着いたコマは実時刻から半コマの幅をもって見分け、
        /// 見分けがつかなければ一つ前のキーフレームへ下がる。
        /// </summary>
        private void SeekNear(int index)
        {
            // half is half a frame in 100 ns units. At 30 fps a FrameHns of 333333 gives 166666,
            // and the Math.Max guarantees at least 1.
            int key = _index.KeyAtOrBefore(index);
            long half = Math.Max(1, _index.FrameHns / 2);
            // Tries at most three keyframes, stepping back one each time. Key 0 stops at once,
            // because reopening the reader reaches the start just as well.
            for (int tries = 0; tries < 3 && key >= 0 && _reader != null; tries++)
            {
                if (key == 0)
                {
                    break;
                }
                long target = _index.PtsHns[key] + _offsetHns;
                // A failed SetPosition, or a read that yields no sample, falls through to the next
                // earlier keyframe.
                if (SetPosition(Math.Max(0, target)) >= 0 && ReadRaw(out long ts, out IntPtr s))
                {
                    try
                    {
                        int landed = Land(ts, key, half);
                        // A landing after index would leave the target behind the read position,
                        // so it counts as a failure like -1.
                        if (landed >= 0 && landed <= index)
                        {
                            _nextIndex = landed + 1;
                            Keep(s, landed);
                            return;
                        }
                        GenericLog.Write($"動画の飛び先の見分けがつかない（頼んだ {index}・キー {key}・着いた {landed}）" +
                            "→ 一つ前のキーフレームへ");
                    }
                    finally
                    {
                        Marshal.Release(s);
                    }
                }
                key = _index.KeyAtOrBefore(key - 1);
            }
            // どこへ飛んでもキーが見分けられない：最初から読み直す（遅いが、正直）
            OpenReader();
            _last = null;
            _lastIndex = -1;
        }

        private int SetPosition(long hns)
        {
            // PROPVARIANT（VT_I8）：8 バイト目に 100 ns 刻みの時刻を書く
            IntPtr buf = Marshal.AllocHGlobal(24);
            try
            {
                for (int i = 0; i < 24; i++)
                {
                    Marshal.WriteByte(buf, i, 0);
                }
                Marshal.WriteInt16(buf, 0, (short)VarEnum.VT_I8);
                Marshal.WriteInt64(buf, 8, hns);
                int hr = _reader.SetCurrentPosition(Guid.Empty, buf);
                // Cleared whether or not the seek succeeded. A failed seek is then detected by the
                // caller through the returned HRESULT.
                _endOfStream = false;
                return hr;
            }
            finally
            {
                Marshal.FreeHGlobal(buf);
            }
        }

        /// <summary>着いたコマの番号（見分けがつかなければ -1）。</summary>
        private int Land(long ts, int key, long half)
        {
            // 着いた実時刻を目次の時刻へ戻して番号を探す
            long target = ts - _offsetHns;
            // 二分探索で [target-half, target+half] の下限を探す
            long[] pts = _index.PtsHns;
            // Finds the first PTS at or above target - half. Both this search and the BinarySearch
            // on KeyIndices assume ascending arrays. With half 166666 and target 1000000 the
            // window is 833334 to 1166666.
            int lo = 0, hi = pts.Length;
            while (lo < hi)
            {
                int mid = (lo + hi) / 2;
                if (pts[mid] < target - half)
                {
                    lo = mid + 1;
                }
                else
                {
                    hi = mid;
                }
            }
            int first = -1;
            int firstKey = -1;
            // The scan stops at the first PTS beyond target + half. Duplicate timestamps can put
            // several frames inside the window.
            for (int i = lo; i < pts.Length && pts[i] <= target + half; i++)
            {
                if (i == key)
                {
                    return key; // 要求したコマを捕まえた
                }
                if (first < 0) first = i;
                if (firstKey < 0 && Array.BinarySearch(_index.KeyIndices, i) >= 0) firstKey = i;
            }
            // 幅の中のキーフレームを優先し、なければ最初に幅へ落ちたコマを取る。
            // 見つからなければ呼び出し側が下がる。
            if (firstKey >= 0) return firstKey;
            return first;
        }

        /// <summary>
        /// index まで順方向に読む。末尾が目次より短ければ、届いた最後の絵を出し続ける。
        /// </summary>
        private PixelFrame ReadForwardTo(int index)
        {
            if (_reader == null)
            {
                OpenReader();
            }
            // Frames passed over on the way are not decoded. Only the latest one is held, so that
            // if the stream ends right after it, it can still be decoded as the tail picture.
            IntPtr held = IntPtr.Zero;
            int heldIndex = -1;
            try
            {
                for (; _nextIndex <= index; _nextIndex++)
                {
                    if (!ReadRaw(out _, out IntPtr s))
                    {
                        // 動画の末尾が目次の数まで届かない：記録してそこまでの絵を出す
                        int staleBase = _nextIndex - 1;
                        if (_tail == null)
                        {
                            if (held != IntPtr.Zero && heldIndex == staleBase)
                            {
                                Keep(held, staleBase);
                            }
                            // The tail must be the picture of the last frame that arrived. If that
                            // frame was neither held nor cached, or no frame arrived at all, the
                            // request fails.
                            if (staleBase < 0 || _lastIndex != staleBase || _last == null)
                            {
                                throw new InvalidDataException(
                                    $"動画の {index} コマ目を取り出せませんでした（{_nextIndex} コマ目で終わった）。");
                            }
                            _tail = Copy(_last);
                            _shortFrom = _nextIndex;
                            _shortFrames = FrameCount - _nextIndex;
                            GenericLog.Write($"動画の末尾が欠けている：目次 {FrameCount} コマ・届いたのは {_nextIndex} コマ" +
                                $"（{_shortFrames} コマは最後の絵を出し続ける）");
                        }
                        // An earlier short end can be recorded while this read stopped sooner. A
                        // request below _shortFrom then has no picture to give.
                        if (index < _shortFrom)
                        {
                            throw new InvalidDataException(
                                $"動画の {index} コマ目を取り出せませんでした。");
                        }
                        return Copy(_tail);
                    }
                    int got = _nextIndex;
                    if (got == index)
                    {
                        // ループを抜けるので、触っていない held はそのまま finally で返す
                        try
                        {
                            // After Keep the loop increments _nextIndex to index + 1 and exits,
                            // which keeps _nextIndex pointing at the next unread frame.
                            Keep(s, got);
                        }
                        finally
                        {
                            Marshal.Release(s);
                        }
                        continue;
                    }
                    // Releases the previously held sample before holding the new one, so at most
                    // one undecoded sample is held at a time.
                    if (held != IntPtr.Zero)
                    {
                        Marshal.Release(held);
                    }
                    held = s;
                    heldIndex = got;
                }
            }
            finally
            {
                if (held != IntPtr.Zero)
                {
                    Marshal.Release(held);
                }
            }
            // The loop decoded nothing when _nextIndex was already past index. In that case only a
            // matching cache entry can answer, and anything else throws.
            if (_lastIndex == index && _last != null)
            {
                return Copy(_last);
            }
            throw new InvalidDataException($"動画の {index} コマ目を取り出せませんでした。");
        }

        /// <summary>診断に出すコーデック：表示できる ASCII 文字だけ・8 文字まで。</summary>
        private static string SafeCodec(string codec)
        {
            if (string.IsNullOrEmpty(codec))
            {
                return null;
            }
            // Keeps characters 32 to 126 and takes at most eight of them. A null or empty codec,
            // or one with no printable characters, gives null.
            char[] buf = codec.Where(c => c >= 32 && c <= 126).Take(8).ToArray();
            return buf.Length > 0 ? new string(buf) : null;
        }

        public override void Dispose()
        {
            // Locked with the same gate as GetFrame, so the reader is not released in the middle
            // of a read. Calls after the first one do nothing.
            lock (_gate)
            {
                if (_disposed)
                {
                    return;
                }
                _disposed = true;
                CloseReader();
                _last = null;
                _tail = null;
                // MFShutdown is called only if this source's MFStartup succeeded, which pairs the
                // two calls. GetFrame throws ObjectDisposedException afterwards.
                if (_mfStarted)
                {
                    MfRead.MFShutdown();
                    _mfStarted = false;
                }
            }
        }
    }
}
