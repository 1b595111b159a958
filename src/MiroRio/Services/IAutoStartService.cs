/*
 * Contract to read whether auto start is on and to set it, each returning a bool.
 */
namespace MiroRio.Services;

public interface IAutoStartService
{
    bool IsAutoStartEnabled();
    bool SetAutoStart(bool enable);
}
