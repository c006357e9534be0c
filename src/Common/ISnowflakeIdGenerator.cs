/*
 * One call returning a new 64-bit id; SnowflakeIdGenerator implements it.
 */
namespace MauiApp1.Common;

public interface ISnowflakeIdGenerator
{
    long Generate();
}
