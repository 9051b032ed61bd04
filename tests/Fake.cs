using System.Reflection;

namespace FennoNex.Tests;

/// <summary>An interface whose members answer through handlers the test sets, by member name.</summary>
public class Fake<T> : DispatchProxy where T : class
{
  public Dictionary<string, Func<object?[], object?>> Handlers { get; } = new();

  public static (T Service, Fake<T> Fake) Create()
  {
    var service = DispatchProxy.Create<T, Fake<T>>();
    return (service, (Fake<T>)(object)service);
  }

  protected override object? Invoke(MethodInfo? method, object?[]? args) =>
    Handlers.TryGetValue(method!.Name, out var handler) ? handler(args ?? []) : throw new NotImplementedException(method.Name);
}
