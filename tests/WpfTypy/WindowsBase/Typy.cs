// Test helper: WPF type names for the JIT only; no dispatcher runs on Linux.
namespace System.Windows.Threading;

public class DispatcherObject
{
    public Dispatcher Dispatcher => throw new PlatformNotSupportedException();
}

public sealed class Dispatcher
{
    public bool CheckAccess() => throw new PlatformNotSupportedException();
    public void Invoke(Action callback) => throw new PlatformNotSupportedException();
}
