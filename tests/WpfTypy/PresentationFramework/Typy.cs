// Test helper: WPF type names for the JIT only; nothing here is ever shown.
namespace System.Windows;

public enum MessageBoxButton { }
public enum MessageBoxImage { }
public enum MessageBoxResult { }

/// <summary>No WPF application runs in the tests, so Current is always null.</summary>
public class Application : Threading.DispatcherObject
{
    public static Application? Current => null;
    public ResourceDictionary Resources => throw new PlatformNotSupportedException();
}

public class ResourceDictionary { }
