// Test helper: WPF type names for the JIT only; nothing here is ever shown.
namespace System.Windows;

public enum MessageBoxButton { }
public enum MessageBoxImage { }
public enum MessageBoxResult { }
