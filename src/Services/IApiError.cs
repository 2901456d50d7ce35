/*
 * Contract for API error payloads that expose one error message.
 */
namespace Valnetix.Desktop.Services;

public interface IApiError
{
    string? Error { get; }
}
