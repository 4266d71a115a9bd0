using System;
using System.Reactive.Concurrency;
using Serilog;
using ReactiveUI;

namespace Pellefen
{
    /// <summary>
    /// Every ReactiveUI error is logged as fatal and rethrown later on the main thread scheduler.
    /// </summary>
    public class LogObservableExceptionHandler : IObserver<Exception>
    {
        public void OnNext(Exception value)
        {
            Log.Fatal(value, "ReactiveUI OnNext catch");

            // Schedule rethrow of the exception on the main thread as to not crash the command subscriptions
            Scheduler.Schedule(RxApp.MainThreadScheduler, () => throw value);
        }

        public void OnError(Exception error)
        {
            Log.Fatal(error, "ReactiveUI OnError catch");

            // Schedule rethrow of the exception on the main thread as to not crash the command subscriptions
            Scheduler.Schedule(RxApp.MainThreadScheduler, () => throw error);
        }

        public void OnCompleted()
        {
            // Completion is treated as fatal too, surfacing a NotImplementedException on the main
            // thread.
            Log.Fatal("ReactiveUI OnCompleted");
            Scheduler.Schedule(RxApp.MainThreadScheduler, () => throw new NotImplementedException());
        }
    }
}
