/*
 * Awaitable check that takes a title and a read-only list of command strings and yields a bool.
 */
namespace MiroRio.Services;

public interface IConfirmDialogService
{
    Task<bool> ConfirmCommandsAsync(string title, IReadOnlyList<string> commands);
}
