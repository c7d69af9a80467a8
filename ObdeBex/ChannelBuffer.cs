/*
 * A fixed-capacity frame queue whose one lock, taken on the queue itself, covers every read and
 * write. With capacity 2, pushing frames 1, 2 and 3 drops frame 1 and leaves 2 then 3.
 */
namespace ObdeBex;

// 线程安全的先进先出帧缓冲：所有采集线程写入，满时丢弃最旧的一帧
public sealed class ChannelBuffer
{
    private readonly Queue<double[]> _frames = new();
    private readonly int _capacity;

    public ChannelBuffer(int capacity = 64) => _capacity = capacity;

    public void Push(double[] frame)
    {
        lock (_frames)
        {
            if (_frames.Count >= _capacity)
                _frames.Dequeue();
            _frames.Enqueue(frame);
        }
    }

    public bool TryPop(out double[] frame)
    {
        lock (_frames)
        {
            if (_frames.Count == 0)
            {
                // On empty the out value is an empty array, not null, so a caller that ignores the
                // return value still holds a usable array.
                frame = Array.Empty<double>();
                return false;
            }
            frame = _frames.Dequeue();
            return true;
        }
    }

    public void Clear()
    {
        lock (_frames) _frames.Clear();
    }
}
