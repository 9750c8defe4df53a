/*
 * A chain step that, in a server context only, exchanges distributable databases when the form
 * opens and again when it closes. On start it runs an exchange in the background and then checks
 * the exchange schedule once a minute until cancelled. On close it cancels that loop and runs a
 * final exchange. In any other context it does nothing and passes on.
 */
using System.Windows.Forms;
using System.Threading;
using System.Threading.Tasks;
using Prisanix.Services;
using Prisanix.UI.WinForms.Controls.Builder;

namespace Prisanix.UI.WinForms.Controls.StartEndChainProcessor;

/// <summary>
/// Обработчик открытия/закрытия формы для периодического обмена базами данных внутри компании.
/// </summary>
public class DistributeDatabaseProcessorHandler : Handler
{
    /// <summary>
    /// Static so the close request can cancel the loop started by the open request.
    /// </summary>
    private static CancellationTokenSource _tokenSource;

    public override void HandleRequest(Form form, bool isStart)
    {
        if (!KApp.Context.IsServerContext)
        {
            TryDoSuccessor(form, isStart);
            return;
        }

        if (isStart)
        {
            _tokenSource = new CancellationTokenSource();
            var ct = _tokenSource.Token;
            // The first exchange runs on the thread pool, and the minute loop starts only after it
            // ends, whether or not it succeeded.
            Task.Run((() =>
            {
                var distributableDatabaseService = KApp.Context.Services.GetService<IDistributableDatabaseService>();
                distributableDatabaseService.DoExchange();
            })).ContinueWith((t) =>
                {
                    _ = Task.Factory.StartNew(async () =>
                    {
                        while (true)
                        {
                            ct.ThrowIfCancellationRequested();
                            // 60000 ms is one minute between schedule checks; cancelling the token
                            // ends the wait at once.
                            await Task.Delay(60000, ct);
                            if (ct.IsCancellationRequested)
                                ct.ThrowIfCancellationRequested();
                            KApp.Context.Services.GetService<IDistributableDatabaseService>().CheckSchedule();
                        }
                    }, ct);
                }
            );
            // The successor is called right away; startup does not wait for the exchange or the
            // loop.
            TryDoSuccessor(form, isStart);
        }
        else
        {
            _tokenSource?.Cancel();
            var asyncFormHandle = new AsyncFormRequest(KApp.Context, form);
            // On close, the successor is called only from AsyncFormRequest's completion callback,
            // after the final exchange.
            asyncFormHandle.Invoke(() =>
                {
                    var distributableDatabaseService = KApp.Context.Services.GetService<IDistributableDatabaseService>();
                    distributableDatabaseService.DoExchange();
                },
                () =>
                {
                    TryDoSuccessor(form, isStart);
                });
        }
    }
}
