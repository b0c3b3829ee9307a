/*
 * Runs a background loop that sends the pending EET queue. Each pass creates a DI scope, resolves
 * IEetService from it and awaits OdeslatCekajiciAsync, then waits up to one minute or until
 * Probudit releases the semaphore. Start must be called to begin the loop. Dispose cancels the
 * shared token, which ends the loop whether it is sending or waiting. Failures other than that
 * cancellation are logged, and the next pass still runs.
 */
using Microsoft.Extensions.DependencyInjection;
using GalmeRel.Core.Services;

namespace GalmeRel.App.Services;

/// <summary>
/// Pozadní smyčka odesílání fronty EET. Každá iterace si vezme vlastní scope
/// a z něj vlastní IEetService.
/// </summary>
public sealed class EetFrontaWorker : IEetFrontaSignal, IDisposable
{
    private static readonly TimeSpan Interval = TimeSpan.FromMinutes(1);

    private readonly IServiceProvider _services;
    /// <summary>
    /// Starts at zero with a maximum of one, so several Probudit calls before the next wait still
    /// trigger only one early pass.
    /// </summary>
    private readonly SemaphoreSlim _probuzeni = new(0, 1);
    private readonly CancellationTokenSource _konec = new();
    private Task? _beh;

    public EetFrontaWorker(IServiceProvider services)
    {
        _services = services;
    }

    public void Start()
    {
        _beh ??= Task.Run(SmyckaAsync);
    }

    /// <summary>Probudí smyčku mimo její minutový interval (nová položka do fronty).</summary>
    public void Probudit()
    {
        try
        {
            _probuzeni.Release();
        }
        catch (SemaphoreFullException)
        {
            // už čeká probuzení — jedno nám stačí
        }
    }

    private async Task SmyckaAsync()
    {
        while (!_konec.IsCancellationRequested)
        {
            try
            {
                using var scope = _services.CreateScope();
                var eetService = scope.ServiceProvider.GetRequiredService<IEetService>();
                await eetService.OdeslatCekajiciAsync(_konec.Token);
            }
            catch (OperationCanceledException) when (_konec.IsCancellationRequested)
            {
                break;
            }
            catch (Exception ex)
            {
                ChybovyLog.Zapsat("EET: odesílání fronty", ex);
            }

            try
            {
                await _probuzeni.WaitAsync(Interval, _konec.Token);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    public void Dispose()
    {
        _konec.Cancel();
    }
}
