/*
 * Loads the company list and current company through ICompanyService, keeps them with any error
 * message, and raises Changed after each load or selection; EnsureLoadedAsync shares one pending
 * task among callers, and a failed load clears it so a later call retries.
 */
namespace TalbeZa.Shared.Services;

using TalbeZa.Shared.Models;

public sealed class CompanyContext(ICompanyService companies)
{
    private Task? loading;

    public IReadOnlyList<CompanyListItem> Companies { get; private set; } = [];
    public CompanyListItem? Current { get; private set; }
    public bool IsLoaded { get; private set; }
    public string? Error { get; private set; }

    public event Action? Changed;

    public Task EnsureLoadedAsync() => loading ?? (loading = LoadAsync());

    /// <summary>
    /// Replaces the stored task even while another load runs.
    /// </summary>
    public Task RefreshAsync() => loading = LoadAsync();

    public void Reset()
    {
        loading = null;
        Companies = [];
        Current = null;
        IsLoaded = false;
        Error = null;
    }

    public async Task SelectAsync(Guid id)
    {
        Current = await companies.SelectAsync(id);
        Changed?.Invoke();
    }

    private async Task LoadAsync()
    {
        // Yields first, so a failure that comes at once clears the task only after the caller stored it.
        await Task.Yield();
        try
        {
            Companies = await companies.ListAsync();
            Current = await companies.GetCurrentAsync();
            Error = null;
        }
        catch (Exception e)
        {
            Error = Errors.Message(e);
            loading = null;
        }
        // Set even after a failure, so IsLoaded means an attempt finished, not that data arrived.
        IsLoaded = true;
        Changed?.Invoke();
    }
}
