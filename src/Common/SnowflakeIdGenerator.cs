namespace MauiApp1.Common;
/// <summary>
/// 64-bit snowflake id: milliseconds since Epoch, 5 bits datacenter, 5 bits worker, 12 bits
/// sequence; unique and increasing within one generator, safe across threads.
/// </summary>
public class SnowflakeIdGenerator : ISnowflakeIdGenerator
{
    private static readonly DateTime Epoch = new DateTime(2024, 1, 1, 0, 0, 0, DateTimeKind.Utc);
    private const int WorkerIdBits = 5;
    private const int DatacenterIdBits = 5;
    private const int SequenceBits = 12;
    private const long SequenceMask = (1L << SequenceBits) - 1;

    private readonly long _datacenterId;
    private readonly long _workerId;
    private readonly object _lock = new();
    private long _lastTimestamp = -1;
    private long _sequence;

    public SnowflakeIdGenerator(long datacenterId, long workerId)
    {
        _datacenterId = datacenterId;
        _workerId = workerId;
    }

    public long Generate()
    {
        lock (_lock)
        {
            long timestamp = CurrentMillis();
            // A clock that steps back keeps the last timestamp, so ids still increase.
            if (timestamp < _lastTimestamp) timestamp = _lastTimestamp;
            if (timestamp == _lastTimestamp)
            {
                _sequence = (_sequence + 1) & SequenceMask;
                // 同一毫秒内序号用完，等下一毫秒
                if (_sequence == 0)
                {
                    while ((timestamp = CurrentMillis()) <= _lastTimestamp) Thread.Yield();
                }
            }
            else
            {
                _sequence = 0;
            }
            _lastTimestamp = timestamp;
            return (timestamp << (DatacenterIdBits + WorkerIdBits + SequenceBits))
                | (_datacenterId << (WorkerIdBits + SequenceBits))
                | (_workerId << SequenceBits)
                | _sequence;
        }
    }

    private static long CurrentMillis() => (long)(DateTime.UtcNow - Epoch).TotalMilliseconds;
}
