// Stand-in for the outside library ServiceLib: its event channel.
namespace ServiceLib.Events;

/// <summary>A hot event stream: Publish hands the value to every current listener.</summary>
public sealed class EventChannel<T>
{
    private readonly Lock _gate = new();
    private IObserver<T>[] _observers = [];

    public void Publish(T value = default!)
    {
        IObserver<T>[] observers;
        lock (_gate)
        {
            observers = _observers;
        }
        foreach (var observer in observers)
        {
            observer.OnNext(value);
        }
    }

    public IObservable<T> AsObservable() => new Stream(this);

    /// <summary>Calls <paramref name="onNext"/> with each value published until the result is disposed.</summary>
    public IDisposable Listen(Action<T> onNext) => AsObservable().Subscribe(new Listener(onNext));

    private sealed class Listener(Action<T> onNext) : IObserver<T>
    {
        public void OnNext(T value) => onNext(value);
        public void OnError(Exception error) { }
        public void OnCompleted() { }
    }

    private sealed class Stream(EventChannel<T> channel) : IObservable<T>
    {
        public IDisposable Subscribe(IObserver<T> observer)
        {
            lock (channel._gate)
            {
                channel._observers = [.. channel._observers, observer];
            }
            return new Subscription(channel, observer);
        }
    }

    private sealed class Subscription(EventChannel<T> channel, IObserver<T> observer) : IDisposable
    {
        public void Dispose()
        {
            lock (channel._gate)
            {
                channel._observers = channel._observers.Where(o => o != observer).ToArray();
            }
        }
    }
}
